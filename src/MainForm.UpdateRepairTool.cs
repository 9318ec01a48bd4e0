/*
 * Repairs this PC's access to another machine's shared folders. ToolUpdateRepair first probes TCP
 * 445 and the share with the entered account, may ask for credentials up to three times, and stops
 * early when access already works or the failure is a login problem. Only after that does it ask
 * for consent, pass ProGate, ask about SMB 1.0 and run RepairAfterUpdate in the background, then
 * show repairReport if it is non-empty. RepairCatalog lists the steps in rising order of risk, and
 * ReadRepairState snapshots which settings are already in place. ActivateSmbClient and
 * RestartWorkstation put the guest and signing settings into effect, and the shared field
 * smbApplyPlan carries the apply result back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Windows.Forms;

partial class MainForm : Form
{
    /// <summary>현재 복구 관련 설정 상태를 항목별 점검 결과와 레지스트리 값으로 읽는다.</summary>
    RepairState ReadRepairState()
    {
        var st = new RepairState { Build = Build };
        // Runs one check item's Check and returns its Ok; an exception becomes null, meaning
        // unknown.
        Func<string, bool?> chk = delegate(string id)
        {
            try { return itemById[id].Check().Ok; }
            catch { return null; }
        };
        st.SvcOk = ServiceRunning("LanmanWorkstation") && ServiceRunning("lmhosts");
        // '!= false' counts an unknown result as fine, so a check that throws never marks these
        // items as broken; guest and sign use '== true', so unknown counts as not set.
        st.ProviderOk = chk("provider") != false;
        st.BindOk = chk("bind") != false;
        st.NetbiosOk = chk("netbios") != false;
        st.ProfileOk = chk("profile") != false;
        st.GuestAllowed = chk("guest") == true;
        st.SignOff = chk("sign") == true;
        // Signing counts as explicitly off when either the policy key or the plain Workstation key
        // holds 0.
        st.SignExplicit = GetRegInt(RegWksPolicy, "RequireSecuritySignature") == 0 || GetRegInt(RegWks, "RequireSecuritySignature") == 0;
        // If the feature query throws, Smb1On keeps the value RepairState starts with.
        try
        {
            var feats = GetFeatures();
            st.Smb1On = feats.ContainsKey("SMB1Protocol-Client") && feats["SMB1Protocol-Client"] == 1;
        }
        catch { }
        return st;
    }

    /// <summary>최근 설치된 업데이트(최대 6개)를 날짜와 함께 한 줄로 보여준다.</summary>
    string RecentUpdatesText()
    {
        try
        {
            var list = new List<KeyValuePair<DateTime, string>>();
            using (var q = new ManagementObjectSearcher("SELECT HotFixID, InstalledOn FROM Win32_QuickFixEngineering"))
                foreach (ManagementObject mo in q.Get())
                {
                    DateTime when;
                    // A date that cannot be parsed becomes MinValue, so that entry sorts after
                    // every dated one and is shown without a date.
                    if (!DateTime.TryParse(Convert.ToString(mo["InstalledOn"]), out when)) when = DateTime.MinValue;
                    list.Add(new KeyValuePair<DateTime, string>(when, Convert.ToString(mo["HotFixID"])));
                }
            // With eight entries, only the six newest are kept, and undated ones fill the tail.
            var top = list.OrderByDescending(x => x.Key).Take(6)
                .Select(x => x.Value + (x.Key > DateTime.MinValue ? " (" + x.Key.ToString("yyyy-MM-dd") + ")" : string.Empty))
                .ToList();
            return top.Count == 0 ? "(조회된 업데이트 없음)" : string.Join(", ", top);
        }
        catch { return "(조회 실패)"; }
    }

    /// <summary>'공유 적용된 것을 값으로 확인했는가'를 실제 윈도우 값으로 판정한다.</summary>
    bool ActivateSmbClient(bool guest, bool sign)
    {
        // Without Windows PowerShell, the Set-SmbClientConfiguration call is skipped and only the
        // value check and service path below run.
        string ps = Path.Combine(Sys32, @"WindowsPowerShell\v1.0\powershell.exe");
        if (File.Exists(ps))
        {
            var cl = new List<string>();
            if (guest) cl.Add("-EnableInsecureGuestLogons $true");
            if (sign) cl.Add("-RequireSecuritySignature $false");
            // Only the requested options go on the command line; if both flags are false nothing
            // runs, and applied() returns true at once.
            if (cl.Count > 0)
            {
                var r = RunProc(ps, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"Set-SmbClientConfiguration " + string.Join(" ", cl.ToArray()) + " -Force -Confirm:$false\"", true, 60);
                foreach (string ln in (r.Output ?? string.Empty).Split('\n'))
                {
                    string t = ln.Trim(); if (t.Length > 0) Log("    PowerShell: " + t, Color.DimGray);
                }
                Log("  Set-SmbClientConfiguration 종료 코드: " + r.Code, r.Code == 0 ? Color.DimGray : Color.DarkOrange);
            }
        }
        // Reads the effective values back through EditionPolicy, passing both the policy and plain
        // registry values; any requested setting not yet in effect makes it false.
        Func<bool> applied = delegate
        {
            if (sign && EditionPolicy.ClientSigningRequired(Build, EditionId(), GetRegInt(RegWksPolicy, "RequireSecuritySignature"), GetRegInt(RegWks, "RequireSecuritySignature"))) return false;
            if (guest && !EditionPolicy.InsecureGuestAllowed(Build, EditionId(), GetRegInt(RegWksPolicy, "AllowInsecureGuestAuth"), GetRegInt(RegWks, "AllowInsecureGuestAuth"))) return false;
            return true;
        };
        if (applied())
        {
            Log("  ✔ 설정이 적용된 것을 값으로 확인했습니다.", Color.ForestGreen);
            // The caller reads smbApplyPlan, so success is recorded there as well as returned.
            smbApplyPlan = "restarted";
            return true;
        }
        Log("  설정 값이 아직 반영되지 않아 Workstation 서비스를 다시 시작합니다.", Color.DimGray);
        // Falls back to ApplySmbClientSettings; success is judged only by whether it leaves
        // smbApplyPlan as 'restarted'.
        ApplySmbClientSettings();
        return smbApplyPlan == "restarted";
    }

    /// <summary>윈도우 Workstation 서비스를 잠깐 껐다 켠다(공유 폴더 사용이 일시 끊김)</summary>
    bool RestartWorkstation()
    {
        try
        {
            // 공유 서버 쪽(전송/파일 서버)이 Workstation 에 의존할 수 있다 → 함께 멈추고 다시 켠다
            var deps = new List<string>();
            // Running dependents are recorded first, because 'stop /y' also stops them and 'start
            // lanmanworkstation' brings back only the Workstation service.
            using (var sc = new ServiceController("LanmanWorkstation"))
                foreach (var d in sc.DependentServices)
                    if (d.Status == ServiceControllerStatus.Running) deps.Add(d.ServiceName);
            string net = Path.Combine(Sys32, "net.exe");
            Log("  Workstation 서비스를 재시작합니다 (네트워크 연결이 잠시 끊깁니다)...", Color.DarkOrange);
            RunProc(net, "stop lanmanworkstation /y", true, 60);
            RunProc(net, "start lanmanworkstation", true, 60);
            foreach (var d in deps) RunProc(net, "start " + d, true, 30);
            // The short pause gives the service time to report Running; if it still is not
            // running, EnsureWorkstationRunning decides the result.
            System.Threading.Thread.Sleep(1500);
            if (ServiceRunning("LanmanWorkstation")) return true;
            return EnsureWorkstationRunning();
        }
        catch (Exception ex) { Log("  서비스 재시작 실패: " + ex.Message, Color.Red); return false; }
    }

    /// <summary>접속을 한 번 시험해 win32 오류 코드를 돌려준다 (0이면 성공)</summary>
    int TryAccess(string host, string share, string user, string pass, out string detail)
    {
        string unc = @"\\" + host + @"\" + (string.IsNullOrEmpty(share) ? "IPC$" : share);
        Native.Disconnect(unc);                                   // 캐시된 자격 비움
        // When no user is entered, null goes for both name and password, so a typed password is
        // ignored.
        int rc = Native.Connect(unc, user.Length > 0 ? user : null, user.Length > 0 ? pass : null, out detail);
        if (rc == 0) Native.Disconnect(unc);                      // 본접속이 남지 않도록 곧바로 해제
        return rc;
    }

    /// <summary>업데이트 후 공유 복구 — 먼저 복구 없이 접속을 시험하고, 필요할 때만 이 PC의 설정을 단계별로 복구한다.</summary>
    void ToolUpdateRepair()
    {
        // Leading backslashes are dropped, so \\host\share and host\share are read the same way.
        string target = txtTarget.Text.Trim().TrimStart('\\');
        if (target.Length == 0)
        {
            MessageBox.Show("공유를 제공하는 PC(또는 NAS)의 IP/이름을 '상대 PC' 칸에 입력하거나 목록에서 선택하세요.\n공유 이름까지 알면 \"192.168.0.2\\공유이름\" 형식으로 넣으면 더 정확합니다.", "ShareMedic");
            return;
        }

        string tu = txtUser.Text.Trim();
        string tp = txtPass.Text;

        // 1) 먼저 '복구 없이' 시험해, 이미 연결된다면 복구하지 않고 결과만 보여준다(무료 체험을 쓰지 않음)
        {
            string host = target.Split('\\')[0];
            string shareHint = target.IndexOf('\\') >= 0 ? target.Substring(target.IndexOf('\\') + 1).Trim('\\') : string.Empty;
            bool portOpen = false; int code = -1; string detail = string.Empty;
            Cursor = Cursors.WaitCursor;
            try
            {
                // The share is tried only when port 445 answers; otherwise code stays -1 and the
                // plan becomes 'repair' without a login test.
                portOpen = WaitResponsive(() => TcpOpen(host, 445, 3000), 4000, false);
                if (portOpen) code = WaitResponsive(() => TryAccess(host, shareHint, tu, tp, out detail), 10000, -1);
            }
            finally { Cursor = Cursors.Default; }
            string machine = string.Empty;
            try { string b; machine = NbName(host, 1200, Oem, out b) ?? string.Empty; } catch { }
            // A negative code (no result) is passed as uint.MaxValue; the second argument tells
            // RepairPlan whether an account was entered.
            string plan = portOpen ? CredLogic.RepairPlan(code < 0 ? uint.MaxValue : (uint)code, tu.Length > 0) : "repair";
            int att = 0;
            // att is 0, 1 and 2 on the passing tests, so there are at most three prompts; each
            // answer replaces tu/tp, which the repair run later uses.
            while (plan == "prompt" && att++ < 3)
            {
                var cr = AskCredentials(host, machine, "복구를 시작하기 전에 먼저 접속을 시험했습니다.\n" + host + " 에는 연결할 수 있지만 이 PC의 Windows 계정 " + Environment.UserName + " 으로는 거절되었습니다(오류 1326).\n● 상대가 비밀번호 방식으로 공유했다면 아래에 공유 계정과 비밀번호를 입력하세요.\n● 'Everyone(비밀번호 없음)'으로 공유했다면 계정이 없습니다. [취소]를 누르고 상대 PC에서 게스트 접속을 허용하세요(이 PC의 설정 문제가 아닙니다).", att, 3);
                // Cancelling ends the tool before any setting is changed or ProGate is reached.
                if (cr == null)
                {
                    MessageBox.Show("로그인 정보 없이는 설정을 고쳐도 연결할 수 없습니다.\n상대 PC의 공유 계정과 비밀번호를 확인한 뒤 다시 시도하세요.\n\n무료 체험은 사용하지 않았습니다.", "업데이트 후 공유 복구", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                tu = cr.Value.Key; tp = cr.Value.Value;
                FillAccountField(tu);
                code = WaitResponsive(() => TryAccess(host, shareHint, tu, tp, out detail), 10000, -1);
                plan = CredLogic.RepairPlan(code < 0 ? uint.MaxValue : (uint)code, true);
            }
            if (plan == "done")
            {
                MessageBox.Show("이 PC에서 " + host + " 에 연결할 수 있습니다. 설정 복구는 필요하지 않습니다.\n\n탐색기를 엽니다. (무료 체험은 사용하지 않았습니다)", "업데이트 후 공유 복구", MessageBoxButtons.OK, MessageBoxIcon.Information);  // 이미 연결 가능
                Log("──── 업데이트 후 공유 복구: " + host + " - 이미 연결 가능하여 복구하지 않았습니다 (무료 체험 미사용) ────", Color.ForestGreen);
                try { RememberConnection(host, shareHint, tu, machine); } catch { }
                OpenShareAndOffer(host, shareHint, machine);
                return;
            }
            // A plan that is still 'prompt' after three attempts is handled as a login failure, so
            // no security setting is lowered.
            if (plan == "credfail" || plan == "prompt")
            {
                // 로그인 정보 문제 — 보안 설정을 낮추는 '복구'를 하지 않고 다시 입력을 안내
                MessageBox.Show(CredLogic.RepairNote("credfail"), "업데이트 후 공유 복구", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Log("──── 업데이트 후 공유 복구: 로그인 정보 문제라 복구하지 않았습니다 (무료 체험 미사용) ────", Color.DarkOrange);
                return;
            }
        }

        // Consent comes before ProGate, so declining here never reaches the gate.
        if (MessageBox.Show("윈도우 업데이트 후 공유 접속이 안 될 때 이 PC(접속하는 PC)를 복구합니다.\n\n• 공유를 제공하는 PC/NAS는 건드리지 않습니다. (다른 PC가 쓰는 공유에 영향 없음)\n• 필요한 설정만 한 단계씩 적용하고, 매 단계마다 접속을 다시 시험해 성공하면 멈춥니다.\n• 보안을 낮추는 단계(게스트 접속 허용, SMB 서명 해제)는 접속이 안 될 때만 적용됩니다. 신뢰할 수 있는 내부망에서만 사용하세요.\n• 변경 전 레지스트리가 바탕화면에 백업됩니다.\n\n진행할까요?",
            "업데이트 후 공유 복구", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        if (!ProGate("업데이트 후 공유 복구", false)) return;

        // The default button is No, so pressing Enter declines SMB 1.0.
        bool allowSmb1 = MessageBox.Show("필요하다고 판단되면 'SMB 1.0'(구형 NAS/장치 전용, 보안 위험이 큼)도 시도할까요?\n\n[아니요]를 권장합니다. 구형 장치라는 확신이 있을 때만 [예]를 누르세요.",
            "SMB 1.0", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

        // Cleared before the run so the completion callback shows only this run's report; an empty
        // report skips the dialog, but AskReboot still runs.
        repairReport = string.Empty;
        RunWork(delegate { RepairAfterUpdate(target, tu, tp, allowSmb1); },
         delegate
         {
             if (repairReport.Length > 0)
             {
                 using (var dlg = new TextDialog("업데이트 후 공유 복구 결과", 820, 700, null, null, null))
                 {
                     string rep = repairReport;
                     // The report is rendered once the dialog is shown, so the text box exists
                     // when RenderGuideText fills it.
                     dlg.Shown += delegate { RenderGuideText(dlg.Box, rep); };
                     dlg.ShowDialog(this);
                 }
             }
             AskReboot();
         });
    }

    /// <summary>복구에 쓸 단계 목록(위험이 낮은 것부터)</summary>
    List<MainForm.RepairStep> RepairCatalog(string host)
    {
        // mk fills one RepairStep; the last two flags become Activates and Reboot.
        Func<string, string, string, Action, bool, bool, MainForm.RepairStep> mk = delegate(string id, string title, string risk, Action ap, bool act, bool reb)
        { return new MainForm.RepairStep { Id = id, Title = title, Risk = risk, Apply = ap, Activates = act, Reboot = reb }; };
        // Steps run from low risk to security-lowering; guest and sign are flagged Activates,
        // while provider and smb1 are flagged Reboot.
        return new List<MainForm.RepairStep> {
            mk("cleanup", "이 서버에 대한 기존 연결 정리 (다른 계정으로 잡힌 연결 충돌 해소)", "낮음", delegate
            {
                Native.Disconnect(@"\\" + host + @"\IPC$");
                // The net use command runs only when the host contains none of the listed
                // command-line metacharacters, because the host is spliced into that command.
                if (host.IndexOfAny("&|<>^\"%()".ToCharArray()) < 0) RunUnelevated(new[] { "net use \\\\" + host + " /delete /y" }, 15);
            }, false, false),
            mk("svc", "Workstation / TCP-IP NetBIOS Helper 서비스 시작", "낮음", delegate { FixServices(new[] { "LanmanWorkstation", "lmhosts" }); }, false, false),
            mk("provider", "네트워크 공급자 순서 복구 (LanmanWorkstation)", "낮음", delegate { itemById["provider"].Fix(); }, false, true),
            mk("bind", "어댑터의 'Microsoft 네트워크용 클라이언트' 연결 복구", "낮음", delegate { itemById["bind"].Fix(); }, false, false),
            mk("netbios", "NetBIOS over TCP/IP 켜기", "낮음", delegate { itemById["netbios"].Fix(); }, false, false),
            mk("profile", "네트워크 유형을 '개인'으로", "낮음", delegate { itemById["profile"].Fix(); }, false, false),
            mk("guest", "보안되지 않은 게스트 로그온 허용 (24H2 이후 기본 차단)", "보안 낮춤", delegate { itemById["guest"].Fix(); }, true, false),
            mk("sign", "SMB 서명 필수 해제 (24H2 이후 기본 필수)", "보안 낮춤", delegate { itemById["sign"].Fix(); }, true, false),
            mk("smb1", "SMB 1.0 '클라이언트'만 사용 (구형 NAS/장치 전용, 서버 기능은 켜지 않음)", "보안 크게 낮춤", delegate
            {
                string dism = Path.Combine(Sys32, "dism.exe");
                // Enabling may wait up to 1200 and its exit code is logged, with 0 and 3010 both
                // shown as success; needReboot is set whatever the code.
                var r = RunProc(dism, "/Online /Enable-Feature /FeatureName:SMB1Protocol-Client /All /NoRestart", false, 1200);
                // The second DISM call's result is not checked, so its failure does not change the
                // logged outcome.
                RunProc(dism, "/Online /Disable-Feature /FeatureName:SMB1Protocol-Deprecation /NoRestart", true, 600);
                Log("    SMB 1.0 클라이언트 설정 (DISM 코드 " + r.Code + ")", r.Code == 0 || r.Code == 3010 ? Color.ForestGreen : Color.Red);
                needReboot = true;
            }, false, true)
        };
    }
}
