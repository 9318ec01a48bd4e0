/*
 * Decides between password access and Everyone access when a share is first made. Decide turns the
 * button choice and the warning answer into an Outcome, and WhoText describes that outcome.
 * SaveChoice, ToSaved and DefaultIsPassword convert the choice to a stored setting and back. The
 * Switched flag ties these together: it adds a note to the status text and stops the choice from
 * being stored.
 */
using System;

/// <summary>
/// 공유 방식을 고르는 화면의 결정·표현(WinForms·WMI와 분리).
///
/// 방식은 '처음 공유를 만들 때' 한 번만 고른다. 이미 만들어진 공유는 여기에서 바꾸지 않는다.
/// </summary>
internal static class ShareMode
{
    public class Outcome
    {
        public bool Cancel;
        public bool UsePassword;
        public bool Switched;   // 경고에서 비밀번호 방식으로 바꾼 경우(경고·저장 생략에 사용)
    }

    public const string Password = "pw";
    public const string Everyone = "everyone";

    /// <summary>
    /// 비밀번호 방식 버튼의 선택을 받아들일지 + 경고(예/아니요/취소)의 의미.
    ///    예 = 비밀번호 방식으로 바꾸기 / 아니요 = Everyone 방식 그대로 / 취소 = 돌아가기
    /// </summary>
    public static Outcome Decide(bool chosenPassword, string pick)
    {
        // Choosing the password button ignores the warning answer. Otherwise "yes" switches to
        // password, "no" keeps Everyone, and any other value, including null or empty, cancels.
        if (chosenPassword) return new Outcome { UsePassword = true };
        switch ((pick ?? string.Empty).ToLowerInvariant())
        {
            case "yes": return new Outcome { UsePassword = true, Switched = true };
            case "no": return new Outcome { UsePassword = false };
            default: return new Outcome { Cancel = true };
        }
    }

    /// <summary>시작 화면의 '지금' 줄</summary>
    public static string WhoText(bool usePw, bool autoPw, string acct, bool switched)
    {
        // When Everyone is chosen, the autoPw, account and switched arguments are ignored.
        if (!usePw) return "Everyone (비밀번호 없음)";
        string w = "계정 '" + acct + "' (비밀번호 접속" + (autoPw ? ", 비밀번호는 자동 생성하며 만든 뒤 접속 코드와 함께 알려 드립니다" : string.Empty) + ")";
        if (switched) w += "\n   ※ 방금 'Everyone' 대신 이 방식으로 바꾸셨습니다. Everyone 으로 만들려면 [아니요]를 누르고 다시 시작하세요.";
        return w;
    }

    /// <summary>
    /// 이번 선택을 이 PC의 설정에 저장할 값.
    /// null 이면 저장하지 않는다(이번 한 번만 사용).
    /// </summary>
    public static string SaveChoice(bool chosenPassword, bool switched)
    {
        // A choice switched from the warning returns null, so it applies this time only. Otherwise
        // ToSaved stores pw or everyone.
        if (switched) return null;     // 프로그램을 껐다 켜도 유지되는 선택은 방식을 바꾸지 않았을 때만 저장한다
        return ToSaved(chosenPassword);
    }

    /// <summary>이 PC에 저장된 선택에 따라 기본 방식. 값이 없거나 예전 형식이어도 비밀번호 방식이 기본이다.</summary>
    public static bool DefaultIsPassword(string saved)
    {
        // Only a stored "everyone", in any letter case and with surrounding spaces allowed,
        // selects Everyone. Null, empty or any other text defaults to password.
        return (saved ?? string.Empty).Trim().ToLowerInvariant() != Everyone;
    }

    /// <summary>설정에 쓸 저장값</summary>
    public static string ToSaved(bool usePw)
    {
        return usePw ? Password : Everyone;
    }

    /// <summary>Everyone 방식 경고 문구</summary>
    public static string WarnText()
    {
        return "'Everyone(비밀번호 없음)' 방식으로 만듭니다.\n\n"
            + "• 접속하는 PC에 이 PC와 같은 이름·같은 비밀번호의 계정이 있으면 접속됩니다 (같은 계정을 쓰는 사무실이면 이 방식이 편합니다).\n"
            + "• 그렇지 않으면 '계정 또는 비밀번호가 올바르지 않음(1326)' 오류로 거절됩니다.\n"
            + "• 접속하는 PC가 Windows 11 24H2 이상이면 게스트 접속이 막혀 있어 거의 접속되지 않습니다.\n\n"
            + "[예]  비밀번호 자동 생성 방식(ShareUser 계정)으로 바꾸기\n"
            + "[아니요]  Everyone 방식 그대로 만들기  ← Enter 를 누르면 이것이 선택됩니다\n"
            + "[취소]  돌아가기";
    }
}
