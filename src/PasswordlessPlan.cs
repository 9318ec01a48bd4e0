/*
 * Computes a Plan from settings that were already read, the build number, the edition and optional
 * test results: which signing and guest settings this PC must change, and what to tell the user.
 * Build starts from the list that EditionPolicy.NeededItems returns. A measured client-side error
 * code can then change that list: guest-refusal codes add items, while account-refusal codes
 * remove this PC's items and move the advice to the sharing PC. Build then adds status rows for
 * each role and writes the Summary in several passes, so a later, more specific piece of evidence
 * overwrites earlier text. Text renders a finished Plan and only reads it, so it must run after
 * Build.
 */
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// '계정이 없어도 공유에 접속되게' 적용할 설정을 순수 규칙으로 계산합니다(UI·레지스트리 없음 → 테스트 가능).
///
/// [v1.4.2] 근본 원인 반영(Microsoft KB5065050/전문):
///  - '보안되지 않은 게스트 로그온' 은 Home 에서 기본값이 없어(off) 가 필요했고, Pro~ 에서는 24H2+ 부터 기본이 막힘.
///  - '연결 서명' 은 24H2 서버가 Home 빼고 기본 필수 → 비밀번호 없는 PC 는 서명 못 해 거절(0xc05d0003).
///  - Guest 계정 꺼짐/'암호로 보호된 공유' 도 실패 원인이라, 상태만이 아니라 '필요/원인' 으로 표시합니다.
/// </summary>
static class PasswordlessPlan
{
    /// <summary>
    /// One status row. In Text, Needed picks the ✖ or ✔ mark, and a non-empty Need is appended
    /// after an arrow.
    /// </summary>
    public class Line
    {
        public bool Needed;      // 바꿔야 하는(또는 확인이 필요한) 항목인가
        public string Id = "";   // 적용 시 이 항목이면 바뀌는 것: srvsign/sign/guest/guestacct (빈 값 = 진단 전용)
        public string Label = "";
        public string State = ""; // 이 PC 의 현재 상태
        public string Need = "";  // '필요' 항목일 때의 설명(왜/어떻게)
    }

    public class Plan
    {
        public bool EvidenceForcesGuest;   // 실제 성공 연결에서 게스트 관련 거부(1272/0xC05D0003) 관찰됨
        public bool OneClick;              // '게스트 접속 허용 (한 번에)' 자동화가 있는 시나리오
        public bool HostFirst;             // 원인이 공유하는 PC 쪽 → 접속하는 PC 를 바꾸라고 하지 않음
        public bool GuestAccountOff;       // 제공하는 PC 의 Guest 계정이 꺼져 있음(원인이 여기)
        public bool HostRefused;           // 제공하는 PC 가 이 PC 의 비밀번호 없는 접속을 거절함(시험 근거)
        /// <summary>
        /// Set only together with a non-empty ProbeState, and HostRefused needs that same probe, so
        /// the .Value reads guarded by HostRefused never meet null.
        /// </summary>
        public int? ProbeRc;               // 그때의 오류 코드(17 또는 1326)
        public string Role = "";
        public string Edition = "";
        public string EditionName = "";
        public List<Line> Lines = new List<Line>();     // 이 PC 의 현재 상태 줄
        public List<string> ItemIds = new List<string>();// 바꿀 항목(srvsign/sign/guest/guestacct)
        public string Summary = "";      // 결론 1~3문장
        public string Evidence = "";     // 실제 접속 결과에서 읽힌 근거
        public List<string> HostSteps = new List<string>(); // 공유를 여는 PC 에서 할 일(접속 PC 는 안 바꿔도 됨)
        public string Warning = "";      // 보안 수위 낮아짐 경고
        public string ProbeState = "";   // 이 PC 의 게스트 접속 시험 결과(offered/refused) 또는 빈 값(시험 안 함)
        public List<string> OtherCauses = new List<string>(); // 이름/설정으로 결론 못 낼 때 의심순 원인
    }

    /// <summary>
    /// Takes EditionPolicy.Classify output. Anything other than "home" or "pro", including null,
    /// gets the "cannot check" label.
    /// </summary>
    static string EditionName(string c)
    {
        return c == "home" ? "Home" : (c == "pro" ? "Pro/Enterprise/Education" : "에디션 확인 불가");
    }

    /// <summary>
    /// 계산. role="host"/"client"/"both". edition 은 PowerShell 판별값("Home" 또는 그 밖의 값, null=확인 불가).
    /// 각 *Pol/*Svc 는 Registry.GetValue 와 같아서 "키 없음"은 null 입니다.
    /// measuredRc : 방금 실제 연결 시험 결과(0=성공, 1272/0xC05D0003), null=시험 안 함.
    /// → 실제 시도에 '게스트 거부'가 찍혀 있으면 정책과 무관하게 해당 항목을 '필요'로 돌려 적용 대상에 넣습니다(증거 우선).
    /// guestAccountEnabled : 이 PC 의 Guest 계정 상태(true/false/null=확인 불가).
    /// </summary>
    public static Plan Build(string role, int build, string edition,
        int? srvPol, int? srvSvc, int? cliPol, int? cliSvc, int? guestPol, int? guestSvc,
        bool? guestAccountEnabled)
    { return Build(role, build, edition, srvPol, srvSvc, cliPol, cliSvc, guestPol, guestSvc, guestAccountEnabled, null); }

    /// <summary>
    /// Each overload adds one argument and passes a default for the rest. A null measuredRc means
    /// no connection evidence is applied.
    /// </summary>
    public static Plan Build(string role, int build, string edition,
        int? srvPol, int? srvSvc, int? cliPol, int? cliSvc, int? guestPol, int? guestSvc,
        bool? guestAccountEnabled, int? measuredRc)
    { return Build(role, build, edition, srvPol, srvSvc, cliPol, cliSvc, guestPol, guestSvc, guestAccountEnabled, measuredRc, ""); }

    /// <summary>
    /// An empty measuredHost leaves the remote name out of the evidence text.
    /// </summary>
    public static Plan Build(string role, int build, string edition,
        int? srvPol, int? srvSvc, int? cliPol, int? cliSvc, int? guestPol, int? guestSvc,
        bool? guestAccountEnabled, int? measuredRc, string measuredHost)
    { return Build(role, build, edition, srvPol, srvSvc, cliPol, cliSvc, guestPol, guestSvc, guestAccountEnabled, measuredRc, measuredHost, null); }

    /// <summary>
    /// A role other than "host", "client" or "both" leaves both side flags false. Only the item
    /// count, the summary and the other causes are then produced, with no status rows.
    /// </summary>
    public static Plan Build(string role, int build, string edition,
        int? srvPol, int? srvSvc, int? cliPol, int? cliSvc, int? guestPol, int? guestSvc,
        bool? guestAccountEnabled, int? measuredRc, string measuredHost, int? localProbeRc)
    {
        Plan p = new Plan();
        // Null inputs are stored as "" so the Plan's strings are never null. The side checks below
        // still use the raw role.
        p.Role = role ?? "";
        p.Edition = edition ?? "";
        p.EditionName = EditionName(EditionPolicy.Classify(edition));

        bool hostSide = role == "host" || role == "both";
        bool clientSide = role == "client" || role == "both";

        // This list is changed below and then becomes p.ItemIds. The rows' Needed flags and the
        // apply list therefore come from the same object.
        List<string> need = EditionPolicy.NeededItems(role, build, edition, srvPol, srvSvc, cliPol, cliSvc, guestPol, guestSvc);

        // Connection evidence describes this PC connecting out, so it is used only when the client
        // side is in scope.
        if (clientSide && measuredRc.HasValue)
        {
            int rc = measuredRc.Value;
            // The unsigned view lets a status stored as a negative int still match the hex
            // constant. The same bits read as int are negative, but as uint they equal 0xC05D0003.
            uint urc = (uint)rc;
            // 관찰된 실패 = 사실상 증거. 정책 기본값(Home 등)이 못 잡아주는 경우에도 강제 대상으로 넣습니다.
            if (rc == 1272 || urc == 0xC05D0003)
            {
                p.EvidenceForcesGuest = true;
                p.Evidence = "마지막 연결 점검(계정 없이)에서 " + (rc == 1272 ? "오류 1272 (게스트 접속 차단)" : "오류 0xC05D0003 (게스트 접속은 서명을 할 수 없어 거절됨)")
                    + "가 나왔습니다. 이 PC 가 비밀번호 없는 접속을 막고 있다는 직접적인 증거입니다.";
                // The Contains guards keep ids unique, so the item count in the summary is not
                // inflated. The hex code also adds "sign", because that refusal comes from a
                // connection that cannot sign.
                if (!need.Contains("guest")) need.Add("guest");
                if (urc == 0xC05D0003 && !need.Contains("sign")) need.Add("sign");
            }
            else if (rc == 0)
            {
                p.Evidence = "마지막 연결 점검(계정 없이)이 성공했습니다. 이 PC 는 이미 비밀번호 없이 접속됩니다.";
            }
            else if (rc == 5 || rc == 86 || rc == 1326)
            {
                // 5/86(권한 없음)/1326(이름·암호 불일치): 게스트/서명 설정으로는 절대 풀리지 않음 → 원인은 공유 제공 PC 설정.
                p.HostFirst = true;
                // Remove does nothing when the id is absent. Host-side ids such as "srvsign" stay
                // in the list, and the HostFirst summary later reports their count.
                need.Remove("sign"); // 이 PC 에서 바꿀 것이 아님
                need.Remove("guest");
                // Filling HostSteps here makes the later HostSteps.Count == 0 checks skip adding a
                // second copy of the guide.
                p.HostSteps.AddRange(HostGuestGuide.Steps());
                p.Evidence = "마지막 연결 점검(계정 없이" + (string.IsNullOrEmpty(measuredHost) ? "" : ", 상대 " + measuredHost) + ")에서 오류 " + rc + "가 나왔습니다. "
                    + HostGuestGuide.WhoRefused(rc) + " 이 PC 의 설정을 바꿔도 지금은 해결되지 않으므로 바꾸라고 권하지 않습니다.";
            }
            else
            {
                // Any other code only changes the evidence text; the need list is left as
                // NeededItems returned it.
                p.Evidence = "마지막 연결 점검에서 오류 " + rc + "가 나왔습니다. 이것은 서명/게스트 설정이 아니라 이름·경로·방화벽 쪽 문제일 가능성이 큽니다."
                    + " [접속하기]의 연결 점검 결과를 먼저 보세요.";
            }
        }
        // Assigned by reference, so every later need.Contains call reads the same list that ends
        // up in ItemIds.
        p.ItemIds = need;

        // 이 PC 의 현재 상태(화면에 표시). Need 제목은 결론(p.Needed)과 반드시 일치시킵니다 -
        // '필요 없음/필요' 와 '필요'/'필요 아님' 을 동시에 내보내면 공유하는 PC 에서 서명 설정 2개가 바뀔 수 있습니다.
        // [v1.4.4] 실제 시험이 가장 강한 신호: 제공하는 PC 가 이 PC 에게 게스트 접속을 '내준다'면
        // Guest 계정·정책이 켜져 있어도 막고 있는 것은 이 PC 가 아니므로 '원인'이라고 단정하지 않습니다.
        string probe = (hostSide && localProbeRc.HasValue) ? GuestProbe.Interpret(localProbeRc.Value) : "";
        // ProbeRc is stored only when Interpret returned a non-empty state. This is what keeps
        // ProbeRc.Value safe later on.
        if (probe.Length > 0) { p.ProbeState = probe; p.ProbeRc = localProbeRc; }
        if (hostSide)
        {
            // State shows the current requirement, while Needed follows the need list. A row can
            // therefore read "required" without being marked when NeededItems left it out.
            bool srvsign = EditionPolicy.ServerSigningRequired(build, edition, srvPol, srvSvc);
            p.Lines.Add(new Line { Id = "srvsign", Label = "공유를 제공할 때 받는 연결 서명",
                State = srvsign ? "필수" : "필수 아님", Needed = need.Contains("srvsign"),
                Need = need.Contains("srvsign") ? "해제 필요 (비밀번호 없는 접속은 서명을 못 해 거절됨)" : "해제됨/해당 없음" });
            // When the account state is unknown (null), no row is added and GuestAccountOff stays
            // false.
            if (guestAccountEnabled.HasValue)
            {
                // Guest 계정이 꺼져 있으면 computerdb 유무와 무관하게 게스트 접속이 불가능하다(실증됨).
                // [v1.4.4] 단, 그러나 시험이 통과한 PC 에서는 원인이 아니므로 '이 PC 원인'으로 단정하지 않고 진단 정보로만 표시합니다.
                bool offGuest = !guestAccountEnabled.Value && probe != "offered";
                // A disabled account that still passed the probe ("offered") is not treated as the
                // cause. Needed stays false and the Need text explains the mismatch.
                p.GuestAccountOff = offGuest;
                p.Lines.Add(new Line { Id = "guestacct", Label = "Guest 계정 (공유 제공)",
                    State = guestAccountEnabled.Value ? "사용 중" : "사용 안 함",
                    Needed = offGuest,
                    Need = guestAccountEnabled.Value ? "정상" : (probe == "offered"
                        ? "꺼져 있다고 읽혔지만 아래 게스트 접속 시험은 통과했습니다"
                        : "비밀번호 없는 접속이 거절되는 원인입니다. 아래 [게스트 접속 허용 (한 번에)] 버튼으로 켤 수 있습니다(직접 하는 방법은 '공유하는 PC 에서 할 일')") });
            }
            // [v1.4.4] 이 PC 가 실제로 계정이 없는 PC 의 접속을 거절하는지 직접 시험한 결과.
            if (probe.Length > 0)
            {
                // HostRefused is set only here, so it is true only on the host side with a probe
                // result of "refused".
                p.HostRefused = probe == "refused";
                p.Lines.Add(new Line { Id = "guestprobe", Label = "이 PC 의 게스트 접속 시험 (계정이 없는 PC 가 접속하는 것과 같은 시험)",
                    State = GuestProbe.StateText(localProbeRc.Value, probe),
                    Needed = p.HostRefused,
                    Need = GuestProbe.NeedText(probe, guestAccountEnabled) });
            }
        }
        if (clientSide)
        {
            // Same pattern as the server row: State comes from the policy check and Needed from
            // the need list.
            bool clisign = EditionPolicy.ClientSigningRequired(build, edition, cliPol, cliSvc);
            p.Lines.Add(new Line { Id = "sign", Label = "다른 PC 에 접속할 때 보내는 연결 서명",
                State = clisign ? "필수" : "필수 아님", Needed = need.Contains("sign"),
                Need = need.Contains("sign") ? "해제 필요" : "해제됨/해당 없음" });
            // GuestState results other than "allowed" or "blocked" are shown as "cannot check".
            string gst = EditionPolicy.GuestState(build, edition, guestPol, guestSvc);
            p.Lines.Add(new Line { Id = "guest", Label = "보안되지 않은 게스트 로그온",
                State = gst == "allowed" ? "허용" : (gst == "blocked" ? "차단" : "확인 불가"),
                Needed = need.Contains("guest"),
                Need = !need.Contains("guest") ? "허용됨/해당 없음"
                    : (gst == "blocked" ? "허용 필요" : "허용 필요 (Home 의 기본값은 Microsoft 문서에 없어 확인하지 못했습니다. 비밀번호 없는 공유에 접속이 안 되면 허용해야 합니다)") });
        }

        // Only the summary for the no-change case below uses this build threshold.
        bool is24H2OrLater = build >= ClientPolicy.Build24H2; // 24H2 기본값 변경은 24H2+
        // The scope sentence is chosen by role. For example, "both" with two items gives the count
        // 2 plus the sentence covering both sides.
        if (p.ItemIds.Count > 0)
        {
            string scope = "이 PC(" + p.EditionName + ")에서 바꿀 설정 " + p.ItemIds.Count + "개를 찾았습니다. ";
            if (hostSide && !clientSide) p.Summary = scope + "이 PC 한 대만 바꾸면 되고, 접속하는 다른 PC 는 건드리지 않아도 됩니다.";
            else if (clientSide && !hostSide) p.Summary = scope + "공유를 제공하는 PC(상대, 예: Windows 10)는 바꾸지 않아도 됩니다. 다만 비밀번호 없는(게스트) 접속은 서명을 할 수 없어 상대 쪽에서 대신 풀어 줄 방법이 없으므로, Windows 11 24H2 이상으로 올라간 접속 PC 마다 한 번씩 필요합니다.";
            else p.Summary = scope + "공유를 제공하는 쪽은 이 PC 한 대만, 접속하는 쪽은 24H2 이상인 PC 마다 한 번씩 바꿔야 합니다.";
            // The Home note is added only when a measured refusal forced the guest item, not when
            // NeededItems alone asked for it.
            if (p.EvidenceForcesGuest && EditionPolicy.Classify(edition) == "home")
                p.Summary += " (Home 의 기본값은 Microsoft 문서에 없는데, 이 PC 에서 실제로 막힌 것이 측정되어 적용을 권합니다.)";
            // This is an else-if, so a disabled Guest account takes priority over a probe refusal
            // in this sentence.
            if (hostSide && p.GuestAccountOff)
                p.Summary += " 또한 이 PC 의 Guest 계정이 꺼져 있어 계정이 없는 PC 는 비밀번호 없이 접속할 수 없습니다(아래 '공유하는 PC 에서 할 일').";
            else if (hostSide && p.HostRefused)
                p.Summary += " 또한 이 PC 는 계정이 없는 PC 의 접속을 거절합니다(게스트 접속 시험 오류 " + p.ProbeRc.Value + "; 아래 '공유하는 PC 에서 할 일').";
            // Warning is set only when there are items to change, and Text prints it under the
            // same condition.
            p.Warning = "서명을 필수가 아니게 하고 게스트 접속을 허용하면 같은 네트워크의 중간자 공격에 취약해집니다."
                + " 믿을 수 있는 사무실/가정 네트워크에서만 쓰세요. 적용 후 재부팅이 필요할 수 있고 [도구 > 원래대로 되돌리기]로 되돌릴 수 있습니다."
                + " 공유 폴더의 파일은 바뀌지 않습니다.";
        }
        else
        {
            // With no items, the text depends on the build threshold and, at or above it, on
            // whether the edition is Home.
            p.Summary = is24H2OrLater
                ? "이 PC(" + p.EditionName + ")에서는 바꿀 설정이 없습니다. "
                    + (EditionPolicy.Classify(edition) == "home"
                        ? "Home 에디션은 24H2 이후에도 SMB 서명이 기본 필수가 아닙니다(Microsoft 문서 기준). "
                          + (clientSide ? "게스트 로그온도 이미 허용되어 있습니다. " : "")
                        : "필요한 서명/게스트 설정은 이미 해결되어 있습니다. ")
                  + "그래도 접속이 안 되면 원인은 다른 곳에 있습니다."
                : "이 PC 는 Windows 11 24H2 보다 낮은 빌드(" + build + ")라 24H2 의 서명/게스트 기본값 변경이 적용되지 않습니다. 접속이 안 되면 원인은 다른 곳에 있습니다.";
            // OtherCauses is filled only in the no-change branch. Later steps may reorder, trim or
            // clear it.
            p.OtherCauses.Add("공유를 제공하는 PC 에서 Guest 계정이 꺼져 있거나 '비밀번호 보호 공유'가 다시 켜져 있음 (기능 업데이트 뒤 설정이 바뀔 수 있음)");
            p.OtherCauses.Add("네트워크 유형이 '공용'으로 바뀌었거나 파일 및 프린터 공유/네트워크 검색 방화벽 규칙이 꺼짐 (업데이트 뒤 자주 발생: [문제 해결]의 기본 복구)");
            p.OtherCauses.Add("같은 이미지로 설치한 PC 끼리 컴퓨터 SID 가 같아 인증이 거부됨 (Windows 11 24H2 이후, 이벤트 6167: [도구]의 SID 중복 검사 해제)");
            p.OtherCauses.Add("공유 폴더의 공유 권한이나 NTFS 권한에 Everyone 이 없음");
            p.OtherCauses.Add("보안 프로그램/VPN 이 SMB(445)를 막음");
        }

        // 방금 실제로 접속이 성공했다면 그 사실을 결론에 반영합니다.
        if (measuredRc.HasValue && measuredRc.Value == 0 && p.ItemIds.Count == 0 && clientSide)
            p.Summary = "이 PC(" + p.EditionName + ")는 비밀번호 없이 이미 접속됩니다(마지막 연결 점검 성공). 바꿀 설정이 없습니다.";
        else if (clientSide && !measuredRc.HasValue && p.ItemIds.Count == 0 && build >= ClientPolicy.Build24H2)
            p.OtherCauses.Insert(0, "이미 필요한 설정이 되어 있는데도 접속이 안 되면, [접속하기]에서 상대 PC 와 공유 이름을 넣고 [연결 점검 (상세)]를 한 뒤 이 창을 다시 여세요. 실제 오류 번호(1272 게스트 차단, 5/86/1326 계정 요구 등)로 원인을 가릅니다.");

        // [v1.4.4] 실제 근거가 있는 경우의 결론(가장 사용자에게 주는 정보). 근거 없이 추정으로 단정하지 않습니다.
        string offerTest = p.ProbeState == "offered" ? " 이 PC 가 계정이 없는 PC 에게 게스트 접속을 내주는 것을 직접 시험으로 확인했습니다(통과)." : "";
        // With no items, host-side evidence replaces the summary completely. When items exist, the
        // matching sentence was already appended at the item summary.
        if (hostSide && p.GuestAccountOff && p.ItemIds.Count == 0)
            p.Summary = "비밀번호 없는 접속이 거절되는 원인을 찾았습니다: 이 PC(" + p.EditionName + ")의 Guest 계정이 꺼져 있습니다. 계정이 없는 PC 는 오류 1326 으로 거절됩니다." + (p.HostRefused ? " (이 PC 에서 직접 시험한 결과도 거절입니다: 오류 " + p.ProbeRc.Value + ".)" : "") + " 아래 [게스트 접속 허용 (한 번에)] 버튼을 누르면(직접 하는 방법은 '공유하는 PC 에서 할 일' 3단계) 접속하는 PC 는 바꾸지 않아도 됩니다.";
        else if (hostSide && p.HostRefused && !p.GuestAccountOff && p.ItemIds.Count == 0)
            p.Summary = "비밀번호 없는 접속이 거절되는 원인을 찾았습니다: 이 PC(" + p.EditionName + ")는 계정이 없는 PC 의 접속을 거절합니다(이 PC 에서 직접 시험한 결과 오류 " + p.ProbeRc.Value + ")."
                + (guestAccountEnabled == true ? " Guest 계정은 켜져 있으므로 '암호로 보호된 공유'가 켜져 있거나 '네트워크에서 이 컴퓨터에 대한 액세스 거부' 정책에 Guest 가 있을 수 있습니다." : "")
                + " [게스트 접속 허용 (한 번에)] 버튼을 누르거나 아래 '공유하는 PC 에서 할 일'을 직접 한 뒤, 이 창을 다시 열어 시험이 통과하는지 확인하세요. 접속하는 PC 는 바꾸지 않아도 됩니다.";
        else if (hostSide && p.ProbeState == "offered" && p.ItemIds.Count == 0)
            p.Summary += offerTest;

        // [v1.4.2] 근거가 '공유하는 PC 쪽 문제(5/86/1326)'를 가리킬 때는, 이 PC 에서 바꾸라는 안내를 하지 않고
        // 공유하는 PC 에서 할 일으로 안내의 중심을 옮깁니다.
        if (p.HostFirst)
        {
            // HostFirst overrides every earlier summary. It can only be set on the client side by
            // the 5/86/1326 branch.
            p.Summary = "상대 PC(공유하는 PC)가 비밀번호 없는 접속을 내주지 않아 거절된 것입니다. 이 PC 는 바꿀 필요가 없습니다."
                      + " 공유하는 PC 에서 아래 3가지를 하면 접속하는 PC 를 바꾸지 않아도 됩니다."
                      + " (이 PC 가 Windows 11 24H2 이상 Pro 라면 그 뒤에 오류 1272 가 나올 수 있고, 그때 이 창을 다시 열어 적용하세요.)"
                      + (p.ItemIds.Count > 0 ? " 이 창에서는 공유 제공용 설정 " + p.ItemIds.Count + "개를 바꿀 수 있습니다." : "");
            // The other-cause list is dropped because the evidence already points at the sharing
            // PC.
            p.OtherCauses.Clear();
        }

        // 자동화: 제공하는 PC 쪽에서 고칠 수 있는 표준 시나리오는 설정 0개 같아도 적용 버튼을 켬.
        p.OneClick = hostSide && (p.GuestAccountOff || p.HostRefused);
        // HostSteps may already be filled by the HostFirst branch, and the Count check prevents a
        // duplicate.
        if (hostSide && p.GuestAccountOff && p.HostSteps.Count == 0)
            p.HostSteps.AddRange(HostGuestGuide.Steps());
        else if (hostSide && p.HostRefused && !p.GuestAccountOff && p.HostSteps.Count == 0)
            p.HostSteps.AddRange(HostGuestGuide.StepsGuestOnButRefused());

        // [v1.4.4] 이 PC 자체가 게스트 접속을 막고 있다는 단정 문구를 더 이상 만들지 않습니다
        // (계정이 꺼져 있거나, 시험에서 실제로 거절됐거나, 검사에서 막고 있다고 읽힌 경우는 위에서 이미 구체적으로 설명함).
        if (hostSide)
        {
            // The first cause names the Guest account. It is removed whenever a row or probe
            // already gave a concrete answer about the account.
            if (p.GuestAccountOff || p.HostRefused || p.ProbeState == "offered")
                p.OtherCauses.RemoveAll(delegate(string x) { return x.Contains("Guest 계정"); });
        }
        return p;
    }

    public static string Text(Plan p)
    {
        // Each section is written only when it has content. The final TrimEnd drops the trailing
        // blank lines that the sections leave behind.
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(p.Summary);
        sb.AppendLine();
        if (p.Evidence.Length > 0) { sb.AppendLine("─ 실제 접속 결과 ─"); sb.AppendLine(p.Evidence); sb.AppendLine(); }
        if (p.Lines.Count > 0)
        {
            sb.AppendLine("─ 이 PC 의 현재 상태 ─");
            foreach (Line l in p.Lines)
            {
                // For example, a needed row prints as "✖ label : state   → need". An empty Need
                // leaves out the arrow part.
                string st = (l.Needed ? "✖ " : "✔ ") + l.Label + " : " + l.State + (l.Need.Length > 0 ? "   → " + l.Need : "");
                sb.AppendLine(st);
            }
            sb.AppendLine();
        }
        // This uses the same condition as the one under which Build set Warning, so the line never
        // shows an empty warning.
        if (p.ItemIds.Count > 0) sb.AppendLine("⚠ " + p.Warning).AppendLine();
        if (p.HostSteps.Count > 0)
        {
            sb.AppendLine("─ 공유하는 PC 에서 할 일 (접속하는 PC 는 바꾸지 않아도 됩니다) ─");
            // This line appears only inside the steps block. OneClick on its own, without steps,
            // prints nothing.
            if (p.OneClick) sb.AppendLine("한 번에 하려면 아래 [게스트 접속 허용 (한 번에)] 버튼을 누르세요(켠 뒤 시험으로 확인하고, 통과하지 않으면 자동으로 되돌립니다). 다음은 직접 하는 방법입니다.");
            // Steps and causes are numbered from 1.
            for (int i = 0; i < p.HostSteps.Count; i++) sb.AppendLine("  " + (i + 1) + ") " + p.HostSteps[i]);
            sb.AppendLine();
        }
        if (p.OtherCauses.Count > 0)
        {
            sb.AppendLine("─ 의심할 다른 원인 ─");
            for (int i = 0; i < p.OtherCauses.Count; i++) sb.AppendLine("  " + (i + 1) + ") " + p.OtherCauses[i]);
        }
        return sb.ToString().TrimEnd();
    }
}
