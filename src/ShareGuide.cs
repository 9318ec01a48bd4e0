/*
 * Builds the connection guide text, a Windows display name, the current share mode and the list of
 * fix buttons from plain inputs. ModeOf derives the mode from whether a share exists and whether
 * an account is set. That mode drives both HowToConnect and ActionsFor. ActionsFor recognises
 * problems only by fixed phrases inside the to-do strings, so it depends on the exact wording of
 * those strings.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// 공유 안내 화면과 '다른 PC에서 접속하는 방법'의 내용(폼·WMI·BAT 작성과 분리).
/// </summary>
internal static class ShareGuide
{
    /// <summary>
    /// '어떻게 접속할까요' 화면의 본문. 텍스트박스(읽기 전용)에 그대로 넣어 복사할 수 있게 한다.
    /// mode: "pw" = 비밀번호로 접속, "everyone" = Everyone(비밀번호 없음)
    /// </summary>
    public static string HowToConnect(string mode)
    {
        // The first two methods are the same for every mode. Only the third line and the closing
        // note differ.
        string common = "①  접속 코드  :  [접속 코드 복사] → 메신저로 전달 → 접속하는 PC의 ShareMedic [접속하기] → [접속 코드 붙여넣기] → [연결하기]\n"
            + "②  접속 파일  :  ShareMedic이 없는 PC에서는 [접속 파일(.bat)]을 보내 더블클릭만 하면 연결됩니다 (설치 불필요)\n";
        if (mode == ShareMode.Everyone)
        {
            return common
                + "③  직접 입력  :  탐색기 주소창에 \\\\주소\\공유이름 을 입력합니다. 로그인 창이 뜨면 접속하는 PC의 Windows 계정 이름·비밀번호를 넣습니다.\n"
                + "※  'Everyone' 방식입니다. 접속하는 PC의 계정과 같은 이름·같은 비밀번호의 계정이 이 PC에 있어야 접속됩니다. 안 되면 '비밀번호로 접속(공유 전용 계정)' 방식으로 다시 만드세요.";
        }
        if (mode == ShareMode.Password)
        {
            return common
                + "③  직접 입력  :  탐색기 주소창에 \\\\주소\\공유이름 을 입력하고, 사용자 이름 'PC이름\\공유계정' 과 비밀번호를 입력합니다\n"
                + "※  접속하는 PC의 Windows 계정이 아니라, 여기서 만든 '공유 계정'으로 접속해야 합니다.";
        }
        // An empty or unknown mode, as ModeOf returns when no share exists, gets a generic third
        // line and a note pointing to share creation.
        return common
            + "③  직접 입력  :  탐색기 주소창에 \\\\주소\\공유이름 을 입력하고, 로그인 창에서 계정과 비밀번호를 입력합니다\n"
            + "※  [공유 폴더 만들기]로 공유를 만들면 이 PC에서 접속하는 데 맞는 안내(계정/비밀번호)가 여기에 나타납니다.";
    }

    /// <summary>
    /// 빌드 번호와 제품 이름으로 판정하는 OS 이름(폼과 분리).
    /// </summary>
    public static string WindowsName(string productName, int build)
    {
        // The base name comes from the build number alone. Builds from 22000 give Windows 11,
        // builds from 10240 give Windows 10, other positive builds show the number, and zero or
        // negative gives just Windows.
        string baseName = build >= 22000 ? "Windows 11"
                        : build >= 10240 ? "Windows 10"
                        : build > 0 ? "Windows (빌드 " + build + ")" : "Windows";

        string pn = (productName ?? string.Empty).Trim();
        // The edition is whatever follows the version word in the product name. For example,
        // "Windows 10 Pro" with build 22631 gives "Windows 11 Pro", because the build decides the
        // version and the name contributes only "Pro".
        var m = Regex.Match(pn, @"^Windows\s+(?:\d+|XP|Vista|Server)\s*(.*)$", RegexOptions.IgnoreCase);
        string edition = m.Success ? m.Groups[1].Value.Trim() : string.Empty;
        return edition.Length > 0 ? baseName + " " + edition : baseName;
    }

    /// <summary>
    /// 공유가 있는지와 계정 유무로 지금 공유의 방식을 정한다(폼과 분리). 공유가 없으면 빈 값.
    /// </summary>
    public static string ModeOf(bool haveShare, string account)
    {
        if (!haveShare) return string.Empty;
        // A blank or whitespace account means Everyone; any other account means password.
        return string.IsNullOrWhiteSpace(account) ? ShareMode.Everyone : ShareMode.Password;
    }

    public class Action
    {
        public string Id = string.Empty;      // "redo-pw" 등 버튼 종류
        public string Label = string.Empty;   // 버튼 글씨
        public string Hint = string.Empty;    // 마우스를 올렸을 때 설명
    }

    /// <summary>
    /// 해결 버튼 후보와 그 순서(폼과 분리).
    /// 빈 암호(1327) 문제이면 비밀번호 방식으로 다시 만들기, 그다음 빈 암호 계정의 네트워크 접속 허용.
    /// 계정이 없는 PC 가 비밀번호 없이 접속할 수 없는 문제이면 게스트 접속 허용.
    /// 이미 비밀번호 방식이면 다시 만들기·게스트 버튼은 두지 않는다.
    /// </summary>
    public static List<Action> ActionsFor(IList<string> todo, string mode)
    {
        var acts = new List<Action>();
        bool blank = false;
        // Null entries are tolerated, and one matching entry anywhere in the list is enough.
        foreach (var t in todo ?? new List<string>())
            if ((t ?? string.Empty).Contains("비밀번호 없는 계정")) blank = true;

        // 빈 암호(blank password) 쪽 오류(1327)
        if (blank)
        {
            // The rebuild option comes before the blank-password option whenever the mode is not
            // password, including an empty mode, so it is listed first as the recommended fix.
            if (mode != ShareMode.Password)
                acts.Add(new Action
                {
                    Id = "redo-pw",
                    Label = "비밀번호 방식으로 다시 만들기 (권장)",
                    Hint = "이 PC 의 계정과 무관한 공유 전용 계정을 만들어 접속하는 PC 에서 계정/비밀번호만 입력하면 됩니다. 폴더와 파일은 그대로입니다.",
                });
            acts.Add(new Action
            {
                Id = "allow-blank",
                Label = "빈 암호 계정의 네트워크 접속 허용 (보안 낮춤)",
                Hint = "비밀번호를 바꾸지 않고 1327 오류만 풀어 줍니다. 비밀번호 없는 계정으로도 네트워크 접속이 가능해져 보안이 낮아지므로 믿을 수 있는 사무실 네트워크에서만 쓰세요. 재부팅이 필요하고 [원래대로 되돌리기]로 되돌릴 수 있습니다.",
            });
        }

        bool guestOpen = false;
        // Both phrases must appear in the same entry before the guest fix is considered. It is not
        // offered when the mode is already password, so the returned list can be empty.
        foreach (var t in todo ?? new List<string>())
            if ((t ?? string.Empty).Contains("계정이 없는 PC")
                && (t ?? string.Empty).Contains("비밀번호 없이 접속할 수 없습니다")) guestOpen = true;
        if (guestOpen)
        {
            if (mode != ShareMode.Password)
                acts.Add(new Action
                {
                    Id = "guest-open",
                    Label = "게스트 접속 허용 (한 번에)",
                    Hint = "Guest 계정을 켜고, 필요하면 '네트워크에서 이 컴퓨터에 대한 액세스 거부' 목록에서 Guest 를 뺀 뒤, 계정이 없는 PC 가 접속되는지 이 PC 에서 시험합니다. 시험이 통과하지 않으면 바꾼 것을 자동으로 되돌립니다. 보안이 낮아집니다(같은 네트워크의 누구나 Everyone 권한 공유를 열 수 있음). [원래대로 되돌리기]로 되돌릴 수 있습니다.",
                });
        }

        return acts;
    }

    /// <summary>
    /// 해결 버튼 옆에 붙이는 설명 한 줄(폼과 분리).
    /// </summary>
    public static string WhyNoPasswordButton()
    {
        return "※ 이 계정에 비밀번호를 대신 설정하는 버튼은 만들지 않았습니다. 관리자가 비밀번호를 재설정하면 그 계정에 저장된 비밀번호와 암호화한 파일을 읽지 못하게 될 수 있습니다. 비밀번호는 Windows 설정 > 계정 > 로그인 옵션에서 직접 바꾸는 것이 안전합니다.";
    }
}
