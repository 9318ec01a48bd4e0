/*
 * The decisions behind the repair after a Windows update. AuthProblem tells an account or password
 * rejection, which no setting on this PC can fix, from the other failures. PlanSteps picks, from the
 * first login result, the open ports and the settings read into RepairState, which repair steps to
 * try; the ids are those of the form's RepairCatalog and come in its order, lowest risk first.
 */
using System.Collections.Generic;

/// <summary>
/// 업데이트 후 공유 복구의 판단. 필요한 단계만, 위험이 낮은 것부터.
/// </summary>
internal static class RepairLogic
{
    /// <summary>
    /// 계정/비밀번호 단계에서 거절된 오류인가 — 1326 로그온 실패, 86 비밀번호 틀림, 1327 계정 제한, 1328/1329 로그온 시간·PC 제한,
    /// 1330 비밀번호 만료, 1331 사용 안 함, 1355 계정의 PC 이름을 찾을 수 없음, 1385 네트워크 로그온 권한 없음, 1909 잠김.
    /// 5(액세스 거부)와 1272(게스트 차단)는 이 PC 의 설정으로 풀릴 수 있어 넣지 않는다.
    /// </summary>
    public static bool AuthProblem(int rc)
    {
        return rc == 1326 || rc == 86 || rc == 1327 || rc == 1328 || rc == 1329 || rc == 1330
            || rc == 1331 || rc == 1355 || rc == 1385 || rc == 1909;
    }

    /// <summary>
    /// An empty plan means there is nothing on this PC to change: the login already works, or the
    /// account was rejected. Steps whose setting is already in place are left out.
    /// </summary>
    public static List<string> PlanSteps(int code, bool p445, bool p139, bool hadUser, RepairState st)
    {
        var plan = new List<string>();
        if (code == 0 || AuthProblem(code)) return plan;
        // 0xC05D0003: 게스트 세션은 서명할 수 없다(계정이 상대에 없어 게스트로 처리됨).
        bool guestSign = code == unchecked((int)0xC05D0003);
        // 다른 계정으로 잡힌 연결(1219)이나 계정을 넣은 시험은 기존 연결과 부딪칠 수 있다.
        if (code == 1219 || hadUser) plan.Add("cleanup");
        if (!st.SvcOk) plan.Add("svc");
        if (!st.ProviderOk) plan.Add("provider");
        if (!st.BindOk) plan.Add("bind");
        // NetBIOS 는 445 가 닫혀 139 로만 닿을 때만 필요하다.
        if (!st.NetbiosOk && !p445 && p139) plan.Add("netbios");
        if (!st.ProfileOk) plan.Add("profile");
        // 계정 없이 접속하거나 게스트로 처리될 때만 게스트 로그온과 서명이 문제가 된다.
        bool guestPath = !hadUser || code == 1272 || guestSign;
        if (!st.GuestAllowed && guestPath) plan.Add("guest");
        // 서명 필수는 게스트 세션(서명 불가)과 서명을 못 하는 구형 장치(확장 오류 1208)를 막는다.
        if (!st.SignOff && (guestPath || code == 1208)) plan.Add("sign");
        // SMB1 전용 장치: 445 없이 139 만 열렸거나, 협상 단계에서 끊기는 오류(50 지원 안 함, 58 서버가 처리 불가, 64 이름을 더 이상 사용할 수 없음).
        if (!st.Smb1On && ((!p445 && p139) || code == 50 || code == 58 || code == 64)) plan.Add("smb1");
        return plan;
    }
}
