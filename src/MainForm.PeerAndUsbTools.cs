/*
 * Provides the form's tool actions for repairing file sharing between PCs. It decides whether a
 * request text for the sharing PC fits the last guest-access test and copies the running exe and
 * its licence to a drive. It runs a time-limited listener that accepts requests from other PCs,
 * sends such a request and polls until access works, applies passwordless fixes, and stores recent
 * connections under a per-user registry key. The last anonymous test result lives in lastAnonRc
 * and lastAnonHost: ToolPeerSend writes them from a worker, and ToolHostRequest and
 * ToolPasswordless read them. StartPeerHost sets the listener fields peerHost, peerCode, peerUntil
 * and peerTimer together, and StopPeerHost clears them together and deletes the temporary firewall
 * rule.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal partial class MainForm
{
    /// <summary>
    /// Chooses among four outcomes of the last anonymous test: no test yet, success (code 0), a
    /// code HostRequestMessage does not accept, or an accepted code. Only the accepted case copies
    /// the request text.
    /// </summary>
    void ToolHostRequest()
    {
        // With no test yet, a PC that itself looks like the sharing one gets a hint built from
        // ownSmb instead of the generic message.
        if (!lastAnonRc.HasValue)
        {
            int ownSmb;
            if (LooksLikeShareFolderPc(out ownSmb))
            {
                MessageBox.Show(PeerText.HostPcCopyHint(ownSmb), "\uC0C1\uB300 PC \uC548\uB0B4\uBB38 \uBCF5\uC0AC");
                return;
            }
            MessageBox.Show("\uBA3C\uC800 [\uC811\uC18D\uD558\uAE30]\uC5D0\uC11C \uACF5\uC720\uD3F4\uB354\uAC00 \uC788\uB294 PC \uC5D0 \uC5F0\uACB0\uD574 \uBCF4\uC138\uC694(\uACC4\uC815 \uCE78\uC740 \uBE44\uC6CC \uB450\uC138\uC694).\n\uC5F0\uACB0\uC774 \uAC70\uC808\uB418\uBA74(\uC624\uB958 1326) \uC774 \uBC84\uD2BC\uC73C\uB85C \uADF8 PC \uB2F4\uB2F9\uC790\uC5D0\uAC8C \uBCF4\uB0BC \uC548\uB0B4\uBB38\uC744 \uB9CC\uB4E4 \uC218 \uC788\uC2B5\uB2C8\uB2E4.",
                    "\uC0C1\uB300 PC \uC548\uB0B4\uBB38 \uBCF5\uC0AC");
            return;
        }
        // Zero means the last anonymous test succeeded, so there is nothing to request.
        if (lastAnonRc.Value == 0)
        {
            MessageBox.Show("\uB9C8\uC9C0\uB9C9 \uC811\uC18D \uC2DC\uD5D8\uC740 \uC131\uACF5\uD588\uC2B5\uB2C8\uB2E4(\uC624\uB958 \uC5C6\uC74C). \uC0C1\uB300 PC \uC5D0 \uC694\uCCAD\uC744 \uBCF4\uB0B4\uAC70\uB098 \uC548\uB0B4\uBB38\uC744 \uBCF4\uB0BC \uD544\uC694\uAC00 \uC5C6\uC2B5\uB2C8\uB2E4.",
                "\uC0C1\uB300 PC \uC548\uB0B4\uBB38 \uBCF5\uC0AC");
            return;
        }
        // lastAnonHost is appended with its separator only when it is non-empty, so an unknown
        // host leaves no dangling comma.
        if (!HostRequestMessage.Applicable(lastAnonRc.Value))
        {
            MessageBox.Show("\uB9C8\uC9C0\uB9C9 \uC811\uC18D \uC2DC\uD5D8(\uACC4\uC815 \uC5C6\uC774" + (lastAnonHost.Length > 0 ? ", " + lastAnonHost : "") + ")\uC740 \uC624\uB958 " + NtText.RcLabel(lastAnonRc.Value) + " \uC785\uB2C8\uB2E4.\n\uC774 \uC548\uB0B4\uBB38\uC740 \uC0C1\uB300 PC \uAC00 \uBE44\uBC00\uBC88\uD638 \uC5C6\uB294(\uAC8C\uC2A4\uD2B8) \uC811\uC18D\uC744 \uAC70\uC808\uD55C \uACBD\uC6B0(\uC624\uB958 1326/86/5)\uC5D0\uB9CC \uB9DE\uC2B5\uB2C8\uB2E4.",
                "\uC0C1\uB300 PC \uC548\uB0B4\uBB38 \uBCF5\uC0AC");
            return;
        }
        // The account argument is empty because the request concerns access without an account;
        // the rc is the classified code saved by the test.
        CopyHostRequest(lastAnonHost, string.Empty, lastAnonRc.Value);
        MessageBox.Show("\uACF5\uC720\uD558\uB294 PC \uB2F4\uB2F9\uC790\uC5D0\uAC8C \uBCF4\uB0BC \uC548\uB0B4\uBB38\uC744 \uBCF5\uC0AC\uD588\uC2B5\uB2C8\uB2E4.\n\uBA54\uC2E0\uC800\xB7\uBB38\uC790\xB7\uBA54\uC77C\uC5D0 \uBD99\uC5EC\uB123\uC5B4 \uBCF4\uB0B4\uC138\uC694.",
            "\uC0C1\uB300 PC \uC548\uB0B4\uBB38 \uBCF5\uC0AC");
    }

    // Every IPv4 subnet the NICs where joined to — the "already on the
    // same network" facts behind PeerProto.AllowedSource.
    static List<KeyValuePair<System.Net.IPAddress, System.Net.IPAddress>> LocalSubnets()
    {
        // Each entry pairs one address with its mask, so an interface with several IPv4 addresses
        // contributes several pairs.
        var r = new List<KeyValuePair<System.Net.IPAddress, System.Net.IPAddress>>();
        try
        {
            foreach (System.Net.NetworkInformation.NetworkInterface ni
                     in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are not up are skipped, so a disconnected adapter's subnet never
                // counts as local.
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation u
                         in ni.GetIPProperties().UnicastAddresses)
                {
                    if (u.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    if (u.IPv4Mask == null || System.Net.IPAddress.IsLoopback(u.Address)) continue;
                    r.Add(new KeyValuePair<System.Net.IPAddress, System.Net.IPAddress>(u.Address, u.IPv4Mask));
                }
            }
        }
        catch { }
        // If enumeration throws, the pairs gathered so far are returned, possibly an empty list,
        // rather than an exception.
        return r;
    }

    /// <summary>
    /// Reads the code of the drive the exe runs from, copies the formatted code to the clipboard
    /// and logs it; on failure raw is null and detail carries the reason.
    /// </summary>
    void ToolUsbCode()
    {
        string detail;
        string raw = UsbCodeForExe(out detail);
        // Pretty is called only on a non-null raw value, so a failed read reaches CodeMessage as a
        // null code plus detail.
        string code = raw == null ? null : UsbId.Pretty(raw);
        if (code != null)
        {
            // Clipboard errors are swallowed because the code still appears in the log and the
            // message box.
            try { Clipboard.SetText(code); } catch { }
            Log("\uC774 \uD504\uB85C\uADF8\uB7A8\uC774 \uC2E4\uD589 \uC911\uC778 USB \uC758 \uCF54\uB4DC: " + code, Color.DarkGreen);
        }
        else Log("USB \uCF54\uB4DC\uB97C \uC77D\uC9C0 \uBABB\uD588\uC2B5\uB2C8\uB2E4: " + detail, Color.DarkOrange);
        // CodeMessage gets both values whether or not the read succeeded, so it builds the success
        // and failure texts from them.
        MessageBox.Show(UsbTool.CodeMessage(code, detail), "\uC774 USB \uC758 \uCF54\uB4DC");
    }

    // Copy this exe (and the license when allowed) onto a flash drive:
    // pick a drive, read its code, confirm, copy.
    void ToolUsbBundle()
    {
        string root;
        using (FolderBrowserDialog fb = new FolderBrowserDialog())
        {
            fb.Description = "ShareMedic \uC744 \uB2F4\uC744 USB \uC758 \uB4DC\uB77C\uC774\uBE0C(\uB610\uB294 \uD3F4\uB354)\uB97C \uC120\uD0DD\uD558\uC138\uC694.";
            fb.ShowNewFolderButton = false;
            if (fb.ShowDialog(this) != DialogResult.OK) return;
            // Only the root of the chosen path is kept, so picking a deep folder still bundles
            // into the drive-level folder from DestFolder.
            root = Path.GetPathRoot(fb.SelectedPath);
        }
        // A UNC pick gives a root starting with two backslashes, and an empty root means no drive
        // letter; both are refused before anything is read.
        if (string.IsNullOrEmpty(root) || root.StartsWith("\\\\"))
        {
            MessageBox.Show("\uB4DC\uB77C\uC774\uBE0C \uBB38\uC790\uAC00 \uC788\uB294 USB \uB97C \uC120\uD0DD\uD558\uC138\uC694. (\uB124\uD2B8\uC6CC\uD06C \uACBD\uB85C\uB294 \uC0AC\uC6A9\uD560 \uC218 \uC5C6\uC2B5\uB2C8\uB2E4)",
                "USB\uC6A9 \uBB36\uC74C \uB9CC\uB4E4\uAE30");
            return;
        }

        // The drive's code must be readable; nothing on the drive is formatted.
        string fs, vol, why;
        // fs feeds UsbId.Code; on failure the reason why is both logged and passed to
        // BundleRefuse.
        if (!UsbId.TryRead(root, out fs, out vol, out why))
        {
            Log("USB \uCF54\uB4DC\uB97C \uC77D\uC9C0 \uBABB\uD588\uC2B5\uB2C8\uB2E4: " + why, Color.DarkOrange);
            MessageBox.Show(UsbTool.BundleRefuse(why), "USB\uC6A9 \uBB36\uC74C \uB9CC\uB4E4\uAE30");
            return;
        }
        string code = UsbId.Pretty(UsbId.Code(fs));

        string dest = UsbTool.DestFolder(root);
        string exeOut = Path.Combine(dest, "ShareMedic.exe");
        string licOut = Path.Combine(dest, "ShareMedic.lic");
        string self = Application.ExecutablePath;
        // selfExists only changes the confirmation text; the copy below overwrites an existing exe
        // either way.
        bool selfExists = File.Exists(exeOut);
        // licExists is false when LicFilePath is null, so the licence copy never runs with a null
        // source path.
        bool licExists = LicFilePath != null && File.Exists(LicFilePath);
        // A null lic counts as invalid with an empty scope, and ShouldCopyLic decides from these
        // three values alone.
        bool copyLic = UsbTool.ShouldCopyLic(licExists, lic != null && lic.Valid,
            lic != null ? lic.Scope : string.Empty);

        // One clear confirmation: drive, code, and what gets written.
        string msg = UsbTool.BundleConfirm(code, dest, selfExists, copyLic);
        // Yes is the default button here, so Enter confirms the copy.
        if (MessageBox.Show(msg, "USB\uC6A9 \uBB36\uC74C \uB9CC\uB4E4\uAE30",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes) return;

        try
        {
            // CreateDirectory also succeeds when dest already exists.
            Directory.CreateDirectory(dest);
            // When running from the destination itself, the full paths match ignoring case and the
            // exe copy is skipped, since File.Copy onto the same file throws.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(exeOut), StringComparison.OrdinalIgnoreCase))
                File.Copy(self, exeOut, true);
            if (copyLic) File.Copy(LicFilePath, licOut, true);
        }
        catch (Exception ex)
        {
            // A failure in any of the steps ends here, and files already written stay on the
            // drive.
            Log("USB \uC5D0 \uBCF5\uC0AC\uD558\uC9C0 \uBABB\uD588\uC2B5\uB2C8\uB2E4: " + ex.Message, Color.Red);
            MessageBox.Show("USB \uC5D0 \uBCF5\uC0AC\uD558\uC9C0 \uBABB\uD588\uC2B5\uB2C8\uB2E4.\n" + ex.Message, "USB\uC6A9 \uBB36\uC74C \uB9CC\uB4E4\uAE30");
            return;
        }
        // The code goes to the clipboard only after the copy succeeded.
        try { Clipboard.SetText(code); } catch { }
        Log("USB \uC5D0 ShareMedic \uC744 \uBCF5\uC0AC\uD588\uC2B5\uB2C8\uB2E4: " + dest + "  (USB \uCF54\uB4DC " + code + ")", Color.DarkGreen);
        MessageBox.Show(UsbTool.BundleDone(code, dest, copyLic), "USB\uC6A9 \uBB36\uC74C \uB9CC\uB4E4\uAE30");
    }

    // 다른 PC 의 요청 받기 = 이 PC 가 "공유", 요청 보내기 = 이 PC 가 "공유 받기".
    // 켜 있는 동안 임시 방화벽 규칙(netsh)과 제한 시간 타이머를 함께 둔다.
    void ToolPeerHost()
    {
        // Refuses while busy is set, so the listener is never started or stopped during other
        // work.
        if (busy) { MessageBox.Show("다른 작업이 진행 중입니다. 끝난 뒤 다시 시도하세요.", "ShareMedic"); return; }
        bool on = peerHost != null && peerHost.Running;
        string status = string.Empty;
        if (on)
        {
            // When the listener is on, status comes from three probes: a loopback connect to port
            // 47310 within 800 ms, netsh showing the rule with exit code 0, and the profile check
            // item.
            bool net = TcpOpen("127.0.0.1", 47310, 800);
            bool fw = false;
            try { fw = RunProc(Path.Combine(Sys32, "netsh.exe"), PeerProto.FirewallShowArgs(), true, 15).Code == 0; }
            catch { }
            // sh stays null when the profile check throws, so HostStatusText can tell an unknown
            // result from a failed one.
            bool? sh = null;
            string shDetail = string.Empty;
            try { CheckResult c = itemById["profile"].Check(); sh = c.Ok; shDetail = c.Text; }
            catch { }
            status = PeerText.HostStatusText(net, fw, sh, shDetail);
        }
        // The dialog gets peerCode and peerUntil even when off; StopPeerHost leaves peerCode
        // empty.
        using (PeerHostDialog d = new PeerHostDialog(on, peerCode, peerUntil,
            string.Join(", ", LocalIps()), status))
        {
            d.ShowDialog(this);
            // Stop returns at once without reopening the dialog.
            if (d.StopRequested) { StopPeerHost("\uC0AC\uC6A9\uC790\uAC00 \uC911\uC9C0"); return; }
            if (d.StartRequested && !on) StartPeerHost();
        }
        // After a fresh start the method calls itself once; on is then true, so the second pass
        // shows the new code and status and cannot recurse again.
        if (peerHost != null && peerHost.Running && !on) ToolPeerHost();   // 새 코드를 보여 준다.
    }

    /// <summary>
    /// Adds a firewall rule for the exe, starts the listener on port 47310 with a new code, and
    /// arms a one-second timer that stops it on lockout or after 15 minutes.
    /// </summary>
    void StartPeerHost()
    {
        string exe = Application.ExecutablePath;
        // The exe path goes into the netsh arguments, so a path SafeExePath rejects stops here
        // before any rule is added.
        if (!PeerProto.SafeExePath(exe))
        {
            MessageBox.Show("프로그램 경로에 방화벽 규칙에 쓸 수 없는 문자가 있어 시작할 수 없습니다.\n\n" +
                "ShareMedic 을 C:\\ShareMedic 처럼 단순한 폴더로 옮긴 뒤 다시 시도하세요.\n(경로: " + exe + ")",
                "다른 PC 의 요청 받기");
            return;
        }
        // No is the default button for this warning, so Enter cancels.
        if (MessageBox.Show(PeerText.StartConfirm(47310, 15),
            "\uB2E4\uB978 PC \uC758 \uC694\uCCAD \uBC1B\uAE30", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        ProcResult r = RunProc(Path.Combine(Sys32, "netsh.exe"), PeerProto.FirewallAddArgs(exe), true, 30);
        if (r.Code != 0)
        {
            MessageBox.Show("방화벽 규칙을 추가하지 못했습니다 (netsh 종료 코드 " + r.Code + ").\n" + (r.Output ?? "").Trim(),
                "\uB2E4\uB978 PC \uC758 \uC694\uCCAD \uBC1B\uAE30");
            return;
        }
        string code = PeerProto.NewCode();
        // The source filter calls LocalSubnets on every check, so a network change while listening
        // is taken into account.
        PeerHost h = new PeerHost(code, 47310,
            ip => PeerProto.AllowedSource(ip, LocalSubnets()), OnPeerRequest);
        // If Start throws, for example when the port is taken, the rule just added is deleted so
        // no rule stays without a listener.
        try { h.Start(); }
        catch (Exception ex)
        {
            RunProc(Path.Combine(Sys32, "netsh.exe"), PeerProto.FirewallDeleteArgs(), true, 30);
            MessageBox.Show("요청 받기를 시작하지 못했습니다 (포트 " + 47310 + " 사용 불가): " + ex.Message,
                "다른 PC 의 요청 받기");
            return;
        }
        // The fields are set only after Start succeeds, so a non-null peerHost always means a
        // listener this method started.
        peerHost = h;
        peerCode = code;
        // The expiry is wall-clock time: started at 10:00, the first tick at or after 10:15 stops
        // it.
        peerUntil = DateTime.Now.AddMinutes(15);
        peerTimer = new Timer();
        peerTimer.Interval = 1000;
        // A Windows Forms timer ticks on the UI thread, so StopPeerHost needs no marshaling; the
        // null check covers a tick that arrives after a stop.
        peerTimer.Tick += delegate
        {
            if (peerHost == null) return;
            // Lockout is checked before expiry, so a locked listener always reports the lockout
            // reason.
            if (peerHost.Locked) StopPeerHost("틀린 코드가 " + 5 + "번이라 잠겼습니다");
            else if (DateTime.Now >= peerUntil) StopPeerHost(15 + "분이 지나 자동으로 껐습니다");
        };
        peerTimer.Start();
        Log("다른 PC 의 요청 받기를 켰습니다 (" + 15 + "분). 연결 코드는 [도구 > 다른 PC 의 요청 받기] 창에서 확인하세요.",
            Color.ForestGreen);
    }

    /// <summary>
    /// Clears the shared fields, then stops the timer, the listener and the firewall rule, each
    /// guarded so one failure does not skip the rest.
    /// </summary>
    void StopPeerHost(string why)
    {
        // peerHost is nulled before Stop, so a tick or a second call during the stop sees no
        // listener.
        PeerHost h = peerHost;
        peerHost = null;
        peerCode = string.Empty;
        if (peerTimer != null) { peerTimer.Stop(); peerTimer.Dispose(); peerTimer = null; }
        if (h != null) { try { h.Stop(); } catch { } }
        // The rule is deleted even when no listener existed, which also clears a leftover rule.
        try { RunProc(Path.Combine(Sys32, "netsh.exe"), PeerProto.FirewallDeleteArgs(), true, 30); }
        catch { }
        // Logging only when a listener was stopped keeps a redundant call silent.
        if (h != null) Log("다른 PC 의 요청 받기를 껐습니다 (" + why + "). 임시 방화벽 규칙도 지웠습니다.", Color.DimGray);
    }

    // 요청 받기가 꺼져 있을 때 남아 있는 임시 방화벽 규칙을 지운다.
    void CleanupPeerRule()
    {
        try
        {
            // Deletes only when no listener exists, so a running listener keeps its rule.
            if (peerHost == null)
                RunProc(Path.Combine(Sys32, "netsh.exe"), PeerProto.FirewallDeleteArgs(), true, 30);
        }
        catch { }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // base raises FormClosing, which may cancel the close; only a close that goes ahead stops
        // the listener, deleting the temporary rule so it does not outlive the process.
        base.OnFormClosing(e);
        if (!e.Cancel && peerHost != null) StopPeerHost("프로그램 종료");
    }

    // 워커 스레드에서 불린다. 보낸 쪽에는 곧바로 "busy" 또는 "ok"로 답하고,
    // 알림은 기다리지 않고 UI 스레드에 띄운다.
    string OnPeerRequest(PeerRequest r)
    {
        // peerNoticeOpen allows one notice at a time; later requests get busy, which the sending
        // PC logs as the other PC already showing a notice.
        if (peerNoticeOpen) return "busy";
        peerNoticeOpen = true;
        try
        {
            // BeginInvoke does not wait, so the worker answers at once; if it throws, the flag is
            // reset so later requests are not refused forever.
            BeginInvoke(new Action(() => ShowPeerNotice(r)));
        }
        catch { peerNoticeOpen = false; return "busy"; }
        return "ok";
    }

    /// <summary>
    /// OK in the notice opens the passwordless dialog preset to the host role; the finally clears
    /// the flag even if logging or the dialog throws.
    /// </summary>
    void ShowPeerNotice(PeerRequest r)
    {
        try
        {
            Log("  [다\uB978 PC \uC758 요청] " + r.Name + " (" + r.FromIp + ") 에서 \uC811\uC18D\uC774 \uAC70\uC808\uB418\uC5C8\uB2E4\uB294 \uC694\uCCAD\uC774 \uC654\uC2B5\uB2C8\uB2E4 (오\uB958 " + r.Rc + ").",
                Color.SteelBlue);
            using (PeerNoticeDialog d = new PeerNoticeDialog(PeerText.HostNotice(r)))
            {
                if (d.ShowDialog(this) == DialogResult.OK) ToolPasswordless("host");
            }
        }
        finally { peerNoticeOpen = false; }
    }

    /// <summary>
    /// Works in three steps on a worker: an anonymous IPC$ test decides whether to send, the
    /// request goes to port 47310 with the typed code, and access is retried every five seconds for
    /// up to 90 seconds.
    /// </summary>
    void ToolPeerSend()
    {
        if (busy) { MessageBox.Show("다른 작업이 진행 중입니다. 끝난 뒤 다시 시도하세요.", "ShareMedic"); return; }
        // 이 PC 가 공유하는 쪽으로 보이면 할 일을 고르게 한다.
        int ownSmb;
        // On a PC that looks like the sharing one, the role dialog decides: receive opens the
        // listener, send continues, any other choice cancels.
        if (LooksLikeShareFolderPc(out ownSmb))
        {
            string pick;
            using (RolePickDialog rp = new RolePickDialog(PeerText.HostPcSendHint(ownSmb))) { rp.ShowDialog(this); pick = rp.Choice; }
            if (pick == "receive") { ToolPeerHost(); return; }
            if (pick != "send") return;
        }
        string hostIp, code;
        System.Net.IPAddress parsed;
        // The host field is prefilled only when lastAnonHost parses as an IP address.
        using (PeerSendDialog d = new PeerSendDialog(
            System.Net.IPAddress.TryParse(lastAnonHost, out parsed) ? lastAnonHost : string.Empty))
        {
            if (d.ShowDialog(this) != DialogResult.OK) return;
            hostIp = d.Host;
            code = d.Code;
        }
        RunWork(delegate
        {
            Log("──── 상대 ShareMedic 에 요청 보내기: " + hostIp + " ────", Color.Navy);
            // 1) 먼저 계정 없이 접속해 보고, 보낼지는 PeerText.SendDecision 이 정한다.
            string raw;
            // Empty account and password make this the anonymous test; ClassifyInt turns the raw
            // result into the code saved for ToolHostRequest and ToolPasswordless.
            int trc = TryAccess(hostIp, "IPC$", string.Empty, string.Empty, out raw);
            int anonRc = NtText.ClassifyInt(trc, raw);
            lastAnonRc = anonRc;
            lastAnonHost = hostIp;
            Log("  이 PC 에서 " + hostIp + " 에 계정 없이 접속해 본 결과: " + (trc == 0 ? "성공" : WithDetail(trc, raw)),
                Color.DimGray);
            // Any decision other than send ends here, after logging and showing the SendNotice
            // text.
            string decision = PeerText.SendDecision(anonRc);
            if (decision != "send")
            {
                string why = PeerText.SendNotice(decision, anonRc, hostIp);
                Log("  ▶ " + why.Replace("\n", " "), Color.DarkOrange);
                Ui(delegate { MessageBox.Show(why, "\uC0C1\uB300 ShareMedic \uC5D0 \uC694\uCCAD \uBCF4\uB0B4\uAE30"); });
                return;
            }
            // 2) 요청을 보낸다.
            PeerRequest req = new PeerRequest
            {
                Name = PeerProto.CleanName(Environment.MachineName),
                Rc = anonRc,
                Build = Build,
                Edition = PeerProto.CleanEdition(EditionId()),
                Share = string.Empty
            };
            string sAck, sWhy;
            // A null verdict means no answer; sAck is then the text to log and sWhy the failure
            // kind.
            string verdict = PeerClient.SendEx(hostIp, 47310, code, req,
                5000, out sAck, out sWhy);
            if (verdict == null)
            {
                Log("  ✖ " + sAck, Color.Red);
                // Only timeout, refused and unreachable get advice; other failures are just
                // logged.
                if (sWhy == "timeout" || sWhy == "refused" || sWhy == "unreachable")
                {
                    // 안내는 이 PC 가 지금 상대 PC 에 닿는지(ping, 445, 139)로 고른다.
                    bool sees = PingMs(hostIp, 800) >= 0 || TcpOpen(hostIp, 445, 800)
                        || TcpOpen(hostIp, 139, 800);
                    // sees is true if ping answers or port 445 or 139 accepts within 800 ms; the
                    // checks short-circuit, so a ping reply skips the port probes.
                    string adv = PeerText.ConnectFailAdvice(sWhy, sees, 47310);
                    if (adv != null)
                    {
                        Log("  ▶ " + adv.Replace("\n", " "), Color.DarkOrange);
                        Ui(delegate
                        {
                            MessageBox.Show(adv, "\uC0C1\uB300 ShareMedic \uC5D0 \uC694\uCCAD \uBCF4\uB0B4\uAE30");
                        });
                    }
                }
                return;
            }
            if (verdict == "busy")
            {
                Log("  ⚠ 상대 PC 가 지금 다른 알림을 보여 주는 중입니다. 잠시 뒤 다시 보내세요.", Color.DarkOrange);
                return;
            }
            if (verdict == "limit")
            {
                Log("  ⚠ 방금 보낸 요청이 있습니다(30초에 한 번). 잠시 뒤 다시 보내세요.", Color.DarkOrange);
                return;
            }
            // Any verdict other than null, busy or limit counts as accepted.
            Log("  ✔ 요청을 보냈습니다. 상대 PC 화면에 알림이 떴습니다. 상대가 설정을 마칠 때까지 5초마다 접속을 다시 시도합니다 (최대 90초).",
                Color.ForestGreen);
            // 3) 설정되는 동안 자동으로 접속을 시험한다 — 되면 곧바로 안내.
            string share = "\\\\" + hostIp + "\\IPC$";
            bool connected = false;
            // 18 rounds of 5 seconds give the 90 seconds in the log line; the loop exits early
            // once a connect succeeds.
            for (int i = 0; i < 18 && !connected; i++)
            {
                // The wait comes before each try, and progress is logged on rounds 2, 5, 8 and so
                // on, once every 15 seconds.
                System.Threading.Thread.Sleep(5000);
                string detail;
                // Null credentials make this an anonymous connect like the first test; a success
                // is disconnected right away so no session stays open.
                int rc = Native.Connect(share, null, null, out detail);
                if (rc == 0)
                {
                    Native.Disconnect(share);
                    connected = true;
                }
                else if (i % 3 == 2)
                    Log("  … 아직 접속되지 않습니다 (오류 " + rc + "). 상대가 설정하는 중일 수 있습니다.", Color.DimGray);
            }
            if (connected)
            {
                // Setting lastAnonRc to 0 makes ToolHostRequest report success later; lastAnonHost
                // already holds this host.
                lastAnonRc = 0;
                Log("  ✔ 상대 PC 가 설정을 마쳐 이제 접속됩니다. [접속하기]에서 계정 칸을 비우고 연결하세요.", Color.ForestGreen);
                Ui(delegate { MessageBox.Show("상대 PC 가 설정을 마쳐 이제 접속됩니다.\n\n[접속하기]에서 계정 칸을 비우고 [연결하기]를 누르세요.",
                        "\uC0C1\uB300 ShareMedic \uC5D0 \uC694\uCCAD \uBCF4\uB0B4\uAE30"); });
            }
            else Log("  아직 접속되지 않습니다. 상대 PC 에서 설정이 끝났는지 확인한 뒤 [접속하기]에서 다시 연결해 보세요.", Color.DarkOrange);
        }, null);
    }

    // 바꾸기 전에 먼저 보여 주고 직접 고르게 한다. 고른 항목은 ApplyFixes 로 적용한다.
    void ToolPasswordless(string initialRole = null)
    {
        // Refuses while busy is set, so fixes never overlap other work.
        if (busy) { MessageBox.Show("다른 작업이 진행 중입니다. 끝난 뒤 다시 시도하세요.", "ShareMedic"); return; }
        // 게스트 계정이 켜져 있는지 (읽지 못하면 null)
        bool? guestOn = null;
        // guestOn stays null when account collection throws, so the plan sees the guest state as
        // unknown.
        try { DiagData diag = new DiagData(); CollectAccounts(diag); guestOn = diag.GuestEnabled; }
        catch { }
        string ed = EditionId();
        // The test result is captured once, so every plan built while the dialog is open uses the
        // same values.
        int? anonRc = lastAnonRc;
        string anonHost = lastAnonHost;
        // 이 PC 스스로 게스트 접속을 시험해 본 결과
        int? localProbe = LocalGuestProbe();
        // The dialog calls makePlan per role; registry values are read afresh on each call, while
        // the edition, guest state and probe are fixed.
        Func<string, PasswordlessPlan.Plan> makePlan = delegate(string role)
        {
            return PasswordlessPlan.Build(role, Build, ed,
                null,
                GetRegInt(RegSrv, "RequireSecuritySignature"),
                GetRegInt(RegWksPolicy, "RequireSecuritySignature"),
                GetRegInt(RegWks, "RequireSecuritySignature"),
                GetRegInt(RegWksPolicy, "AllowInsecureGuestAuth"),
                GetRegInt(RegWks, "AllowInsecureGuestAuth"),
                guestOn,
                anonRc, anonHost, localProbe);
        };
        // 대화상자에 보일 현재 상태 한 줄
        string stateLine = "Windows 빌드 " + Build + " · 에디션 " + (string.IsNullOrEmpty(ed) ? "(확인 불가)" : ed) +
            (anonRc.HasValue ? " · 마지막 접속 시험(계정 없이" + (anonHost.Length > 0 ? ", " + anonHost : "") +
                "): 오류 " + NtText.RcLabel(anonRc.Value) : " · 접속 시험 결과 없음");
        using (PasswordlessDialog d = new PasswordlessDialog(stateLine, makePlan, initialRole))
        {
            // Nothing is applied when the dialog is cancelled or neither choice is set.
            if (d.ShowDialog(this) != DialogResult.OK || (!d.Apply && !d.OpenGuest)) return;
            List<FixItem> todo = new List<FixItem>();
            // 고른 설정을 목록(FixItem)에서 찾아 적용 절차와 결과 판정을 그대로 쓴다.
            if (d.Apply)
                foreach (string id in d.Current.ItemIds)
                {
                    FixItem fi;
                    // Ids with no matching FixItem are skipped silently.
                    if (itemById.TryGetValue(id, out fi)) todo.Add(fi);
                }
            // 게스트 접속 허용은 따로 고른 경우에만 더한다.
            FixItem gf;
            // The guesthost item is added at most once, even if the plan already listed it.
            if (d.OpenGuest && itemById.TryGetValue("guesthost", out gf) && !todo.Contains(gf)) todo.Add(gf);
            if (todo.Count == 0) return;
            // The batch label depends on whether guest access was chosen.
            ApplyFixes(todo, d.OpenGuest ? "\uAC8C\uC2A4\uD2B8 \uC811\uC18D \uD5C8\uC6A9" : "\uBE44\uBC00\uBC88\uD638 \uC5C6\uB294 \uACF5\uC720 \uBCF5\uAD6C");
        }
    }

    // 마지막 공유 정보에 맞춰 연결 방법 안내문을 다시 쓴다.
    void RefreshHowToConnect()
    {
        try
        {
            // mode depends only on whether lastShare exists and on its Account; the label is
            // updated on the UI thread and skipped when null.
            string mode = ShareGuide.ModeOf(this.lastShare != null,
                this.lastShare == null ? null : this.lastShare.Account);
            Ui(delegate { if (lblHow != null) lblHow.Text = ShareGuide.HowToConnect(mode); });
        }
        catch { }
    }

    // 미뤄 둔 해결 동작을 한 번 실행한다.
    void RunPendingShareAction()
    {
        // The pending id is cleared before running, so a failing or re-entering action is not run
        // twice.
        string id = pendingShareAction;
        pendingShareAction = null;
        if (string.IsNullOrEmpty(id)) return;
        try { RunShareAction(id); } catch (Exception ex) { Log("해결 동작을 실행하지 못했습니다: " + ex.Message, Color.Red); }
    }

    /// <summary>
    /// Handles three ids; any other id does nothing.
    /// </summary>
    void RunShareAction(string id)
    {
        // 막힌 게스트 접속을 곧바로 푼다
        if (id == "guest-open")
        {
            FixItem gf;
            if (itemById.TryGetValue("guesthost", out gf))
                ApplyFixes(new List<FixItem> { gf }, "\uAC8C\uC2A4\uD2B8 \uC811\uC18D \uD5C8\uC6A9");
            return;
        }
        // ShareMode is stored as pw before ToolShare is called.
        if (id == "redo-pw")
        {
            // 비밀번호 방식으로 다시 공유한다
            WriteRecentValue("ShareMode", "pw");
            ToolShare(null);
            return;
        }
        if (id == "allow-blank")
        {
            // No is the default button, so Enter declines this lower-security change.
            if (MessageBox.Show(
                    "비밀번호가 없는 계정도 네트워크로 접속할 수 있게 합니다.\n\n" +
                    "• 비밀번호는 바꾸지 않습니다. 계정의 파일과 저장된 비밀번호에는 영향이 없습니다.\n" +
                    "• 대신 보안이 낮아집니다. 믿을 수 있는 사무실 네트워크에서만 쓰세요.\n" +
                    "• 재부팅해야 적용되고, [고급 설정 > 도구 > 원래대로 되돌리기]로 되돌릴 수 있습니다.\n\n" +
                    "적용할까요?",
                    "\uBE48 \uC554\uD638 \uACC4\uC815\uC758 \uB124\uD2B8\uC6CC\uD06C \uC811\uC18D \uD5C8\uC6A9",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            RunWork(delegate
            {
                // The fix runs inside a ChangeLog session; on error the session is ended and
                // handed to AutoRollback.
                var s = ChangeLog.BeginSession();
                try
                {
                    itemById["limitblank"].Fix();
                }
                catch (Exception ex)
                {
                    Log("  오류: " + ex.Message, Color.Red);
                    ChangeLog.EndSession();
                    AutoRollback(s, "빈 암호 계정 접속 허용 중 오류");
                    return;
                }
                finally { ChangeLog.EndSession(); }
                Log("  재부팅하면 적용됩니다. 되돌리려면 [고급 설정 > 도구 > 원래대로 되돌리기]를 쓰세요.",
                    Color.DarkOrange);
                Ui(delegate { MessageBox.Show("저장했습니다. PC를 재부팅하면 적용됩니다.\n\n되돌리려면 " +
                        "[고급 설정 > 도구 > 원래대로 되돌리기]를 쓰세요.", "\uBE48 \uC554\uD638 " +
                        "\uACC4\uC815\uC758 \uB124\uD2B8\uC6CC\uD06C \uC811\uC18D \uD5C8\uC6A9"); });
            }, null);
        }
    }

    // 워커에서 계정 입력 창을 Ui() 로 띄워 입력을 받는다. 취소하면 null.
    KeyValuePair<string, string>? AskCredentials(string host, string machine, string reason,
        int attempt, int max)
    {
        // The default account is computed on the calling thread before the dialog opens.
        string defUser = CredLogic.DefaultAccount(machine);
        KeyValuePair<string, string>? result = null;
        // result is read after Ui returns, so Ui must run the delegate to completion first; cancel
        // leaves it null.
        Ui(delegate
        {
            using (CredentialDialog d = new CredentialDialog(host, machine, defUser, reason, attempt, max))
                if (d.ShowDialog(this) == DialogResult.OK)
                    result = new KeyValuePair<string, string>(d.User, d.Password);
        });
        return result;
    }

    // 계정 칸만 채우고 비밀번호 칸은 비운다
    void FillAccountField(string user)
    {
        Ui(delegate
        {
            // Errors setting the text boxes are ignored.
            try { txtUser.Text = user; txtPass.Text = string.Empty; } catch { }
        });
    }

    // ── 최근 접속 기억 (레지스트리) ──

    static List<Recent.Item> LoadRecent()
    {
        try
        {
            // A missing key gives an empty string to Recent.Load, and any registry or parse error
            // gives an empty list.
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RecentKey))
                return Recent.Load(k == null ? string.Empty : Convert.ToString(k.GetValue("Recent")));
        }
        catch { return new List<Recent.Item>(); }
    }

    static void SaveRecent(List<Recent.Item> l)
    {
        try
        {
            // CreateSubKey opens or creates the key; any failure drops the save silently.
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RecentKey))
                k.SetValue("Recent", Recent.Serialize(l), Microsoft.Win32.RegistryValueKind.String);
        }
        catch { }
    }

    // 접속에 성공한 곳을 최근 목록에 기억한다.
    void RememberConnection(string host, string share, string account, string machine)
    {
        try
        {
            // The whole list is loaded, updated by Recent.Add and written back; if loading fails,
            // the save holds only the new entry.
            List<Recent.Item> l = LoadRecent();
            Recent.Add(l, host, share, account, machine);
            SaveRecent(l);
        }
        catch { }
    }

    // 최근 접속 키 아래의 이름 있는 값 하나를 읽고 쓴다.
    static string ReadRecentValue(string name)
    {
        try
        {
            // A missing key or value, or any error, gives an empty string.
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RecentKey))
                return k == null ? string.Empty : Convert.ToString(k.GetValue(name));
        }
        catch { return string.Empty; }
    }

    static void WriteRecentValue(string name, string value)
    {
        try
        {
            // null is stored as an empty string, so ReadRecentValue cannot tell the two apart.
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RecentKey))
                k.SetValue(name, value ?? string.Empty, Microsoft.Win32.RegistryValueKind.String);
        }
        catch { }
    }

    // 그 경로를 6초 안에 읽을 수 있으면 연결이 살아 있다고 본다.
    bool IsConnectionAlive(string host, string share)
    {
        // An empty share checks the host root: host pc1 with share docs gives \\pc1\docs, and with
        // no share gives \\pc1.
        string path = @"\\" + host + (share.Length > 0 ? @"\" + share : string.Empty);
        bool ok = false;
        // The listing runs on its own thread because it can block on an unreachable host, and Join
        // waits at most 6000 ms.
        System.Threading.Thread t = new System.Threading.Thread(delegate()
        {
            try { Directory.GetFileSystemEntries(path); ok = true; }
            catch { ok = false; }
        });
        // A background thread does not keep the process alive if the listing stays stuck.
        t.IsBackground = true;
        t.Start();
        // Returns false on timeout even if the listing later succeeds; ok is read only after a
        // completed Join.
        return t.Join(6000) && ok;
    }
}
