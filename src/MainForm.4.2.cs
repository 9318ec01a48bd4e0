using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>메인 폼 본체 (파셜 클래스).</summary>
internal partial class MainForm : Form
{
    /// <summary>
    /// 자동 복구 단계 카탈로그. 순서 = 낮은 위험 → 높은 위험.
    /// 각 단계는 (즉시 활성화 필요, 재부팅 필요) 두 성질을 가진다.
    /// </summary>
    List<RepairStep> RepairCatalog(string host)
    {
        Func<string, string, string, Action, bool, bool, RepairStep> s =
            (id, t, r, a, act, reb) => new RepairStep { Id = id, Title = t, Risk = r, Apply = a, Activates = act, Reboot = reb };
        return new List<RepairStep>
        {
            s("cleanup", "이 서버에 대한 기존 연결 정리 (다른 계정으로 잡힌 연결 충돌 해소)", "낮음",
              () => { Native.Disconnect(@"\\" + host + @"\IPC$"); RunUnelevated(new[] { "net use \\\\" + host + " /delete /y" }, 15); }, false, false),
            s("svc", "Workstation / TCP-IP NetBIOS Helper 서비스 시작", "낮음",
              () => FixServices("LanmanWorkstation", "lmhosts"), false, false),
            s("provider", "네트워크 공급자 순서 복구 (LanmanWorkstation)", "낮음",
              () => itemById["provider"].Fix(), false, true),
            s("bind", "어댑터의 'Microsoft 네트워크용 클라이언트' 연결 복구", "낮음",
              () => itemById["bind"].Fix(), false, false),
            s("netbios", "NetBIOS over TCP/IP 켜기", "낮음",
              () => itemById["netbios"].Fix(), false, false),
            s("profile", "네트워크 유형을 '개인'으로", "낮음",
              () => itemById["profile"].Fix(), false, false),
            s("guest", "보안되지 않은 게스트 로그온 허용 (24H2 이후 기본 차단)", "보안 낮춤",
              () => itemById["guest"].Fix(), true, false),
            s("sign", "SMB 서명 필수 해제 (24H2 이후 기본 필수)", "보안 낮춤",
              () => itemById["sign"].Fix(), true, false),
            s("smb1", "SMB 1.0 '클라이언트'만 사용 (구형 NAS/장치 전용, 서버 기능은 켜지 않음)", "보안 크게 낮춤",
              () => {
                  string dism = Path.Combine(Sys32, "dism.exe");
                  var er = RunProc(dism, "/Online /Enable-Feature /FeatureName:SMB1Protocol-Client /All /NoRestart", false, 1200);
                  RunProc(dism, "/Online /Disable-Feature /FeatureName:SMB1Protocol-Deprecation /NoRestart", true, 600);
                  Log("    SMB 1.0 클라이언트 설정 (DISM 코드 " + er.Code + ")",
                      er.Code == 0 || er.Code == 3010 ? Color.ForestGreen : Color.Red);
                  needReboot = true;
              }, false, true),
        };
    }

    // -------- 업데이트 후 공유 복구 (이 PC에서 실행) --------
    void ToolUpdateRepair()
    {
        string target = txtTarget.Text.Trim().TrimStart('\\');
        if (target.Length == 0)
        {
            MessageBox.Show("공유를 제공하는 PC(또는 NAS)의 IP/이름을 '상대 PC' 칸에 입력하거나 목록에서 선택하세요.\n" +
                "공유 이름까지 알면 \"192.168.0.2\\공유이름\" 형식으로 넣으면 더 정확합니다.", "ShareMedic");
            return;
        }
        string tu = txtUser.Text.Trim(), tp = txtPass.Text;

        // 공유를 제공하는 쪽은 건드리지 않고 이 PC(접속하는 쪽) 설정만 고친다.
        if (MessageBox.Show(
            "윈도우 업데이트 후 공유 접속이 안 될 때 이 PC(접속하는 PC)를 복구합니다.\n\n" +
            "• 공유를 제공하는 PC/NAS는 건드리지 않습니다. (다른 PC가 쓰는 공유에 영향 없음)\n" +
            "• 필요한 설정만 한 단계씩 적용하고, 매 단계마다 접속을 다시 시험해 성공하면 멈춥니다.\n" +
            "• 보안을 낮추는 단계(게스트 접속 허용, SMB 서명 해제)는 접속이 안 될 때만 적용됩니다. 신뢰할 수 있는 내부망에서만 사용하세요.\n" +
            "• 변경 전 레지스트리가 바탕화면에 백업됩니다.\n\n진행할까요?",
            "업데이트 후 공유 복구", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        if (!ProGate("업데이트 후 공유 복구", true)) return;

        bool allowSmb1 = MessageBox.Show(
            "필요하다고 판단되면 'SMB 1.0'(구형 NAS/장치 전용, 보안 위험이 큼)도 시도할까요?\n\n" +
            "[아니요]를 권장합니다. 구형 장치라는 확신이 있을 때만 [예]를 누르세요.",
            "SMB 1.0", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

        repairReport = string.Empty;
        RunWork(delegate { RepairAfterUpdate(target, tu, tp, allowSmb1); }, delegate
        {
            if (repairReport.Length > 0)
                using (var dlg = new TextDialog("업데이트 후 공유 복구 결과", 820, 700))
                {
                    string rep = repairReport;
                    dlg.Shown += delegate { RenderGuideText(dlg.Box, rep); };
                    dlg.ShowDialog(this);
                }
            AskReboot();
        });
    }

    void RepairAfterUpdate(string target, string user, string pass, bool allowSmb1)
    {
        string host = target.Split('\\')[0];
        string share = target.IndexOf('\\') >= 0 ? target.Substring(target.IndexOf('\\') + 1).Trim('\\') : string.Empty;
        // 결과를 보고서 한 장으로 남긴다. 로그만으로는 사용자가 '무엇이 켜졌고 지금 어떤 상태인지'를 나중에 대조하기 어렵다.
        List<string> R = new List<string>();
        Action<string> P = delegate(string t) { R.Add(t); };
        Log("──── 업데이트 후 공유 복구: " + host + (share.Length > 0 ? "\\" + share : string.Empty) + " ────", Color.Navy);
        string os = Convert.ToString(GetReg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName"));
        if (Build >= 22000) os = os.Replace("Windows 10", "Windows 11");
        P("[업데이트 후 공유 복구 보고서]");
        P("이 PC: " + os + " (빌드 " + Build + ")" + (Build >= 26100 ? "   ※ 24H2 이후: 게스트 접속 차단 / SMB 서명 필수가 기본값" : string.Empty));
        P("최근 설치된 업데이트: " + RecentUpdatesText());
        P("대상: " + host + (share.Length > 0 ? "\\" + share : string.Empty) + "   계정: " + (user.Length > 0 ? user : "(현재 Windows 계정으로 자동 시도)"));
        P(string.Empty);

        // 1) 상대에게 닿는지 — 안 닿으면 이 PC를 고쳐도 소용없다.
        Backup();
        bool p445 = TcpOpen(host, 445, 2500);
        bool p139 = TcpOpen(host, 139, 1500);
        P("[1. 연결 상태]");
        P((p445 ? "✔ " : "✖ ") + "SMB 포트 445: " + (p445 ? "열림" : "닫힘/응답 없음") + "     "
          + (p139 ? "✔ " : "• ") + "NetBIOS 139: " + (p139 ? "열림" : "닫힘"));
        if (!p445 && !p139)
        {
            P("✖ 상대 PC/NAS에 SMB로 접속할 수 없습니다. 이 PC의 설정 문제가 아니라 상대가 꺼져 있거나, 같은 네트워크가 아니거나, 상대의 공유/방화벽 문제입니다.");
            P("▶ 다른 PC에서는 접속이 잘 되는지, 상대 장치가 켜져 있는지 확인하세요. 자동 복구는 중단합니다.");
            repairReport = string.Join("\n", R);
            Log("  상대에 접속할 수 없어 중단했습니다 (445/139 모두 닫힘).", Color.Firebrick);
            return;
        }

        string detail;
        int code = TryAccess(host, share, user, pass, out detail);
        P("처음 접속 시험: " + WithDetail(code, detail));
        P(string.Empty);
        if (code == 0)
        {
            P("✔ 이미 접속이 됩니다. 이 PC의 SMB 설정은 정상입니다.");
            P("▶ 탐색기에서만 안 열린다면: 탐색기가 먼저 이 PC의 로그인 계정으로 자동 로그인을 시도하기 때문일 수 있습니다. [연결하기]로 계정을 저장하고 여세요.");
            repairReport = string.Join("\n", R);
            Log("  접속 시험 성공 - 설정 변경 없이 종료.", Color.ForestGreen);
            return;
        }

        // 2) 지금 이 PC의 상태를 읽어 '필요한 것만' 계획한다.
        RepairState st = ReadRepairState();
        P("[2. 이 PC의 현재 설정]");
        P((st.GuestAllowed ? "✔ " : "• ") + "게스트 로그온 허용: " + (st.GuestAllowed ? "허용" : "차단 (24H2 이후 기본)"));
        P((st.SignOff ? "✔ " : "• ") + "SMB 서명 필수: " + (st.SignOff ? "해제됨" : "필수 (24H2 이후 기본)"));
        P((st.SvcOk ? "✔ " : "✖ ") + "Workstation/NetBIOS Helper 서비스: " + (st.SvcOk ? "실행 중" : "중지됨"));
        P((st.ProviderOk ? "✔ " : "✖ ") + "네트워크 공급자 순서: " + (st.ProviderOk ? "정상" : "손상"));
        P((st.BindOk ? "✔ " : "✖ ") + "어댑터 'Microsoft 네트워크용 클라이언트': " + (st.BindOk ? "켜짐" : "꺼짐"));
        P(string.Empty);

        List<string> plan = RepairLogic.PlanSteps(code, p445, p139, user.Length > 0, st);
        if (plan.Contains("smb1") && !allowSmb1) plan.Remove("smb1");

        if (plan.Count == 0)
        {
            // 바꿀 것이 없을 때도 추측하지 않고 무엇을 확인했는지 보여 준다.
            P("[3. 판단]");
            if (RepairLogic.AuthProblem(code))
                P("✖ 설정 문제가 아니라 계정/비밀번호 문제입니다: " + SmbCodeText(code));
            else
                P("• 이 PC에서 자동으로 바꿀 설정이 없습니다. (이미 필요한 설정이 되어 있거나, 상대 쪽 원인입니다)");
            foreach (var ln in ExplainRc(code, detail, user.Length > 0)) P(ln.Key);
            repairReport = string.Join("\n", R);
            Log("  자동으로 바꿀 설정이 없습니다 - 보고서를 확인하세요.", Color.DarkOrange);
            return;
        }

        P("[3. 복구 시도 - 필요한 단계만, 낮은 위험부터]");
        var byId = RepairCatalog(host).ToDictionary(x => x.Id);
        bool fixed_ = false; string causeTitle = string.Empty;
        bool willReboot = false; var applied = new List<RepairStep>();
        bool guestChanged = false, signChanged = false, activated = true;
        foreach (string id in plan)
        {
            var st2 = byId[id];
            Log("  → " + st2.Title + "  [" + st2.Risk + "]", Color.Navy);
            bool wasReboot = needReboot;
            try { st2.Apply(); }
            catch (Exception e) { Log("    적용 오류: " + e.Message, Color.Red); P("✖ " + st2.Title + " - 적용 오류: " + e.Message); continue; }
            if (st2.Activates)
            {
                needReboot = wasReboot;   // 이 값들은 즉시 활성화를 시도하므로 재부팅 필요로 표시하지 않는다.
                if (id == "guest") guestChanged = true;
                if (id == "sign") signChanged = true;
            }
            if (st2.Reboot) willReboot = true;
            applied.Add(st2);

            // 게스트 허용 뒤에 서명 해제가 이어지면, 활성화는 서명 해제 뒤에 한 번만 한다.
            bool signGuestPair = st2.Activates && plan.SkipWhile(x => x != id).Skip(1).Any(x => x == "sign" && id == "guest");
            if (st2.Activates && !signGuestPair)
                activated = ActivateSmbClient(guestChanged, signChanged);
            Thread.Sleep(800);

            string d;
            int c = TryAccess(host, share, user, pass, out d);
            P((c == 0 ? "✔ " : "• ") + st2.Title + "  [" + st2.Risk + "]  → 접속 시험: " + (c == 0 ? "성공" : WithDetail(c, d)));
            if (c == 0) { fixed_ = true; causeTitle = st2.Title; break; }
        }
        P(string.Empty);
        P("[4. 결과]");
        if (fixed_)
        {
            P("✔ 복구되었습니다. 원인(추정): " + causeTitle);
            P("적용한 설정: " + string.Join(" → ", applied.Select(x => x.Title + " [" + x.Risk + "]")));
            if (applied.Any(x => x.Risk.StartsWith("보안")))
            {
                P(string.Empty); P("[보안 안내]");
                P("• 게스트 접속 허용/SMB 서명 해제는 윈도우 업데이트가 기본으로 막아 둔 보호를 낮춘 것입니다. 집/사무실 내부망에서만 쓰세요.");
                P("• 장기적으로는 공유를 제공하는 PC/NAS에 '계정+비밀번호' 방식을 쓰고 이 PC에서 [연결하기]로 접속하는 것이 가장 안전합니다. (공유를 이미 여러 PC가 쓰는 중이면 한꺼번에 전환 계획이 필요합니다)");
                P("• 되돌리려면 바탕화면의 ShareMedic_날짜 폴더에 있는 .reg 백업 파일을 더블클릭하세요.");
            }
            try { Process.Start("explorer.exe", @"\\" + host + (share.Length > 0 ? @"\" + share : string.Empty)); } catch { }
        }
        else
        {
            // 즉시 활성화가 실패했으면 한 번 더 시도한다.
            if ((guestChanged || signChanged) && !activated)
            {
                activated = ActivateSmbClient(guestChanged, signChanged);
                string e2; int c2 = TryAccess(host, share, user, pass, out e2);
                if (c2 == 0) { fixed_ = true; P("✔ 설정을 즉시 적용한 뒤 접속에 성공했습니다."); try { Process.Start("explorer.exe", @"\\" + host + (share.Length > 0 ? @"\" + share : string.Empty)); } catch { } }
            }
            if (!fixed_)
            {
                P("✖ 자동 복구로 해결되지 않았습니다.");
                P("적용한 설정: " + (applied.Count > 0 ? string.Join(" → ", applied.Select(x => x.Title)) : "(없음)"));
                if (willReboot || needReboot) P("▶ 적용한 설정 중 재부팅 후에 적용되는 것이 있습니다. 재부팅한 뒤 다시 [업데이트 후 공유 복구]를 실행해 보세요.");
                P("▶ 마지막 접속 시험 결과를 확인하세요. 설정이 아니라 상대 쪽(공유/계정/권한) 문제일 수 있습니다. 이 보고서를 [복사]해서 보내 주시면 원인을 더 정확히 짚을 수 있습니다.");
            }
        }
        repairReport = string.Join("\n", R);
        Log(fixed_ ? "  ✔ 복구 완료: " + causeTitle : "  ✖ 자동 복구로 해결되지 않았습니다 - 결과 창을 확인하세요.",
            fixed_ ? Color.ForestGreen : Color.Firebrick);
    }

    // 공유 이름/계정/비밀번호를 Windows 자격 증명 저장소에 등록 → 이후 탐색기가 같은 계정으로 자동 접속
    void StoreCred(string target, string user, string pass)
    {
        if (string.IsNullOrEmpty(target)) return;
        string u = QuoteArgBody(user);
        string p = QuoteArgBody(pass);
        RunProc(Path.Combine(Sys32, "cmdkey.exe"), "/add:" + target + " /user:\"" + u + "\" /pass:\"" + p + "\"", true, 180);
    }

    // 큰따옴표로 감쌀 명령줄 인수의 내용: 따옴표와 그 앞/끝의 역슬래시를 이스케이프한다.
    static string QuoteArgBody(string s)
    {
        var sb = new StringBuilder();
        int bs = 0;
        foreach (char ch in s)
        {
            if (ch == '\\') { bs++; continue; }
            if (ch == '"') sb.Append('\\', bs * 2 + 1).Append('"');
            else sb.Append('\\', bs).Append(ch);
            bs = 0;
        }
        sb.Append('\\', bs * 2);
        return sb.ToString();
    }

    // -------- 공유 접속 진단 (이 PC) --------
    void CollectAccounts(DiagData d)
    {
        d.Lockout = Native.LockoutThreshold();
        // 시험 로그인은 보안 로그에 실패를 남기고 잠금 횟수에 포함될 수 있으므로, 잠금 임계가 5회 미만이면 시도하지 않는다.
        bool probes = d.Lockout <= 0 || d.Lockout >= 5;
        d.ProbesSkipped = !probes;
        using (var s = new ManagementObjectSearcher("SELECT Name, Disabled, Lockout, PasswordRequired, SID FROM Win32_UserAccount WHERE LocalAccount = TRUE"))
            foreach (ManagementObject o in s.Get())
            {
                var a = new DiagAcct { Name = Convert.ToString(o["Name"]) };
                a.Disabled = o["Disabled"] != null && Convert.ToBoolean(o["Disabled"]);
                a.Locked = o["Lockout"] != null && Convert.ToBoolean(o["Lockout"]);
                a.PwRequired = o["PasswordRequired"] == null || Convert.ToBoolean(o["PasswordRequired"]);
                string sid = Convert.ToString(o["SID"]);
                a.IsGuest = sid != null && sid.EndsWith("-501");
                a.IsBuiltin = sid != null && (sid.EndsWith("-500") || sid.EndsWith("-501") || sid.EndsWith("-503") || sid.EndsWith("-504") || sid.EndsWith("-505"));
                if (a.IsGuest) d.GuestEnabled = !a.Disabled;
                if (!a.Disabled && !a.Locked && !a.IsGuest && probes)
                    a.Probe = Native.BlankPasswordProbe(a.Name);
                d.Accts.Add(a);
            }
    }

    DiagData CollectDiag()
    {
        var d = new DiagData { Machine = Environment.MachineName };
        try { string os = Convert.ToString(GetReg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName")); if (Build >= 22000) os = os.Replace("Windows 10", "Windows 11"); string ver = Convert.ToString(GetReg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion") ?? GetReg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId")); d.Os = os + " " + ver + " (빌드 " + Build + ")"; } catch { }
        d.ServerRunning = ServiceRunning("LanmanServer");
        d.LimitBlank = GetRegInt(@"SYSTEM\CurrentControlSet\Control\Lsa", "LimitBlankPasswordUse");
        d.ForceGuest = GetRegInt(@"SYSTEM\CurrentControlSet\Control\Lsa", "forceguest");
        try { var c = itemById["firewall"].Check(); d.FirewallOk = (c.Ok == true); } catch { }
        try { var c = itemById["profile"].Check(); d.ProfileOk = !(c.Ok == false); d.Profile = c.Text; } catch { }
        try { CollectAccounts(d); } catch (Exception ex) { Log("  계정 조회 실패: " + ex.Message, Color.DarkOrange); }
        // 권한 정책(SeDenyNetworkLogonRight) — secedit 내보내기로 읽는다.
        try
        {
            string tmp = Path.Combine(Path.GetTempPath(), "sm_ur_" + Guid.NewGuid().ToString("N") + ".inf");
            RunProc(Path.Combine(Sys32, "secedit.exe"), "/export /cfg \"" + tmp + "\" /areas USER_RIGHTS", true, 60);
            if (File.Exists(tmp))
            {
                d.DenyNet = DiagLogic.ParseUserRight(File.ReadAllLines(tmp, Encoding.Unicode), "SeDenyNetworkLogonRight");
                try { File.Delete(tmp); } catch { }
            }
        }
        catch { }
        // 공유 폴더
        try
        {
            using (var s = new ManagementObjectSearcher("SELECT Name, Path FROM Win32_Share WHERE Type = 0"))
                foreach (ManagementObject o in s.Get())
                {
                    string nm = Convert.ToString(o["Name"]);
                    if (!nm.EndsWith("$")) d.Shares.Add(@"\\" + d.Machine + @"\" + nm + "  →  " + o["Path"]);
                }
        }
        catch { }
        return d;
    }

    void ToolShareDiag()
    {
        if ((DateTime.Now - lastDiagAt).TotalSeconds < 120)
        {
            MessageBox.Show("계정 보호를 위해 진단은 2분에 한 번만 실행할 수 있습니다. 잠시 후 다시 시도하세요.", "ShareMedic");
            return;
        }
        if (MessageBox.Show("이 PC의 공유 접속 조건을 점검합니다.\n\n" +
            "• 계정별로 '빈 비밀번호' 시험 로그인을 1회 시도해 비밀번호 유무를 확인합니다. (보안 로그에 로그인 실패 기록이 남을 수 있습니다)\n" +
            "• 계정이나 설정은 바꾸지 않습니다.\n\n" +
            "진행할까요?",
            "공유 접속 진단", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        lastDiagAt = DateTime.Now;

        DiagData data = null;
        RunWork(
            delegate { Log("──── 공유 접속 진단 ────", Color.Navy); data = CollectDiag(); Log("  진단 완료 - 결과 창을 확인하세요.", Color.ForestGreen); },
            delegate { ShowDiagDialog(data); });
    }

    // 진단 결과 창 (가이드와 같은 색 강조)
    void ShowDiagDialog(DiagData d)
    {
        if (d == null) return;
        string rep = DiagLogic.BuildReport(d);
        var blank = DiagLogic.BlankAccounts(d);
        using (var dlg = new TextDialog("공유 접속 진단 (이 PC)", 800, 700,
            null, blank.Count > 0 ? "비밀번호 없는 계정에 비밀번호 설정..." : null,
            blank.Count > 0 ? delegate { SetPasswordFlow(blank); } : (Action)null))
        {
            dlg.Shown += delegate { RenderGuideText(dlg.Box, rep); };
            dlg.ShowDialog(this);
        }
    }

    // '빈 비밀번호' 계정에 ShareMedic이 비밀번호를 설정한다 (보안을 낮추지 않고 비밀번호를 요구하게 고친다)
    void SetPasswordFlow(List<string> blank)
    {
        using (var dlg = new SetPasswordDialog(blank, Environment.UserName))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            string acct = Convert.ToString(dlg.CboAcct.SelectedItem);
            string pw = dlg.TxtPw.Text;
            bool isSelf = string.Equals(acct, Environment.UserName, StringComparison.OrdinalIgnoreCase);
            if (MessageBox.Show("'" + acct + "' 계정의 비밀번호를 설정합니다.\n\n" +
                (isSelf ? "※ 지금 로그인한 계정입니다. 이 PC의 Windows 로그인 비밀번호가 바뀝니다.\n\n" : string.Empty) +
                "계속할까요?", "비밀번호 설정", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            int rc = Native.SetUserPassword(acct, pw);
            if (rc == 0)
            {
                Log("✔ '" + acct + "' 계정에 비밀번호를 설정했습니다. [공유 접속 진단 (이 PC)]로 다시 확인하세요.", Color.ForestGreen);
                MessageBox.Show("비밀번호를 설정했습니다.\n\n다른 PC가 '" + acct + "' 이름으로 접속할 때는 이 비밀번호를 쓰게 됩니다.", "완료");
            }
            else
            {
                string why = rc == 2245 ? "Windows 암호 정책(최소 길이/복잡도)에 맞지 않습니다. 더 길고 복잡한 비밀번호를 쓰세요." : SmbCodeText(rc);
                Log("✖ 비밀번호 설정 실패 (코드 " + rc + "): " + why, Color.Red);
                MessageBox.Show("비밀번호를 설정하지 못했습니다.\n\n" + why, "실패");
            }
        }
    }

    // -------- 실행하지 않고 접속하는 방법 (접속 파일 .bat) --------
    void SaveAccessBat()
    {
        if (lastShare == null) { MessageBox.Show("먼저 [공유 폴더 만들기]로 공유를 만드세요.", "ShareMedic"); return; }
        if (lastShare.Account == null)
        {
            MessageBox.Show("접속 파일은 '비밀번호로 접속' 방식으로 만든 공유에서만 만들 수 있습니다.", "ShareMedic");
            return;
        }
        if (!ProGate("접속 파일 저장", false)) return;

        bool includePw = chkIncludePw.Checked;
        if (includePw && lastShare.Password != null && lastShare.Password.Contains("\""))
        {
            MessageBox.Show("비밀번호에 큰따옴표(\")가 들어 있어 접속 파일에 포함할 수 없습니다. 실행할 때 비밀번호를 묻는 파일로 만듭니다.", "접속 파일");
            includePw = false;
        }
        if (includePw)
        {
            var ok = MessageBox.Show("접속 파일에 비밀번호가 그대로 들어갑니다. 파일이 유출되면 누구나 이 공유에 접속할 수 있습니다.\n\n" +
                "[예] 비밀번호를 포함\n[아니요] 실행할 때 비밀번호를 묻는 파일로 만들기\n[취소] 중단",
                "접속 파일", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (ok == DialogResult.Cancel) return;
            includePw = ok == DialogResult.Yes;
        }

        string defName = new string(lastShare.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        using (var sfd = new SaveFileDialog
        {
            Filter = "접속 파일 (*.bat)|*.bat",
            FileName = "ShareMedic_접속_" + defName + ".bat",
            Title = "접속 파일 저장"
        })
        {
            if (sfd.ShowDialog(this) != DialogResult.OK) return;
            string host = lastShare.Ip.Length > 0 ? lastShare.Ip : lastShare.Machine;
            string content = DiagLogic.BuildAccessBat(host, lastShare.Machine, lastShare.Name, lastShare.Account, includePw ? lastShare.Password : null);
            content = content.Replace("\r\n", "\n").Replace("\n", "\r\n");   // cmd용 파일이므로 줄바꿈을 CRLF로 맞춘다
            try
            {
                File.WriteAllText(sfd.FileName, content, Oem);
                Log("접속 파일을 저장했습니다: " + sfd.FileName + (includePw ? "  (비밀번호 포함 - 안전하게 전달하세요)" : "  (실행할 때 비밀번호를 묻습니다)"), Color.SteelBlue);
                if (Oem.GetString(Oem.GetBytes(content)) != content)
                    Log("  ※ 공유 이름에 이 PC의 기본 문자 집합에서 표현할 수 없는 글자가 있어 일부가 바뀔 수 있습니다.", Color.DarkOrange);
                MessageBox.Show("저장했습니다.\n\n이 파일을 접속할 PC로 보내서 더블클릭하면 공유 폴더가 열립니다.\n(접속하는 PC에는 ShareMedic이 없어도 됩니다)", "접속 파일");
            }
            catch (Exception e) { Log("접속 파일 저장 실패: " + e.Message, Color.Red); }
        }
    }

    void SetStatus(string text, Color c, bool clear = false)
    {
        Ui(delegate
        {
            if (clear) rtStatus.Clear();
            rtStatus.SelectionStart = rtStatus.TextLength;
            rtStatus.SelectionLength = 0;
            rtStatus.SelectionColor = c;
            rtStatus.AppendText(text + "\n");
            rtStatus.ScrollToCaret();
        });
    }
}
