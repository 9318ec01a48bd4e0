/*
 * Holds the main window's working routines: diagnosis, batch fixes with rollback, printer-security
 * restore, reboot prompting, connection testing, and helpers for logs, error reports and the
 * browser. A fix run takes one registry backup inside RunWork and gives each item its own
 * ChangeLog session, so a failure rolls back only that item. The run then re-diagnoses and asks
 * about a reboot. The reboot prompt waits while a separate repair process is alive, polling it
 * with a UI timer until it exits. The connection test probes name lookup, ping, SMB ports and IPC$
 * logons, stores the outcome in lastTest, and picks one verdict from the codes in a fixed priority
 * order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal partial class MainForm : Form
{
    // ---------------- 로그 파일 저장 ----------------
    private void SaveLogFile()
    {
        // WorkDir is created first so the write also works on first use. The file holds a fixed
        // header, a blank line and the whole log box text. Any failure is only logged.
        try
        {
            Directory.CreateDirectory(WorkDir);
            string pth = Path.Combine(WorkDir, "log.txt");
            File.WriteAllText(pth, "ShareMedic v4.0.52 - https://gallabex.com\r\n\r\n" + logBox.Text, Encoding.UTF8);
            Log("로그 저장: " + pth, Color.SteelBlue);
        }
        catch (Exception ex) { Log("로그 저장 실패: " + ex.Message, Color.Red); }
    }

    // ---------------- 창을 지금 보고 있는 모니터에 맞춰 배치 ----------------
    private void PlaceOnActiveScreen()
    {
        // Uses the working area of the monitor under the mouse cursor, not the primary one, so the
        // taskbar is excluded.
        Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        // MinimumSize is capped to the screen first so a small monitor can still hold the window;
        // a 1366×728 area gives 1000×600, while a 900×500 area gives 900×500.
        MinimumSize = new Size(Math.Min(1000, wa.Width), Math.Min(600, wa.Height));
        // This only ever shrinks the window: a 1200×800 window on that 1366×728 area becomes
        // 1200×728.
        Size = new Size(Math.Min(Width, wa.Width), Math.Min(Height, wa.Height));
        // Without Manual start position, the Location set next would not be used when the form is
        // shown.
        StartPosition = FormStartPosition.Manual;
        // Centers the window in the working area; 1200×728 on a 1366×728 area at origin 0,0 lands
        // at (83, 0).
        Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
    }

    // ---------------- 사이트 열기 (여러 방법 시도) ----------------
    private void OpenSite(string path = "", bool shop = false)
    {
        // shop picks Program.ShopUrl as the base, and path is appended without any separator.
        string url = (shop ? Program.ShopUrl : "https://gallabex.com") + path;
        var tries = new List<KeyValuePair<string, Action>>
        {
            new KeyValuePair<string,Action>("탐색기", () =>
                Process.Start(new ProcessStartInfo(Path.Combine(Root, "explorer.exe"), url) { UseShellExecute = false })),
            new KeyValuePair<string,Action>("URL 처리기", () =>
                Process.Start(new ProcessStartInfo(Path.Combine(Sys32, "rundll32.exe"), "url.dll,FileProtocolHandler " + url)
                    { UseShellExecute = false, CreateNoWindow = true })),
            new KeyValuePair<string,Action>("명령 프롬프트", () =>
                Process.Start(new ProcessStartInfo(Path.Combine(Sys32, "cmd.exe"), "/c start \"\" \"" + url + "\"")
                    { UseShellExecute = false, CreateNoWindow = true })),
            new KeyValuePair<string,Action>("기본 연결 프로그램", () =>
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })),
        };
        // Launchers run in order, and the first whose start does not throw counts as success even
        // if no window appears, which is why the log tells the user to check other monitors.
        foreach (var t in tries)
        {
            try
            {
                t.Value();
                Log("브라우저로 " + url + " 을(를) 열었습니다 (" + t.Key + "). 보이지 않으면 다른 모니터나 작업표시줄을 확인하세요.", Color.SteelBlue);
                return;
            }
            catch { }
        }
        // This is reached only when every launcher threw. The clipboard write is guarded because
        // clipboard access can fail, and the message box still shows the address for copying by
        // hand.
        try { Clipboard.SetText(url); } catch { }
        Log("브라우저를 열지 못했습니다. 주소를 클립보드에 복사했습니다: " + url, Color.Firebrick);
        MessageBox.Show("브라우저를 열 수 없습니다.\n주소를 복사했으니 브라우저 주소창에 붙여넣으세요.\n\n" + url, "ShareMedic");
    }

    private string BuildErrorReport()
    {
        string recentLog = string.Empty;
        try
        {
            var lines = logBox.Lines;
            // Keeps at most the last 60 log lines: with 150 lines start is 90, and with 40 lines
            // start is 0 and all lines are kept. A read failure leaves recentLog empty, and the
            // section is then omitted.
            int start = Math.Max(0, lines.Length - 60);
            recentLog = string.Join("\n", lines.Skip(start).ToArray());
        }
        catch { }
        var sbr = new StringBuilder(Program.BuildReportBase(null, null));
        sbr.AppendLine();
        // Pro is labelled USB-only when Scope is USB, PC-bound when Hwid is non-empty, and
        // business-wide otherwise. Only the key fingerprint is printed.
        sbr.AppendLine("[에디션/라이선스] " + (isPro ? ("Pro (" + (lic.Scope == "USB" ? "USB 전용" : (lic.Hwid.Length > 0 ? "PC 전용" : "업체")) + ")") : "무료판") + " · 서명 키 지문 " + Lic.Fingerprint(SafePubKey()));
        // A Build of 0 or less prints a question mark.
        sbr.AppendLine("[Windows 빌드] " + (Build > 0 ? Build.ToString() : "?"));
        if (recentLog.Length > 0) { sbr.AppendLine(); sbr.AppendLine("[최근 작업 기록]"); sbr.AppendLine(recentLog); }
        return sbr.ToString();
    }

    /// <summary>
    /// Lets the report be built even when reading the public key throws; the fingerprint is then
    /// taken of null.
    /// </summary>
    private static byte[] SafePubKey()
    {
        try { return Lic.PubKey(); } catch { return null; }
    }

    private void CopyErrorReport()
    {
        try
        {
            // The report's breaks (CRLF from AppendLine, LF from the log lines) all become one CRLF
            // here, so pasted text keeps its line breaks in Windows programs.
            Clipboard.SetText(BuildErrorReport().Replace("\r\n", "\n").Replace("\n", "\r\n"));
            Log("오류 보고서를 클립보드에 복사했습니다. 채팅/메일에 붙여넣어(Ctrl+V) 보내 주세요. (공유 이름/계정 이름/IP가 포함될 수 있으니 확인 후 보내세요)", Color.SteelBlue);
            MessageBox.Show("오류 보고서를 클립보드에 복사했습니다.\n\n붙여넣기(Ctrl+V)로 보내 주세요.\n공유 이름 / 계정 이름 / IP 주소가 포함될 수 있으니 확인 후 보내세요.\n(비밀번호와 라이선스 키는 포함되지 않습니다)",
                "오류 보고서", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { Log("복사 실패: " + ex.Message, Color.Red); }
    }

    private void ShowAbout()
    {
        string tx = "ShareMedic v4.0.52  (빌드 2026-11-23)\nWindows 공유 / 네트워크 / 프린터 오류 응급처치 도구\n에디션: " + (isPro ? ("Pro (" + lic.Name + ")") : "무료판") + "\n\n제작/배포: gallabex.com\n" + Program.ShopUrl
            + "\n직접 다운로드: " + Program.ShopUrl + "/download.php"
            + "\n\n【사용 시 주의사항】"
            + "\n• SMB 1.0 사용, 서명 해제, 게스트 허용, 프린터 RPC/드라이버 제한 해제는 보안 수준을 낮추는 설정입니다."
            + "\n• 집/사무실 등 신뢰할 수 있는 내부망에서만 사용하세요."
            + "\n• 설정 변경 전 레지스트리를 바탕화면에 자동 백업합니다."
            + "\n• 이 프로그램 사용으로 발생한 문제에 대한 책임은 사용자에게 있습니다."
            + "\n\n[예]  사이트 열기      [아니요]  오류 보고서 복사 (문제를 알릴 때)      [취소]  닫기";
        // Yes opens the shop site, No copies an error report, and Cancel or closing the box does
        // nothing.
        var dr = MessageBox.Show(tx, "ShareMedic 정보", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
        if (dr == DialogResult.Yes) OpenSite("", true);
        else if (dr == DialogResult.No) CopyErrorReport();
    }

    // ---------------- 진단 ----------------
    private void DoDiagnose()
    {
        Log("──── 진단 시작 ────", Color.Navy);
        // Items are checked in list order; lvItems is looked up by Id, so each item needs its list
        // row before this runs.
        foreach (FixItem it in items)
        {
            CheckResult r;
            ListViewItem li = lvItems[it.Id];
            // Row updates go through Ui so that this method can run inside RunWork work.
            Ui(() => { li.SubItems[2].Text = "확인 중..."; });
            // A throwing check becomes a failed result, so one bad item does not stop the rest of
            // the diagnosis.
            try { r = it.Check(); } catch (Exception ex) { r = new CheckResult(false, "확인 실패: " + ex.Message); }
            Ui(() =>
            {
                li.SubItems[2].Text = r.Text;
                // Ok is three-state: true is green, false is red (needs action), and null is gray
                // (informational or not applicable).
                li.ForeColor = r.Ok == true ? Color.ForestGreen : (r.Ok == false ? Color.Firebrick : Color.Gray);
            });
            string tag = (r.Ok == true) ? "정상" : (r.Ok == false ? "조치필요" : "참고");
            Log("[" + tag + "] " + it.Name + " → " + r.Text, r.Ok == false ? Color.Firebrick : Color.Black);
        }
        Log("──── 진단 완료 (빨간색 = 조치 필요, 회색 = 참고/미적용) ────", Color.Navy);
    }

    // ---------------- 일괄 적용 ----------------
    private void ApplyFixes(List<FixItem> toRun, string title)
    {
        // An empty selection stops here, before any dialog, backup or license check.
        if (toRun.Count == 0) { MessageBox.Show("적용할 항목을 체크하세요.", "ShareMedic"); return; }
        string list = string.Join("\n", toRun.Select(i => "• " + i.Name));
        // Warnings are de-duplicated, so items that share one warning show it once.
        var warns = toRun.Select(i => i.Warn).Where(w => !string.IsNullOrEmpty(w)).Distinct().ToList();
        string wtxt = warns.Count > 0 ? ("\n\n" + string.Join("\n", warns.Select(w => "※ " + w))) : string.Empty;
        bool risky = toRun.Any(i => i.Risky);
        // If any item is risky, the box shows a warning icon and defaults to No, so pressing Enter
        // cancels.
        var mres = MessageBox.Show("다음 설정을 적용합니다.\n\n" + list + wtxt + "\n\n진행할까요?", title, MessageBoxButtons.YesNo,
            risky ? MessageBoxIcon.Warning : MessageBoxIcon.Question, risky ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1);
        if (mres != DialogResult.Yes) return;
        // The license gate comes after the user confirms and before anything is changed.
        if (!ProGate("설정 자동 적용", false)) return;

        RunWork(() =>
        {
            // One backup covers the whole batch and is taken before the first item runs.
            Backup();
            Log("════ " + title + " 적용 시작 ════", Color.Navy);
            int n = 0;
            foreach (FixItem it in toRun)
            {
                Log(string.Format("({0}/{1}) {2}", ++n, toRun.Count, it.Name), Color.Navy);
                // Each item has its own session, so AutoRollback undoes only the failing item's
                // recorded changes. Earlier items stay applied, and the loop goes on to the next
                // item.
                var ses = ChangeLog.BeginSession();   // 바꾸기 전 원래 값을 기록
                try { it.Fix(); }
                catch (Exception ex)
                {
                    Log("  오류: " + ex.Message, Color.Red);
                    // The session is ended before AutoRollback runs, so the rollback works from a
                    // closed session.
                    ChangeLog.EndSession();
                    AutoRollback(ses, "'" + it.Name + "' 적용 중 오류");
                }
                finally { ChangeLog.EndSession(); }
            }
            Log("════ 적용 완료 ════", Color.Navy);
            // Re-diagnoses so the list shows the state after the batch; AskReboot is passed as
            // RunWork's second action.
            DoDiagnose();
        }, () => AskReboot());
    }

    private void RestorePrinterSecurity()
    {
        // Unlike ApplyFixes, no ProGate check is made before these values are restored.
        if (MessageBox.Show("프린터 보안 설정을 보호 상태로 되돌립니다.\n\n• RPC 암호화 요구 사용 (RpcAuthnLevelPrivacyEnabled=1)\n• 드라이버 설치는 관리자만 (RestrictDriverInstallationToAdministrators=1)\n• 인쇄 스풀러 재시작\n\n※ 되돌린 뒤 프린터 연결이 다시 안 될 수 있습니다.\n\n진행할까요?",
            "프린터 보안 설정 원복", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Passes null as the second action, so no reboot prompt follows this restore.
        RunWork(() =>
        {
            Backup();
            Log("──── 프린터 보안 설정 원복 ────", Color.Navy);
            // Both values are written before the spooler restart that comes after them.
            SetDword(RegPrint, "RpcAuthnLevelPrivacyEnabled", 1);
            SetDword(RegPnP, "RestrictDriverInstallationToAdministrators", 1);
            Log("  보호 설정 복원 완료", Color.ForestGreen);
            RestartService("Spooler");
            DoDiagnose();
        }, null);
    }

    // ---------------- 재부팅 ----------------
    private void AskReboot()
    {
        // Nothing is asked unless needReboot has been set.
        if (!needReboot) return;
        bool repairing = false;
        // HasExited throws when no process is associated; that case counts as not running.
        try { repairing = repairProc != null && !repairProc.HasExited; } catch { }
        if (repairing)
        {
            MessageBox.Show("시스템 복구(DISM/SFC)가 별도 창에서 아직 진행 중입니다. (10~30분)\n\n설정을 완전히 적용하려면 복구가 끝난 뒤 재부팅해야 합니다.\n복구 창을 닫으면 재부팅 안내가 다시 나타납니다. (복구 중에는 창을 닫지 마세요)",
                "복구 진행 중", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The watcher calls AskReboot again once the repair process exits, so the prompt is
            // put off, not dropped.
            StartRepairWatcher();
            return;
        }
        if (MessageBox.Show("변경한 설정은 재부팅 후 완전히 적용됩니다.\n\n지금 재부팅할까요?", "재부팅 필요", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            Reboot();
    }

    private void StartRepairWatcher()
    {
        // Only one watcher runs at a time; calls made while it is running are ignored.
        if (repairTimer != null) return;
        repairTimer = new System.Windows.Forms.Timer();
        // Polls every 3 seconds; a Windows Forms timer ticks on the UI thread, so AskReboot can
        // show its message boxes directly.
        repairTimer.Interval = 3000;
        repairTimer.Tick += (s, e) =>
        {
            bool alive = false;
            try { alive = repairProc != null && !repairProc.HasExited; } catch { }
            if (alive) return;
            // The timer is cleared before AskReboot, so a later deferral can start a new watcher.
            repairTimer.Stop(); repairTimer.Dispose(); repairTimer = null;
            AskReboot();   // 복구가 끝나면 재부팅 안내를 한다
        };
        repairTimer.Start();
    }

    private void Reboot()
    {
        // The log is saved only once a backup has been made. A write failure is ignored so the
        // reboot still goes ahead.
        try { if (backupDone) File.WriteAllText(Path.Combine(WorkDir, "log.txt"), logBox.Text, Encoding.UTF8); } catch { }
        // Restarts at once with no delay and asks nothing; callers must confirm first.
        Process.Start(new ProcessStartInfo(Path.Combine(Sys32, "shutdown.exe"), "/r /t 0")
        { UseShellExecute = false, CreateNoWindow = true });
    }

    // ---------------- 연결 테스트 ----------------
    private static List<string> LocalIps()
    {
        // Collects IPv4 addresses of interfaces that are up, skipping loopback and 169.254.x.x
        // link-local addresses, which Windows assigns itself when DHCP gets no answer.
        var list = new List<string>();
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
            {
                if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(a.Address)) continue;
                if (a.Address.ToString().StartsWith("169.254.")) continue;
                list.Add(a.Address.ToString());
            }
        }
        return list;
    }

    private void TestConnection(string target, string user, string pass, string shareName = "")
    {
        // Keeps the text before the first backslash: PC1\Share gives PC1, and a plain IP stays as
        // it is.
        string host = target.Split('\\')[0];
        Log("──── 연결 테스트: " + host + " ────", Color.Navy);

        try
        {
            // Only IPv4 results are listed. A lookup failure is logged and the test goes on, since
            // later probes may still work.
            IEnumerable<string> addrs = Dns.GetHostAddresses(host).Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString());
            Log("  이름 확인: " + string.Join(", ", addrs), Color.ForestGreen);
        }
        catch { Log("  이름 확인 실패 → IP 주소로 시도하거나 NetBIOS/네트워크 검색을 확인하세요", Color.Firebrick); }

        string pi = PingText(host);
        Log("  Ping: " + pi, pi.StartsWith("응답") ? Color.ForestGreen : Color.DarkOrange);

        bool p445 = false;
        // Only the 445 result is kept in p445 for the verdict; 139 is logged for information.
        foreach (int port in new[] { 445, 139 })
        {
            bool open = false;
            try
            {
                using (var tcp = new TcpClient())
                {
                    IAsyncResult a = tcp.BeginConnect(host, port, null, null);
                    // Waits up to 2.5 seconds per port. On timeout, open stays false and disposing
                    // the client abandons the attempt, so two silent ports cost about 5 seconds.
                    if (a.AsyncWaitHandle.WaitOne(2500)) { tcp.EndConnect(a); open = tcp.Connected; }
                }
            }
            catch { }
            if (port == 445) p445 = open;
            Log("  TCP " + port + " (" + (port == 445 ? "SMB" : "NetBIOS") + "): " + (open ? "열림" : "닫힘/차단"),
                open ? Color.ForestGreen : Color.Firebrick);
        }

        if (user.Length > 0 && pass.Length == 0)
            Log("  ※ 계정은 입력했지만 비밀번호가 비어 있습니다. 비밀번호가 없는 계정은 Windows가 네트워크 접속을 차단합니다 (계정 제한, 오류 1327).", Color.DarkOrange);

        string ipc = "\\\\" + host + "\\IPC$";
        int rc;
        string detail;

        foreach (KeyValuePair<string, Color> line in SmbNegotiationLines(host)) Log(line.Key, line.Value);

        // 현재 계정(사용자 이름/비밀번호 미입력)으로 시험
        Log("  [SMB 접속 시험] " + ipc + "  (현재 Windows 계정: " + Environment.UserName + ")");
        rc = Native.Connect(ipc, null, null, out detail);
        // Disconnects only when rc is 0, since a failed attempt leaves no connection to close.
        if (rc == 0) Native.Disconnect(ipc);
        Log("    → " + WithDetail(rc, detail), SmbReached(rc) ? Color.ForestGreen : Color.Firebrick);

        // 사용자 이름/비밀번호가 있으면 그 계정으로도 시험
        int rcU = -1;
        string detailU = null;
        // When no account is entered, rcU stays -1, which later marks that no account test ran.
        if (user.Length > 0)
        {
            Log("  [SMB 접속 시험] " + ipc + "  (입력한 계정: " + user + ")");
            rcU = Native.Connect(ipc, user, pass, out detailU);
            if (rcU == 0) Native.Disconnect(ipc);
            Log("    → " + WithDetail(rcU, detailU), SmbReached(rcU) ? Color.ForestGreen : Color.Firebrick);
        }

        // 이 PC 자체의 Server 서비스(LanmanServer) 상태
        int rcLocal = -1;
        // The loopback IPC$ test runs only when this PC's Server service is running; otherwise
        // rcLocal stays -1 and cannot trigger the local-client verdict.
        if (ServiceRunning("LanmanServer"))
        {
            string dLocal;
            rcLocal = Native.Connect("\\\\127.0.0.1\\IPC$", null, null, out dLocal);
            if (rcLocal == 0) Native.Disconnect("\\\\127.0.0.1\\IPC$");
            Log("  [이 PC 자체 SMB 점검] " + WithDetail(rcLocal, dLocal), SmbReached(rcLocal) ? Color.ForestGreen : Color.Firebrick);
        }
        else
        {
            Log("  [이 PC 자체 SMB 점검] 이 PC의 Server 서비스가 꺼져 있어 건너뜀", Color.DarkOrange);
        }

        // 판정 기준: 계정을 입력했으면 그 계정의 결과, 아니면 현재 계정의 결과
        int judgeRc = rcU != -1 ? rcU : rc;
        // With rcU at -1 the current-account result is judged; rc 1326 with rcU 0 judges 0.
        string judgeDetail = rcU != -1 ? detailU : detail;
        lastTest = new TestSummary { Host = host, Rc = judgeRc, RcLocal = rcLocal, Detail = judgeDetail, P445 = p445, HadUser = user.Length > 0 };
        // Only tests without an account update lastAnonRc and lastAnonHost, so an account test
        // keeps the previous anonymous result.
        if (user.Length == 0) { lastAnonRc = NtText.ClassifyInt(judgeRc, judgeDetail); lastAnonHost = host; }

        Log("  ─ 판정 ─", Color.Navy);
        // Verdicts are tried in order and only the first match is logged. A loopback failure of
        // 0x43 (67) or 0x4B3 (1203) points at this PC's client side, so it outranks any remote
        // result.
        if (rcLocal == 0x43 || rcLocal == 0x4B3)
        {
            Log("  ▶ 이 PC(접속하는 PC)의 SMB 클라이언트/네트워크 공급자에 문제가 있습니다. [고급 설정 > 공유 설정 목록]의 ② 또는 ③ 버튼(공급자 순서·바인딩·서비스)을 적용하고 재부팅하세요.", Color.Firebrick);
        }
        else if (judgeRc == 0)
        {
            Log("  ▶ SMB 접속 정상입니다. 열리지 않으면 공유 이름이 맞는지 확인하세요: \\\\" + host + "\\공유이름   (아래 net view 결과 참고)", Color.ForestGreen);
        }
        else if (judgeRc == 1327)
        {
            Log("  ▶ 상대 PC에는 도달했지만 '계정 제한'으로 막혔습니다. 대부분 비밀번호가 없는 계정으로 접속을 시도해서입니다."
                + "\n      ① 위 [계정]/[비밀번호] 칸에 상대 PC의 '비밀번호가 있는 계정'(예: 상대PC이름\\ShareUser)을 입력하고 다시 테스트하세요."
                + "\n      ② 탐색기에서 열 때는 같은 계정/비밀번호를 입력한 뒤 [공유 폴더 열기]를 누르세요 (계정을 먼저 저장해서 현재 계정 대신 사용합니다)."
                + "\n      ③ 공유 제공 PC에서 [공유 접속 진단 (이 PC)]를 실행하면 같은 이름의 비밀번호 없는 계정을 찾아 줍니다. 접속하는 PC에서는 [고급 설정 > 도구] > [내 계정 비밀번호 점검]으로 계정에 비밀번호가 있는지 확인하세요. 비밀번호가 없다면 설정하거나, 불가피하면 상대 PC에서 [고급 설정 > 공유 설정 목록]의 '빈 암호 계정 네트워크 로그인 허용'(보안 낮춤)을 적용하세요.", Color.Firebrick);
        }
        else if (judgeRc == 1385)
        {
            Log("  ▶ 이 계정은 상대 PC 보안 정책상 네트워크 로그온이 허용되지 않습니다. 상대 PC의 '네트워크에서 이 컴퓨터에 액세스 거부' 정책(secpol.msc)에 이 계정/Guests가 들어 있는지 확인하세요. ShareMedic으로 만든 전용 계정을 쓰는 것이 가장 쉽습니다.", Color.Firebrick);
        }
        else if (judgeRc == 1331 || judgeRc == 1909 || judgeRc == 1330 || judgeRc == 1328 || judgeRc == 1329)
        {
            Log("  ▶ 계정 상태 문제입니다: " + SmbCodeText(judgeRc) + ". 상대 PC에서 해당 계정 상태(사용 설정/잠금/만료)를 확인하세요.", Color.Firebrick);
        }
        else if (judgeRc == 1326 || judgeRc == 86)
        {
            // With no account, 1326 or 86 still shows that the network, firewall and SMB reach the
            // remote PC and only the credential was refused, so the advice is about accounts or
            // guest access.
            if (user.Length == 0)
            {
                Log("  ▶ 상대 PC에는 연결됩니다. 네트워크·방화벽·SMB 설정은 정상입니다.", Color.ForestGreen);
                Log("    다만 계정을 입력하지 않아 이 PC의 Windows 계정(" + Environment.UserName + ")으로 시도했고 거절되었습니다(오류 " + judgeRc + "). 상대가 비밀번호 방식으로 공유했다면 계정이 필요하고, 'Everyone(비밀번호 없음)'으로 공유했다면 상대 PC 가 비밀번호 없는(게스트) 접속을 내주지 않은 것입니다.", Color.Firebrick);
                Log("    → (비밀번호 방식) 위 [계정]/[비밀번호] 칸에 상대 PC에서 만든 공유 계정(예: 상대PC이름\\ShareUser)과 비밀번호를 넣고 다시 [연결하기]를 누르세요.", Color.Firebrick);
                Log("    → (비밀번호 없음) 상대 PC 에서 ShareMedic [고급 설정 > 도구 > 비밀번호 없는 공유 복구] > '이 PC 가 공유를 제공한다'를 열어 '이 PC 의 게스트 접속 시험'이 통과하는지 확인하세요. 이 PC 는 바꾸지 않아도 됩니다.", Color.Firebrick);
                Log("    → 계정을 모르면 상대 PC의 ShareMedic [공유하기]에서 [접속 코드 복사]를 하고, 이 PC에서 [접속 코드 붙여넣기]를 누르세요.", Color.DimGray);
                Log("    ※ 이 경우에는 [업데이트 후 공유 복구]로 설정을 고쳐도 해결되지 않습니다.", Color.DimGray);
            }
            else
            {
                Log("  ▶ 상대 PC에는 도달했지만 입력한 계정 또는 비밀번호가 거절되었습니다. 계정은 '상대PC이름\\사용자' 형식으로, 대소문자까지 확인해 다시 입력하세요.", Color.Firebrick);
            }
        }
        else if (judgeRc == 5 || judgeRc == 1272)
        {
            Log("  ▶ 상대 PC에는 도달했지만 인증이 필요합니다(게스트 접속 차단). 상대 PC에서 ShareMedic [공유하기] [공유 폴더 만들기]로 '비밀번호로 접속' 공유를 만들고, 여기서 그 계정으로 접속하세요.", Color.Firebrick);
        }
        else if (judgeRc == 1219)
        {
            Log("  ▶ 같은 PC에 다른 계정으로 이미 연결돼 있습니다. [고급 설정 > 도구] > [저장된 연결/자격 증명 정리]를 실행하세요.", Color.Firebrick);
        }
        else if (NtText.Classify((uint)judgeRc, judgeDetail) == 0xC05D0003u)
        {
            // This case is reached only after the plain code checks above; the classification uses
            // both the code and the detail text.
            Log("  ▶ 상대 PC 는 이 PC 를 '게스트'로 받아 주었습니다(= 상대 PC 의 게스트 설정은 되어 있음). 그런데 이 PC(Windows 11 24H2 이상)가 게스트 세션은 서명할 수 없다며 거절했습니다 (0xC05D0003)."
                + " 상대 PC 는 바꾸지 않아도 되고, 이 PC 를 고쳐야 합니다: 접속하기 화면의 [자동 복구 (이 PC)] 또는 [고급 설정 > 도구 > 비밀번호 없는 공유 복구] > '접속한다' 역할.", Color.Firebrick);
        }
        else if (judgeRc == 1208)
        {
            Log("  ▶ 공급자가 상세 원인을 따로 알려주는 오류(1208)입니다. 위 '상세' 내용을 확인하세요. 가장 흔한 원인은 비밀번호 없는 계정으로 접속 시도(계정 제한)이므로, 비밀번호가 있는 계정을 [계정]/[비밀번호] 칸에 입력해서 다시 테스트해 보세요.", Color.Firebrick);
        }
        else if (judgeRc == 67 && p445)
        {
            // The signing requirement comes from the build, edition and both registry values. It
            // is passed to Explain together with whether a share name was given.
            bool req = EditionPolicy.ClientSigningRequired(Build, EditionId(),
                GetRegInt(RegWksPolicy, "RequireSecuritySignature"),
                GetRegInt(RegWks, "RequireSecuritySignature"));
            foreach (string ln in Err67.Explain(lastProbe, req, (shareName ?? string.Empty).Trim().Length > 0).Split(new[] { '\n' }))
                Log("  " + ln.TrimEnd(), ln.StartsWith("▶") ? Color.Firebrick : Color.DimGray);
            try
            {
                IPAddress _ip;
                bool byName = !IPAddress.TryParse(host, out _ip);
                // byName is true when host is not an IP literal. Errors while reading firewall
                // rules are swallowed, so the test still ends with net view.
                string fw = Err67.FirewallHint(byName, FwDisc.Summarize(ReadFwRules(), FwDisc.ProfileBit(CurrentNetworkCategory())));
                if (fw.Length > 0)
                    foreach (string ln in fw.Split(new[] { '\n' }))
                        Log("  " + ln.TrimEnd(), ln.StartsWith("▶") ? Color.Firebrick : Color.DimGray);
            }
            catch { }
        }
        else if (judgeRc == 67)
        {
            // This means 67 with port 445 not open.
            Log("  ▶ 상대 PC의 SMB 포트(445)에 도달하지 못하고 이름도 못 찾았습니다. 상대 PC가 켜져 있는지, 같은 네트워크인지, 방화벽을 확인하세요.", Color.Firebrick);
        }
        else if (judgeRc == 53 || !p445)
        {
            // Also catches every remaining code whenever port 445 was closed, whatever the logon
            // code was.
            Log("  ▶ 상대 PC의 SMB(445)에 접속할 수 없습니다. 상대 PC의 공유 설정/방화벽/Server 서비스를 확인하세요. 상대 PC에서 ShareMedic [공유 폴더 만들기]를 실행하면 필요한 설정이 함께 적용됩니다.", Color.Firebrick);
        }
        else
        {
            Log("  ▶ " + WithDetail(judgeRc, judgeDetail), Color.Firebrick);
        }

        Log("  net view \\\\" + host + " 결과:");
        RunProc(Path.Combine(Sys32, "net.exe"), "view \\\\" + host + " /all", false, 30);
    }
}
