/*
 * Runs the post-update share repair for one host or share, and builds a multi-line report in
 * `repairReport` alongside coloured log lines. It checks ports, tests access, reads local settings
 * and applies only the planned steps, retesting access after each one. `QuoteArgBody` escapes text
 * that a caller will place inside double quotes on a command line.
 */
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

    void RepairAfterUpdate(string target, string user, string pass, bool allowSmb1)
    {
        // Everything before the first backslash is the host, and the rest, with its outer
        // backslashes trimmed, is the share: "NAS\music\" gives "NAS" and "music", while "NAS"
        // gives an empty share.
        string host = target.Split('\\')[0];
        string share = target.IndexOf('\\') >= 0 ? target.Substring(target.IndexOf('\\') + 1).Trim('\\') : string.Empty;
        // 결과를 보고서 한 장으로 남긴다. 로그만으로는 사용자가 '무엇이 켜졌고 지금 어떤 상태인지'를 나중에 대조하기 어렵다.
        List<string> report = new List<string>();
        // Every exit joins these collected lines with "\n" into `repairReport`, so the report is
        // saved whether the method stops early or finishes.
        Action<string> P = delegate(string t) { report.Add(t); };
        Log("──── 업데이트 후 공유 복구: " + host + (share.Length > 0 ? "\\" + share : string.Empty) + " ────", Color.Navy);
        string os = Convert.ToString(GetReg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName"));
        // For builds 22000 and up, the "Windows 10" in the registry product name is rewritten as
        // "Windows 11" for the report.
        if (Build >= 22000) os = os.Replace("Windows 10", "Windows 11");
        P("[업데이트 후 공유 복구 보고서]");
        P("이 PC: " + os + " (빌드 " + Build + ")" + (Build >= ClientPolicy.Build24H2 ? "   ※ 24H2 이후: 게스트 접속 차단 / SMB 서명 필수가 기본값" : string.Empty));
        P("최근 설치된 업데이트: " + RecentUpdatesText());
        P("대상: " + host + (share.Length > 0 ? "\\" + share : string.Empty) + "   계정: " + (user.Length > 0 ? user : "(현재 Windows 계정으로 자동 시도)"));
        P(string.Empty);

        // 1) 상대에게 닿는지 — 안 닿으면 이 PC를 고쳐도 소용없다.
        Backup();
        // Port 445 gets 2500 ms and NetBIOS port 139 gets 1500 ms; either one being open is enough
        // to go on.
        bool p445 = TcpOpen(host, 445, 2500);
        bool p139 = TcpOpen(host, 139, 1500);
        P("[1. 연결 상태]");
        P((p445 ? "✔ " : "✖ ") + "SMB 포트 445: " + (p445 ? "열림" : "닫힘/응답 없음") + "     "
          + (p139 ? "✔ " : "• ") + "NetBIOS 139: " + (p139 ? "열림" : "닫힘"));
        // When neither port answers, the method returns before `ReadRepairState` or any step is
        // applied, so no setting on this PC changes.
        if (!p445 && !p139)
        {
            P("✖ 상대 PC/NAS에 SMB로 접속할 수 없습니다. 이 PC의 설정 문제가 아니라 상대가 꺼져 있거나, 같은 네트워크가 아니거나, 상대의 공유/방화벽 문제입니다.");
            P("▶ 다른 PC에서는 접속이 잘 되는지, 상대 장치가 켜져 있는지 확인하세요. 자동 복구는 중단합니다.");
            repairReport = string.Join("\n", report);
            Log("  상대에 접속할 수 없어 중단했습니다 (445/139 모두 닫힘).", Color.Firebrick);
            return;
        }

        string detail;
        int code = TryAccess(host, share, user, pass, out detail);
        P("처음 접속 시험: " + WithDetail(code, detail));
        P(string.Empty);
        // A `TryAccess` code of 0 means access already works, so nothing is changed.
        if (code == 0)
        {
            P("✔ 이미 접속이 됩니다. 이 PC의 SMB 설정은 정상입니다.");
            P("▶ 탐색기에서만 안 열린다면: 탐색기가 먼저 이 PC의 로그인 계정으로 자동 로그인을 시도하기 때문일 수 있습니다. [연결하기]로 계정을 저장하고 여세요.");
            repairReport = string.Join("\n", report);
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
        // The SMB1 step stays in the plan only when the caller passed `allowSmb1`.
        if (plan.Contains("smb1") && !allowSmb1) plan.Remove("smb1");

        if (plan.Count == 0)
        {
            // 바꿀 것이 없을 때도 추측하지 않고 무엇을 확인했는지 보여 준다.
            P("[3. 판단]");
            if (RepairLogic.AuthProblem(code))
                P("✖ 설정 문제가 아니라 계정/비밀번호 문제입니다: " + SmbCodeText(code));
            else
                P("• 이 PC에서 자동으로 바꿀 설정이 없습니다. (이미 필요한 설정이 되어 있거나, 상대 쪽 원인입니다)");
            // Only the text part of each explanation pair goes into the report.
            foreach (var ln in ExplainRc(code, detail, user.Length > 0)) P(ln.Key);
            repairReport = string.Join("\n", report);
            Log("  자동으로 바꿀 설정이 없습니다 - 보고서를 확인하세요.", Color.DarkOrange);
            return;
        }

        P("[3. 복구 시도 - 필요한 단계만, 낮은 위험부터]");
        // Every id in the plan must be an `Id` in the catalog for this host, or the `byId[id]`
        // lookup throws.
        var byId = RepairCatalog(host).ToDictionary(x => x.Id);
        bool fixed_ = false; string causeTitle = string.Empty;
        bool willReboot = false; var applied = new List<RepairStep>();
        bool guestChanged = false, signChanged = false, activated = true;
        foreach (string id in plan)
        {
            var step = byId[id];
            Log("  → " + step.Title + "  [" + step.Risk + "]", Color.Navy);
            // For a step that activates at once, `needReboot` is put back to its value from before
            // `Apply`, so the step does not ask for a reboot.
            bool wasReboot = needReboot;
            try { step.Apply(); }
            catch (Exception e) { Log("    적용 오류: " + e.Message, Color.Red); P("✖ " + step.Title + " - 적용 오류: " + e.Message); continue; }
            if (step.Activates)
            {
                needReboot = wasReboot;   // 이 값들은 즉시 활성화를 시도하므로 재부팅 필요로 표시하지 않는다.
                if (id == "guest") guestChanged = true;
                if (id == "sign") signChanged = true;
            }
            if (step.Reboot) willReboot = true;
            applied.Add(step);

            // 게스트 허용 뒤에 서명 해제가 이어지면, 활성화는 서명 해제 뒤에 한 번만 한다.
            bool signGuestPair = step.Activates && plan.SkipWhile(x => x != id).Skip(1).Any(x => x == "sign" && id == "guest");
            if (step.Activates && !signGuestPair)
                activated = ActivateSmbClient(guestChanged, signChanged);
            Thread.Sleep(800);

            string d;
            // Access is retested after every applied step, so the report shows which change made
            // the difference.
            int c = TryAccess(host, share, user, pass, out d);
            P((c == 0 ? "✔ " : "• ") + step.Title + "  [" + step.Risk + "]  → 접속 시험: " + (c == 0 ? "성공" : WithDetail(c, d)));
            // The first successful test ends the loop, so later planned steps are never applied
            // and this step's title becomes the reported cause.
            if (c == 0) { fixed_ = true; causeTitle = step.Title; break; }
        }
        P(string.Empty);
        P("[4. 결과]");
        if (fixed_)
        {
            P("✔ 복구되었습니다. 원인(추정): " + causeTitle);
            P("적용한 설정: " + string.Join(" → ", applied.Select(x => x.Title + " [" + x.Risk + "]")));
            // The security notice appears only when an applied step's `Risk` starts with "보안".
            if (applied.Any(x => x.Risk.StartsWith("보안")))
            {
                P(string.Empty); P("[보안 안내]");
                P("• 게스트 접속 허용/SMB 서명 해제는 윈도우 업데이트가 기본으로 막아 둔 보호를 낮춘 것입니다. 집/사무실 내부망에서만 쓰세요.");
                P("• 장기적으로는 공유를 제공하는 PC/NAS에 '계정+비밀번호' 방식을 쓰고 이 PC에서 [연결하기]로 접속하는 것이 가장 안전합니다. (공유를 이미 여러 PC가 쓰는 중이면 한꺼번에 전환 계획이 필요합니다)");
                P("• 되돌리려면 바탕화면의 ShareMedic_날짜 폴더에 있는 .reg 백업 파일을 더블클릭하세요.");
            }
            // Opening the share in Explorer is a convenience only, and a failure to start Explorer
            // is ignored.
            try { Process.Start("explorer.exe", @"\\" + host + (share.Length > 0 ? @"\" + share : string.Empty)); } catch { }
        }
        else
        {
            // 즉시 활성화가 실패했으면 한 번 더 시도한다.
            if ((guestChanged || signChanged) && !activated)
            {
                activated = ActivateSmbClient(guestChanged, signChanged);
                string retryDetail; int retryCode = TryAccess(host, share, user, pass, out retryDetail);
                if (retryCode == 0) { fixed_ = true; P("✔ 설정을 즉시 적용한 뒤 접속에 성공했습니다."); try { Process.Start("explorer.exe", @"\\" + host + (share.Length > 0 ? @"\" + share : string.Empty)); } catch { } }
            }
            if (!fixed_)
            {
                P("✖ 자동 복구로 해결되지 않았습니다.");
                P("적용한 설정: " + (applied.Count > 0 ? string.Join(" → ", applied.Select(x => x.Title)) : "(없음)"));
                // The reboot hint covers both steps marked `Reboot` and a `needReboot` left set by
                // non-activating steps.
                if (willReboot || needReboot) P("▶ 적용한 설정 중 재부팅 후에 적용되는 것이 있습니다. 재부팅한 뒤 다시 [업데이트 후 공유 복구]를 실행해 보세요.");
                P("▶ 마지막 접속 시험 결과를 확인하세요. 설정이 아니라 상대 쪽(공유/계정/권한) 문제일 수 있습니다. 이 보고서를 [복사]해서 보내 주시면 원인을 더 정확히 짚을 수 있습니다.");
            }
        }
        repairReport = string.Join("\n", report);
        Log(fixed_ ? "  ✔ 복구 완료: " + causeTitle : "  ✖ 자동 복구로 해결되지 않았습니다 - 결과 창을 확인하세요.",
            fixed_ ? Color.ForestGreen : Color.Firebrick);
    }

    // 큰따옴표로 감쌀 명령줄 인수의 내용: 따옴표와 그 앞/끝의 역슬래시를 이스케이프한다.
    static string QuoteArgBody(string s)
    {
        var sb = new StringBuilder();
        // `bs` counts the backslashes not yet written, because their escaping depends on the
        // character that follows them.
        int bs = 0;
        foreach (char ch in s)
        {
            if (ch == '\\') { bs++; continue; }
            // Backslashes before a quote are doubled and one more is added to escape the quote
            // itself: a\"b becomes a\\\"b.
            if (ch == '"') sb.Append('\\', bs * 2 + 1).Append('"');
            else sb.Append('\\', bs).Append(ch);
            bs = 0;
        }
        // Trailing backslashes are doubled so they cannot escape the closing quote the caller
        // adds: "C:\dir\" ends as "C:\dir\\".
        sb.Append('\\', bs * 2);
        return sb.ToString();
    }

}
