/*
 * Builds the text for both roles and the small decisions behind it. The receiving PC gets
 * StartConfirm, HostSteps, HostStatusText and HostNotice. The sending PC gets SendDecision, which
 * turns a connection-test code into a decision token, and SendNotice, which words that token.
 * ConnectFailAdvice turns PeerClient's failure kind into advice. WhoActs underlies SendDecision.
 * Decisions are plain strings, so callers must compare against the exact literals returned here.
 */
using System.Text;

/// <summary>
/// '다른 PC 의 요청 받기' 화면과 요청 알림의 문구·판단.
///
/// '접속을 받는 PC'(공유폴더가 있는 PC)와 '이 PC 에서 요청 보내기'(공유폴더 접속 PC)
/// 기능의 설명끼리 서로 충돌하지 않도록 한 곳에서 맞춘다.
///   · 받는 쪽 = 공유폴더가 있는 PC   — 요청을 받아 게스트 설정을 고쳐 준다
///   · 보내는 쪽 = 접속이 안 되는 PC — 도움을 요청한다
/// </summary>
static class PeerText {
    // ===== 두 기능의 역할을 처음부터 못박는 머리말 =====
    public const string HostIntro =
        "이 기능은 '접속을 받는 PC'(공유폴더가 있는 PC)에서 켭니다.\n이 PC 가 다른 PC 의 공유폴더에 접속하지 못해 도움을 요청하려는 것이라면 켜지 말고 [상대 ShareMedic 에 요청 보내기]를 쓰세요.";

    // ===== 받는 PC 쪽 진행 순서(공유폴더가 있는 PC) =====
    public const string StepWho1 = "이 PC (받는 PC = 공유폴더가 있는 PC) 에서";
    /// <summary>
    /// Each StepWhoN names the PC that performs the following StepN, giving three who/what pairs in
    /// order.
    /// </summary>
    public const string Step1 = "[요청 받기 켜기] → 이 PC 의 주소와 연결 코드가 나옵니다.";
    public const string StepWho2 = "접속이 안 되는 PC 에서";
    public const string Step2 = "[접속하기] 화면의 [요청 보내기] → 위 주소와 연결 코드를 입력합니다.";
    public const string StepWho3 = "다시 이 PC (받는 PC) 에서";
    public const string Step3 = "알림이 뜨면 [설정 화면 열기] → [게스트 접속 허용 (한 번에)]";

    // ===== '이 PC 에서 요청 보내기' 머리말 =====
    public const string SendIntro =
        "먼저 받는 PC(공유폴더가 있는 PC)의 ShareMedic 에서 [공유하기] 화면의 [요청 받기 켜기]를 눌러 두세요. 화면에 6자리 연결 코드와 그 PC 의 주소가 나옵니다. 그 주소와 연결 코드를 아래에 입력하세요.\n요청을 받은 상대는 알림을 보고 직접 판단합니다. 상대 PC 의 설정은 상대가 확인한 뒤에만 바뀝니다.";

    // 이미 접속되는 상태면 도움을 요청할 필요가 없다.
    public const string AlreadyConnected =
        "마지막 접속 시험은 성공했습니다(오류 없음). 상대 PC 에 요청을 보내거나 안내문을 보낼 필요가 없습니다.";

    // ===== 받는 PC 에 뜨는 요청 알림 =====
    public static string HostNotice(PeerRequest r) {
        var sb = new StringBuilder();
        // r.Share must not be null because its Length is read; an empty share name gives the
        // generic wording. Name, FromIp, Rc, Build and Edition are appended as they are.
        sb.AppendLine("접속하는 PC  " + r.Name + " (" + r.FromIp + ")  에서 이 PC 의 " +
                      (r.Share.Length > 0 ? "공유 '" + r.Share + "'" : "공유") +
                      " 에 접속하려 했는데 거절되었습니다 (오류 " + r.Rc + ").");
        sb.AppendLine("접속 PC 정보: Windows 빌드 " + r.Build +
                      " · 에디션 " + r.Edition);
        sb.AppendLine();
        sb.AppendLine("원인 후보: 이 PC 가 계정이 없는 PC 에게 게스트(비밀번호 없는) " +
                      "접속을 내주지 않고 있습니다.");
        sb.AppendLine();
        sb.AppendLine("[설정 화면 열기]를 누르면 '비밀번호 없는 공유 복구' 창이 열립니다. 거기서 " +
                      "이 PC 의 상태와 시험 결과를 확인하고, [게스트 접속 허용 (한 번에)]을 누를지 " +
                      "직접 정하세요. 이 알림만으로는 아무것도 바뀌지 않습니다.");
        sb.AppendLine();
        sb.Append("※ 같은 네트워크의 ShareMedic 이 이 PC 의 연결 코드를 입력해 보낸 요청입니다. " +
                  "짚이는 요청이 아니면 [나중에]를 누르세요.");
        return sb.ToString();
    }

    /// <summary>
    /// port and minutes are inserted verbatim. For example, 47310 and 15 give "들어오는 TCP 47310" and
    /// "15분 뒤".
    /// </summary>
    public static string StartConfirm(int port, int minutes) {
        return
            "'다른 PC 의 요청 받기'를 켭니다.\n\n" +
            "이 기능은 '접속을 받는 PC'(공유폴더가 있는 PC)에서 켭니다.\n" +
            "이 PC 가 다른 PC 의 공유폴더에 접속하지 못해 도움을 요청하려는 것이라면 켜지 말고 " +
            "[상대 ShareMedic 에 요청 보내기]를 쓰세요.\n\n" +
            "• 방화벽에 임시 허용 규칙을 하나 추가합니다 (들어오는 TCP " + port + ", " +
            "'개인 네트워크'에서만, 같은 서브넷의 PC 에서만, ShareMedic 에만).\n" +
            "• 화면에 나오는 6자리 연결 코드를 입력한 ShareMedic 의 요청만 받고, " +
            "코드를 5번 틀리면 스스로 잠급니다.\n" +
            "• 요청이 와도 아무것도 자동으로 바뀌지 않고 알림만 뜹니다.\n" +
            "• " + minutes + "분 뒤, 중지할 때, 프로그램을 닫을 때 꺼지고 방화벽 규칙도 " +
            "지웁니다.\n\n진행할까요?";
    }

    /// <summary>공유폴더가 있는 PC(= 접속을 받는 쪽)에서 보고 있다면, 보내기 기능보다 먼저 읽힌다.</summary>
    public static string HostPcSendHint(int shares) {
        // shares is inserted as a bare number, with no special wording for zero or one.
        return
            "이 PC 에는 공유폴더가 " + shares + "개 있어서 '공유폴더가 있는 PC' 로 보입니다. " +
            "이 PC 를 어느 쪽으로 쓰시나요?\n\n" +
            " • [요청 받기 열기]  다른 PC 가 이 PC 의 공유폴더에 접속하지 못할 때, 그 PC 가 보낸 " +
            "요청을 받습니다 (공유폴더가 있는 PC 쪽). 연결 코드가 이 PC 화면에 나옵니다.\n\n" +
            " • [이 PC 에서 요청 보내기]  이 PC 가 다른 PC 의 공유폴더에 접속하지 못할 때, 그 PC 에 " +
            "도움을 요청합니다 (공유폴더 접속 PC 쪽). 그 PC 에서 [다른 PC 의 요청 받기]를 켜서 나온 " +
            "주소와 연결 코드가 필요합니다.\n\n" +
            "※ 양쪽 PC 모두 공유폴더가 있다면, 접속하지 못하는 PC 에서 '요청 보내기', 접속을 받는 PC 에서 " +
            "'요청 받기'를 쓰세요. 한 번에 한 방향입니다.";
    }

    /// <summary>
    /// addrs goes into the text unchanged, so the caller must format several addresses into one
    /// string.
    /// </summary>
    public static string HostSteps(string addrs) {
        return
            "공유폴더 접속 PC(접속이 안 되는 PC)에서 이렇게 하세요:\n" +
            "1. [접속하기] 화면의 [요청 보내기 (도움 요청)]를 누릅니다.\n" +
            "2. 이 PC 의 주소(" + addrs + ")와 위 연결 코드를 입력하고 [요청 보내기].\n" +
            "3. 이 PC 에 알림이 뜨면 [설정 화면 열기] > [게스트 접속 허용 (한 번에)].\n" +
            "※ 위 연결 코드는 이 PC 에 접속하려는 PC 가 입력합니다. (이 PC 가 다른 PC 에 보낼 때는 " +
            "그 PC 화면의 코드를 쓰세요)\n" +
            "※ 코드는 전화나 메신저로 직접 알려 주세요. 아는 사람이 보낸 요청이 아니면 " +
            "[설정 화면 열기]를 누르지 마세요. 코드를 5번 틀리면 스스로 꺼집니다.";
    }

    // ===== 연결이 안 됐을 때 — 구조화된 진단 =====
    public static string ConnectFailAdvice(string kind, bool pcUp, int port) {
        // kind comes from PeerClient.SendEx or KindOf. "refused" means the PC answered but the
        // port was closed, so pcUp is not consulted.
        if (kind == "refused") {
            return "상대 PC 에는 닿지만 요청 받기 포트(" + port + ")가 닫혀 있습니다. 상대 PC(공유폴더가 있는 PC)에서 [고급 설정 > 도구 > 다른 PC 의 요청 받기]를 켜세요. (켠 뒤 15분이 지나면 꺼집니다)";
        }
        // Both kinds get the same advice. pcUp, which the text describes as ping or SMB
        // reachability, chooses between "PC not reachable" and the three-cause list.
        if (kind == "timeout" || kind == "unreachable") {
            if (!pcUp) {
                return "상대 PC 에 닿지 않습니다 (ping 과 SMB 포트 모두 응답 없음). 주소가 맞는지, " +
                       "같은 공유기에 연결돼 있는지, 상대 PC 가 켜져 있는지 확인하세요.";
            }
            return "상대 PC 는 켜져 있고 SMB 포트에도 닿지만, 요청 받기 포트(" + port +
                   ")에는 응답이 없습니다. 다음 중 하나입니다.\n" +
                   " ① 상대 PC 에서 [다른 PC 의 요청 받기]가 꺼져 있음 (시작하지 않았거나 15분이 지남)." +
                   " Windows 방화벽은 열려 있지 않은 포트에 아무 응답도 하지 않아, 꺼져 있어도 " +
                   "이렇게 시간 초과로 보입니다.\n" +
                   " ② 상대 PC 의 네트워크 유형이 '공용'이라 임시 방화벽 규칙이 적용되지 않음 " +
                   "(규칙은 '개인 네트워크'에서만 적용됩니다).\n" +
                   " ③ 보안 프로그램이 막고 있음.\n" +
                   "상대 PC 의 [다른 PC 의 요청 받기] 창 아래 '상태 점검'(듣는 중, 방화벽 " +
                   "규칙, 네트워크 유형)을 확인하세요.";
        }
        // "closed", "badreply", "ok", "other" and the empty kind get no structured advice.
        return null;
    }

    /// <summary>'다른 PC 의 요청 받기' 창의 상태 진단. 사용자가 스스로 판단할 수 있게 한다.</summary>
    public static string HostStatusText(bool listening, bool ruleOk,
                                        bool? profilePrivate, string profileText) {
        var sb = new StringBuilder();
        sb.AppendLine("상태 점검 (이 PC)");
        // The port shown here is a fixed literal, unlike the port parameters of StartConfirm and
        // ConnectFailAdvice, so all three must agree.
        sb.AppendLine((listening ? "✔" : "✖") + " 듣는 중: " +
            (listening ? "예 (포트 " + 47310 + ")" : "아니요 — 받기를 다시 시작하세요"));
        sb.AppendLine((ruleOk ? "✔" : "✖") + " 방화벽 임시 규칙: " +
            (ruleOk ? "있음" : "없음 — 받기를 다시 시작하세요"));
        // A three-state value: true is private, false is not private, and null means unknown.
        // profileText is used only in the false case, and only when it is non-empty.
        if (profilePrivate == true)
            sb.Append("✔ 네트워크 유형: 개인");
        else if (profilePrivate == false)
            sb.Append("✖ 네트워크 유형: " +
                (string.IsNullOrEmpty(profileText) ? "개인이 아님" : profileText) +
                " — '공용'이면 임시 규칙이 적용되지 않아 요청을 받을 수 없습니다. " +
                "[고급 설정 > 문제 해결]의 '현재 네트워크를 \"개인 네트워크\"로 변경'을 적용하세요.");
        else
            sb.Append("• 네트워크 유형: 확인하지 못했습니다"
                + " ('개인 네트워크'여야 요청을 받을 수 있습니다)");
        return sb.ToString();
    }

    // ===== 보내기 전 판단 =====
    /// <summary>연결 시험 결과로 요청을 보낼지 정한다.</summary>
    public static string SendDecision(int cls) {
        // A result of 0 short-circuits before WhoActs, so success never leads to a request.
        if (cls == 0) return "connected";            // 이미 된다 → 요청을 보내지 않는다
        string who = WhoActs(cls);
        // Maps "host" to "send", "client" to "client" and "none" to "other". For example, 1272
        // becomes "client" unless HostRequestMessage.Applicable accepts it.
        return who == "host" ? "send" :
               who == "client" ? "client" : "other";
    }

    public static string SendNotice(string decision, int cls, string host) {
        // Only "connected" and "client" have their own text; every other decision gets the final
        // message.
        if (decision == "connected")
            return host + " 에 계정 없이 접속해 보니 이미 접속됩니다(성공). 요청을 보낼 필요가 없습니다.\n[접속하기]에서 계정 칸을 비우고 연결하세요.";
        if (decision == "client")
            return host + " 는 이 PC 를 게스트로 받아 주었지만 이 PC 가 막고 있습니다 (오류 " + NtText.RcLabel(cls) + "). 상대 PC 에 요청할 일이 아니라 이 PC 를 고쳐야 합니다.\n[접속하기] 화면의 [자동 복구 (이 PC)] 또는 [고급 설정 > 도구 > 비밀번호 없는 공유 복구] > '접속한다' 역할을 쓰세요.";
        return host + " 에 계정 없이 접속해 본 결과는 오류 " + NtText.RcLabel(cls) + " 입니다. 이 오류는 상대 PC 에 요청을 보내서 해결할 문제가 아닙니다.\n[접속하기] 화면의 [연결 점검 (상세)]로 원인을 확인하세요. (같은 네트워크인지, 상대 PC 가 켜져 있는지, 방화벽을 확인해 보세요)";
    }

    /// <summary>
    /// '상대 PC 안내문 복사'는 '공유폴더 접속 PC'쪽이 자신의 상태를 적어
    /// 공유폴더 PC 담당자에게 보내는 글이다. 공유폴더가 있는 PC 에서 이걸 누르면
    /// 용도가 반대이므로, 그 사실을 먼저 알려 주고 맞는 용도로 이끈다.
    /// </summary>
    public static string HostPcCopyHint(int shares) {
        return
            "이 PC 에는 공유폴더가 " + shares + "개 있어서 '공유폴더가 있는 PC' 로 보입니다.\n\n" +
            "[상대 PC 안내문 복사]는 '공유폴더 접속 PC' 에서 만드는 글입니다 " +
            "(접속이 거절됐을 때 공유폴더가 있는 PC 담당자에게 보낼 안내문).\n" +
            "공유폴더가 있는 PC 에서 필요한 것은 [비밀번호 없는 공유 복구] > '이 PC 가 공유를 제공한다' > " +
            "[게스트 접속 허용 (한 번에)] 입니다.\n\n" +
            "(이 PC 에서 다른 PC 의 공유폴더에 접속하려는 경우라면, 먼저 [접속하기]에서 연결해 보세요.)";
    }

    /// <summary>결과가 클라이언트 쪽 문제인지 호스트 쪽 문제인지 판단한다.</summary>
    public static string WhoActs(int rc) {
        // Applicable is checked first, so any code it accepts is "host" even if it is listed
        // below.
        if (HostRequestMessage.Applicable(rc)) return "host";
        // 1272 등은 이 PC 자신의 문제이므로 로컬로 고친다.
        if (rc == 1272 || rc == -1067646973) return "client";
        // Any code that neither check recognises gives "none", which SendDecision turns into
        // "other".
        return "none";
    }
}
