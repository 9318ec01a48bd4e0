/*
 * The plain data records the main form passes around: a settings item with its check and fix
 * (FixItem) and the three-state result of that check (CheckResult), one scanned PC (HostInfo), the
 * last login test (TestSummary), the last share made on this PC (ShareInfo), one saved Windows
 * credential (CredInfo) and the snapshot of this PC's repair-related settings (RepairState).
 * Nothing here runs a check or touches the system; the form fills and reads the fields.
 */
using System;

/// <summary>
/// 설정 목록의 한 항목. Check 로 지금 상태를 읽고 Fix 로 고친다.
/// Tab 은 목록 번호(0 공유 설정, 1 인터넷, 2 프린터), Group 은 목록의 분류 칸.
/// </summary>
internal class FixItem
{
    public string Id = string.Empty;
    public int Tab;
    public string Group = string.Empty;
    public string Name = string.Empty;
    public string Warn;                 // 적용 전에 보여 줄 주의 문구(없으면 null)
    public Func<CheckResult> Check;
    public Action Fix;

    /// <summary>
    /// An item is risky when it carries a warning; ApplyFixes then shows the warning icon and makes
    /// No the default button.
    /// </summary>
    public bool Risky { get { return !string.IsNullOrEmpty(Warn); } }
}

/// <summary>
/// 점검 결과. Ok 는 세 가지 — true 정상, false 조치 필요, null 참고(점검 불가·해당 없음).
/// </summary>
internal class CheckResult
{
    public readonly bool? Ok;
    public readonly string Text;

    public CheckResult(bool? ok, string text)
    {
        Ok = ok;
        Text = text;
    }
}

/// <summary>
/// 네트워크 검색으로 찾은 PC 하나. Measured 가 false 면 칸에 직접 넣은 주소라 측정값이 없다.
/// </summary>
internal class HostInfo
{
    public string Ip = string.Empty;
    public string Name;                 // NetBIOS 또는 역방향 DNS 이름(모르면 null)
    public string Workgroup;
    public bool Measured;
    public bool Alive;
    public bool IsSelf;
    public bool IsGateway;
    public bool Ping;
    public long Rtt = -1;               // ping 응답 시간(ms), 응답이 없거나 재지 않았으면 -1
    public bool P445;
    public bool P139;
}

/// <summary>
/// 마지막 접속 시험. Rc 는 판정에 쓴 Win32 코드(0 = 성공), RcLocal 은 이 PC 자체(127.0.0.1) 시험 결과(-1 = 하지 않음).
/// </summary>
internal class TestSummary
{
    public string Host = string.Empty;
    public int Rc = -1;
    public int RcLocal = -1;
    public string Detail = string.Empty;
    public bool P445;
    public bool HadUser;                // 계정을 입력하고 시험했는가
}

/// <summary>
/// 이 PC 에서 마지막으로 만든 공유. Account/Password 는 '비밀번호로 접속' 방식일 때만 있고, 아니면 null.
/// </summary>
internal class ShareInfo
{
    public string Name = string.Empty;
    public string Ip = string.Empty;    // 이 PC 의 첫 IP (없으면 빈 값)
    public string Machine = string.Empty;
    public string Account;
    public string Password;
}

/// <summary>
/// Windows 자격 증명 관리자에 저장된 항목 하나. Type 은 CRED_TYPE 값(1 일반, 2 도메인 암호 ...).
/// </summary>
internal class CredInfo
{
    public string Target;
    public uint Type;
    public string User;
}

/// <summary>
/// 업데이트 후 복구가 계획을 세울 때 읽는 이 PC 의 현재 설정.
/// </summary>
internal class RepairState
{
    public int Build;
    public bool SvcOk;                  // Workstation + TCP/IP NetBIOS Helper 실행 중
    public bool ProviderOk;             // 네트워크 공급자 순서 정상
    public bool BindOk;                 // 어댑터의 'Microsoft 네트워크용 클라이언트' 켜짐
    public bool NetbiosOk;
    public bool ProfileOk;              // 네트워크 유형이 '개인'
    public bool GuestAllowed;           // 보안되지 않은 게스트 로그온 허용됨
    public bool SignOff;                // SMB 서명 필수 해제됨
    public bool SignExplicit;           // 서명 해제가 값(0)으로 명시되어 있음
    public bool Smb1On;                 // SMB 1.0 클라이언트 켜짐
}
