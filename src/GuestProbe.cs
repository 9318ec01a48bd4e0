/// <summary>
/// 이 PC 의 '서버' 쪽이 계정이 없는 PC 에게 게스트 세션을 실제로 내주는지
/// 시험한 결과.
/// </summary>
static class GuestProbe {
    /// <summary>
    /// StateText and NeedText compare state against these constants, so any other string, null
    /// included, gets the unknown texts.
    /// </summary>
    public const string Offered = "offered";   // 0 또는 1272 — 계정이 없는 PC 에게 게스트를 내준다
    public const string Refused = "refused";   // 86/5/1326 — 막는다
    public const string Unknown = "unknown";   // 판정할 수 없음

    // 0·1272 는 통과, 1326·86·5 는 거절, 그 밖은 판정 불가.
    public static string Interpret(int rc) {
        // Both codes count as offered; StateText adds the client-policy note for 1272 only.
        if (rc == 0 || rc == 1272) return Offered;
        if (rc == 1326 || rc == 86 || rc == 5) return Refused;
        return Unknown;
    }

    public static string StateText(int rc, string state) {
        if (state == Offered)
            return "통과 (계정이 없는 PC 에게 게스트 접속을 내줌" +
                (rc == 1272 ? "; 이 PC 자신의 클라이언트 정책이 막아 오류 1272 로 보임" : string.Empty) + ")";
        // The raw rc is shown because the same wording covers all three refused codes.
        if (state == Refused) return "거절 (오류 " + rc + ")";
        return "판정 불가 (오류 " + rc + ")";
    }

    /// <summary>상태 라벨 옆의 '해야 할 일' 요약.</summary>
    public static string NeedText(string state, bool? guestEnabled) {
        if (state == Offered) return "정상";
        // Only a known-disabled Guest (false) gets the first text; true and null both get the
        // "enabled yet refused" text.
        if (state == Refused)
            return guestEnabled == false
                ? "계정이 없는 PC 가 이 PC 에 접속하지 못하는 직접적인 원인입니다. " +
                  "[게스트 접속 허용 (한 번에)] 버튼을 누르거나 " +
                  "아래 '공유하는 PC 에서 할 일'을 직접 한 뒤, " +
                  "이 창을 다시 열어 통과하는지 확인하세요"
                : "Guest 계정이 켜져 있어도 거절됩니다. " +
                  "[게스트 접속 허용 (한 번에)] 버튼을 누르거나 " +
                  "아래 '공유하는 PC 에서 할 일'을 직접 한 뒤, " +
                  "이 창을 다시 열어 통과하는지 확인하세요";
        // Reached for Unknown and for any unrecognised state string.
        return "시험 결과를 해석할 수 없습니다 (이 PC 의 공유 서비스가 꺼져 있거나 " +
               "다른 계정으로 이미 연결되어 있을 수 있습니다)";
    }
}
