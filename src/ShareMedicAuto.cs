/*
 * Turns raw Windows share-connection results into decisions and Korean user text, and gathers the
 * small helpers around them. NtText resolves an extended error 1208 to the status code inside its
 * detail text. CredLogic, ConnectFlow and GuideLogic take that resolved code and pick whether to
 * ask for an account, repair settings or just explain. ScanPlan, CredLogic.ScanRefusal and
 * PublicScan decide which local addresses may be probed, and ArpCache filters the ARP listing to
 * that range. AutoPw makes share passwords, and UsbId follows a drive letter through WMI to a USB
 * serial and a derived code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

/// <summary>
/// STATUS_* 코드를 사람말로 풀어 주고, 확장 오류(1208)의 세부 코드로 연결 오류를 분류합니다.
/// </summary>
internal static class NtText
{
    /// <summary>문자열에서 0xXXXXXXXX 형태의 첫 코드를 꺼냅니다.</summary>
    public static uint? Extract(string text)
    {
        // Null or empty text has no code, so both Extract and Classify fall back to the plain
        // return code.
        if (string.IsNullOrEmpty(text)) return null;
        // Only the first match counts, and only exactly eight hex digits after "0x" are taken;
        // "0x123456789" yields 0x12345678.
        var m = System.Text.RegularExpressions.Regex.Match(text, @"0x([0-9A-Fa-f]{8})");
        if (!m.Success) return null;
        uint v;
        // The eight captured digits always fit a uint, so TryParse fails only on text the pattern
        // cannot produce.
        return uint.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.HexNumber, null, out v) ? v : (uint?)null;
    }

    /// <summary>
    /// Returns null for any code not listed, so callers must supply their own fallback text.
    /// </summary>
    public static string Describe(uint st)
    {
        switch (st)
        {
            case 0xC05D0003: return "SMB 서명을 맞출 수 없습니다 (STATUS_SMB_NO_SIGNING_ALGORITHM_OVERLAP). 가장 흔한 원인: 입력한 계정이 상대 PC에 없어서 '게스트'로 처리되었는데, 이 PC가 서명을 요구하는 경우입니다. 이 코드는 계정/비밀번호 문제가 아니라 '게스트 세션은 서명할 수 없다'는 결과입니다.";
            case 0xC05D0001: return "상대가 클러스터 방언(SMB 3.x 클러스터 기능)을 지원하지 않는 공유입니다 (STATUS_SMB_BAD_CLUSTER_DIALECT).";
            case 0xC000A000: return "서명이 올바르지 않습니다 (STATUS_INVALID_SIGNATURE). 상대가 NAS 등 서명을 지원하지 않는 장치일 수 있습니다.";
            case 0xC000006D: return "로그인 실패: 계정 또는 비밀번호가 맞지 않습니다 (STATUS_LOGON_FAILURE).";
            case 0xC000006A: return "비밀번호가 틀립니다 (STATUS_WRONG_PASSWORD).";
            case 0xC0000064: return "상대 PC에 그 계정이 없습니다 (STATUS_NO_SUCH_USER).";
            case 0xC0000234: return "계정이 잠겼습니다 (STATUS_ACCOUNT_LOCKED_OUT). 잠시 후 다시 시도하세요.";
            case 0xC0000072: return "계정이 사용 안 함 상태입니다 (STATUS_ACCOUNT_DISABLED).";
            case 0xC000006E: return "계정 제한: 비밀번호 없는 계정이거나 로그온 제한이 있습니다 (STATUS_ACCOUNT_RESTRICTION).";
            case 0xC000015B: return "이 계정은 네트워크로 로그온할 권한이 없습니다 (STATUS_LOGON_TYPE_NOT_GRANTED).";
            case 0xC0000022: return "접근이 거부되었습니다 (STATUS_ACCESS_DENIED).";
            case 0xC00000CC: return "공유 이름을 찾을 수 없습니다 (STATUS_BAD_NETWORK_NAME).";
            case 0xC00000BE: return "네트워크 경로를 찾을 수 없습니다 (STATUS_BAD_NETWORK_PATH).";
            default: return null;
        }
    }

    /// <summary>
    /// Only the guest-signing status counts here; the related Win32 code 1272 is handled as a
    /// separate case elsewhere.
    /// </summary>
    public static bool IsGuestSignClass(uint st) { return st == 0xC05D0003; }

    /// <summary>1차 오류가 1208(확장 오류)이면 세부 문구의 상태 코드로 실제 오류를 돌려줍니다.</summary>
    public static uint Classify(uint rc, string detail)
    {
        // Any code other than 1208 passes through unchanged, so this is safe to call on every
        // result.
        if (rc != 1208) return rc;
        // Example: rc 1208 with detail "...0xC000006A..." yields 86, and CredLogic then treats it
        // as a credential problem.
        uint? st = Extract(detail);
        if (st == null) return rc;
        switch (st.Value)
        {
            // The guest-signing status has no Win32 equivalent, so the raw NT status itself
            // becomes the result; NeedsCredentials and RcLabel both check for this value.
            case 0xC05D0003: return 0xC05D0003; // 게스트 서명 불일치
            case 0xC0000022: return 5;    // 접근 거부
            case 0xC000006D: return 1326; // 로그온 실패
            case 0xC0000064: return 1326; // 계정 없음
            case 0xC000006A: return 86;   // 비밀번호 틀림
            case 0xC000006E: return 1327; // 계정 제한
            default: return rc;
        }
    }

    /// <summary>
    /// The unchecked casts let signed callers round-trip 0xC05D0003, which is negative as an int,
    /// without an overflow exception.
    /// </summary>
    public static int ClassifyInt(int rc, string detail) { return unchecked((int)Classify((uint)rc, detail)); }

    public static string RcLabel(int rc)
    {
        // As an int, 0xC05D0003 would print as a negative decimal, so it is shown in hex; every
        // other code prints in decimal.
        return rc == unchecked((int)0xC05D0003) ? "0xC05D0003" : rc.ToString();
    }
}

/// <summary>
/// net use 에 넘기는 계정 이름을 만듭니다.
/// </summary>
internal static class AccountName
{
    /// <summary>사용자나 PC 이름이 비어 있으면 사용자 그대로, '\'나 '@'가 있으면 사용자가 적은 그대로, 아니면 'PC\사용자'.</summary>
    public static string Qualify(string user, string machine)
    {
        // An empty machine name cannot qualify anything, so the user is returned as typed, which
        // may be null.
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(machine)) return user;
        // "PC\name" and "name@domain" are already qualified forms, so adding another prefix would
        // break them.
        if (user.IndexOf('\\') >= 0 || user.IndexOf('@') >= 0) return user;
        // Example: user "bob" on machine "OFFICE-PC" gives "OFFICE-PC\bob".
        return machine + "\\" + user;
    }
}

/// <summary>
/// 로그인 정보 입력과 복구 경로를 정하는 규칙.
/// </summary>
internal static class CredLogic
{
    /// <summary>이 오류 코드가 계정/비밀번호 입력으로 풀 수 있는 유형인지.</summary>
    public static bool NeedsCredentials(uint rc)
    {
        // Expects a code already resolved by NtText.Classify: a 1208 left unresolved is not in
        // this list and leads to repair instead of a prompt.
        return rc == 1326   // ERROR_LOGON_FAILURE: 계정/암호 틀림
            || rc == 86     // ERROR_INVALID_PASSWORD
            || rc == 1327   // 계정 제한
            || rc == 5      // ERROR_ACCESS_DENIED
            || rc == 1272   // ERROR_ACCESS_DISABLED_BY_POLICY(게스트 차단)
            || rc == 0xC05D0003 // 게스트 서명 불일치
            || rc == 1331   // ERROR_ACCOUNT_DISABLED
            || rc == 1909;  // ERROR_ACCOUNT_LOCKED_OUT
    }

    /// <summary>다시 묻는다=true. 계정 입력으로 풀 수 없는 오류이거나 횟수를 다 쓰면 false.</summary>
    public static bool ShouldPrompt(uint rc, bool hadUser, int attempt, int maxAttempts)
    {
        // Example: code 1326 with attempt 3 and maxAttempts 3 returns false, because attempt is
        // compared with >=.
        if (!NeedsCredentials(rc)) return false;
        if (attempt >= maxAttempts) return false;
        return true;
    }

    /// <summary>복구가 만들 공유 계정. PC 이름이 있으면 'PC이름\ShareUser'.</summary>
    public static string DefaultAccount(string machine)
    {
        // Null or whitespace-only names collapse to empty, which gives the unqualified
        // "ShareUser".
        machine = (machine ?? string.Empty).Trim();
        return machine.Length > 0 ? machine + "\\ShareUser" : "ShareUser";
    }

    /// <summary>복구 경로 계획. 이미 연결되면 건드리지 않고, 계정 문제면 설정 복구를 돌리지 않습니다.</summary>
    public static string RepairPlan(uint rc, bool hadUser)
    {
        // Checks run in order: success first, then credential codes, and every other code falls
        // through to settings repair.
        if (rc == 0) return "done";
        // A credential code with a user already entered is a rejected account, which repair cannot
        // change, so only an account entered afresh can help.
        if (NeedsCredentials(rc)) return hadUser ? "credfail" : "prompt";
        return "repair";
    }

    /// <summary>계획별로 사용자에게 보여 줄 안내.</summary>
    public static string RepairNote(string plan)
    {
        // Only the "done", "credfail" and "prompt" plans have text; "repair" or any unknown plan
        // gives an empty string.
        if (plan == "done") return "이미 연결할 수 있습니다. 설정 복구가 필요하지 않습니다.";
        if (plan == "credfail")
            return "상대 PC까지는 연결되지만 입력한 계정/비밀번호가 거절되었습니다. 이것은 이 PC의 설정 문제가 아니라서 자동 복구로 해결되지 않습니다. 상대 PC에서 만든 공유 계정 이름(예: PC이름\\ShareUser)과 비밀번호를 다시 확인하세요. 무료 체험은 사용하지 않았습니다.";
        if (plan == "prompt") return "로그인 정보가 필요합니다. 상대 PC의 공유 계정과 비밀번호를 입력하세요.";
        return string.Empty;
    }

    /// <summary>공유기 내부망(LAN) 주소인지.</summary>
    public static bool IsPrivateIPv4(uint ip)
    {
        // a is the first octet and b the second; the accepted ranges are 10/8, 172.16/12 and
        // 192.168/16, so 172.20.x.x passes and 172.32.x.x fails.
        uint a = ip >> 24, b = (ip >> 16) & 0xff;
        if (a == 10) return true;
        if (a == 172 && b >= 16 && b <= 31) return true;
        if (a == 192 && b == 168) return true;
        return false;
    }

    public static bool IsPrivateIPv4(string ip)
    {
        System.Net.IPAddress addr;
        // Unparsable text and IPv6 addresses both count as not private.
        if (!System.Net.IPAddress.TryParse(ip ?? string.Empty, out addr) ||
            addr.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
        byte[] b = addr.GetAddressBytes();
        return IsPrivateIPv4((uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]));
    }

    /// <summary>검색을 거절하는 이유. 공인 대역이거나 주소가 1024개보다 많으면 안내 문구, 검색해도 되면 null.</summary>
    public static string ScanRefusal(uint first, uint last)
    {
        // Only the two range ends are tested, and the private check runs before the size check.
        if (!IsPrivateIPv4(first) || !IsPrivateIPv4(last))
            return "공유기 내부망이 아닌 공인 주소 대역이라 검색하지 않습니다. (인터넷 업체 망의 다른 PC에 접속을 시도하게 되므로)";
        // last - first + 1 is the inclusive address count; a /22 plan from ScanPlan gives 1022
        // addresses and passes.
        if (last - first + 1 > 1024)
            return "범위가 너무 넓어(" + (last - first + 1) + "개 주소) 검색하지 않습니다. 상대 PC의 IP를 직접 입력하세요.";
        return null;
    }
}

/// <summary>
/// 안내(진단) 창의 문구를 만드는 순수 함수 모음.
/// </summary>
internal static class GuideLogic
{
    /// <summary>6번(로그인 정보) 항목의 제목.</summary>
    public static string Item6Title(uint rc, bool hadUser)
    {
        // 1327 is checked first, so it gets the blank-password title whether or not a user was
        // entered.
        if (rc == 1327) return "6. 접속 계정에 비밀번호가 있음 (빈 암호 계정은 차단됨)";
        if (!hadUser) return "6. 상대 PC의 공유 계정으로 로그인함 (지금은 이 PC의 Windows 계정으로 시도해 거절됨)";
        return "6. 입력한 공유 계정/비밀번호가 상대 PC에서 맞음";
    }

    /// <summary>점검 전 상태에서는 6번을 결과처럼 말하지 않도록 한다.</summary>
    public static string Item6TitleSafe(bool haveTest, uint rc, bool hadUser)
    {
        // Without a test result the rc value carries nothing yet, so the title states that the
        // check is still pending.
        if (!haveTest) return "6. 접속 계정/비밀번호가 상대 PC에서 맞음 (아직 연결 점검을 하지 않아 확인하지 못했습니다 - [연결 점검 (상세)]를 먼저 눌러 보세요)";
        return Item6Title(rc, hadUser);
    }

    /// <summary>아직 점검하지 않은 상태의 안내에 붙이는 한 줄. 둘 다 있으면 비운다.</summary>
    public static string MissingInfoNote(bool haveHost, bool haveTest)
    {
        // Checked from most missing to least missing, so only one note is shown; with both a host
        // and a test the note is empty.
        if (!haveHost && !haveTest)
            return "※ 대상 PC 가 선택되지 않았고 연결 점검도 하지 않아, 아래는 모든 PC 에 해당하는 일반 안내입니다.\n" +
                   "   [네트워크 PC 찾기] 목록에서 PC 를 선택하거나 [상대 PC] 칸에 IP 를 넣고 [연결 점검 (상세)]를 누르면 그 PC 에 맞춘 결과(✔/✖)를 보여 드립니다.";
        if (!haveHost)
            return "※ 대상 PC 가 선택되지 않아 일반 안내입니다. [네트워크 PC 찾기] 목록에서 PC 를 선택하면 그 PC 에 맞춘 결과를 보여 드립니다.";
        if (!haveTest)
            return "※ 이 PC 에 대한 연결 점검을 아직 하지 않았습니다. [연결 점검 (상세)]를 누르면 계정/비밀번호 항목(6번)까지 확인해 드립니다.";
        return string.Empty;
    }

    /// <summary>점검 결과에 따른 결론 문장. 해당하는 결론이 없으면 빈 문자열.</summary>
    public static string Conclusion(uint rc, bool hadUser)
    {
        // 1327 and 1272 come first and ignore hadUser, because no other account name changes their
        // outcome.
        if (rc == 1327) return "상대 PC에는 연결되지만 '비밀번호 없는 계정'이라 막혔습니다. 비밀번호가 있는 공유 계정으로 접속하세요.";
        if (rc == 1272) return "이 PC 가 비밀번호 없는(게스트) 접속을 차단하고 있습니다(오류 1272). 상대 PC 의 문제가 아니라 이 PC 의 Windows 설정(Windows 11 24H2 이상의 게스트 로그온 차단/SMB 서명 필수) 때문입니다. [고급 설정 > 도구 > 비밀번호 없는 공유 복구]에서 이 PC 설정을 바꾸면 계정 없이도 접속됩니다. 계정을 입력해 접속하는 방법도 있습니다(계정 칸에 '상대PC이름\\ShareUser'와 비밀번호).";
        // With no user entered, 1326, 86 and 5 mean this PC's own Windows login was refused, so
        // the text points to entering a share account.
        if (!hadUser)
        {
            if (rc == 1326 || rc == 86 || rc == 5)
                return "상대 PC까지는 정상적으로 연결됩니다(설정 문제 아님). 계정을 입력하지 않아 이 PC의 Windows 계정으로 시도했고 거절되었습니다. 계정 칸에 '상대PC이름\\ShareUser'와 비밀번호를 넣고 [연결하기]를 누르세요.";
        }
        // With a user entered, only 1326 and 86 get a conclusion; 5 then falls through to an empty
        // string.
        if (rc == 1326 || rc == 86)
            return "상대 PC에는 연결되지만 입력한 계정/비밀번호가 거절되었습니다. '상대PC이름\\ShareUser' 형식과 비밀번호(대소문자)를 다시 확인하세요.";
        return string.Empty;
    }
}

/// <summary>
/// 공유 계정용 비밀번호를 만들고 검사합니다. 헷갈리기 쉬운 글자(I, O, l, o, 0, 1)는 쓰지 않습니다.
/// </summary>
internal static class AutoPw
{
    /// <summary>
    /// The three sets leave out I, O, l, o, 0 and 1, so 24 + 24 + 8 gives 56 characters in all.
    /// </summary>
    private const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string Lower = "abcdefghijkmnpqrstuvwxyz";
    private const string Digit = "23456789";

    /// <summary>대문자·소문자·숫자를 하나 이상 담은 8~32자 비밀번호.</summary>
    public static string Make(int length)
    {
        // Out-of-range lengths are clamped, not refused: 4 becomes 8 and 40 becomes 32.
        if (length < 8) length = 8;
        if (length > 32) length = 32;
        string all = Upper + Lower + Digit;
        char[] chars = new char[length];
        using (var rng = new RNGCryptoServiceProvider())
        {
            // Putting one character from each class into the first three slots guarantees
            // IsComplex holds for any result.
            chars[0] = Pick(rng, Upper);
            chars[1] = Pick(rng, Lower);
            chars[2] = Pick(rng, Digit);
            for (int i = 3; i < length; i++)
                chars[i] = Pick(rng, all);
            // 앞 세 글자의 자리가 고정되지 않도록 섞는다.
            for (int i = length - 1; i > 0; i--)
            {
                // A Fisher-Yates shuffle: j comes from 0..i inclusive, so every arrangement of the
                // finished characters is equally likely.
                int j = Index(rng, i + 1);
                char t = chars[i];
                chars[i] = chars[j];
                chars[j] = t;
            }
        }
        return new string(chars);
    }

    private static char Pick(RandomNumberGenerator rng, string set)
    {
        return set[Index(rng, set.Length)];
    }

    /// <summary>0 이상 n 미만의 고른 난수.</summary>
    private static int Index(RandomNumberGenerator rng, int n)
    {
        byte[] buf = new byte[4];
        // Rejection sampling: limit is the largest multiple of n that fits a uint, so v % n is not
        // biased toward small values; for n = 56 only the top 32 values of the range are redrawn.
        uint limit = uint.MaxValue - uint.MaxValue % (uint)n;
        uint v;
        do
        {
            rng.GetBytes(buf);
            v = BitConverter.ToUInt32(buf, 0);
        } while (v >= limit);
        return (int)(v % (uint)n);
    }

    /// <summary>8자 이상이고 대문자·소문자·숫자를 모두 담았는지.</summary>
    public static bool IsComplex(string p)
    {
        // Null or shorter than 8 fails at once, before any class is counted.
        if (p == null || p.Length < 8) return false;
        int kinds = 0;
        // char.IsUpper, IsLower and IsDigit follow Unicode categories, so non-ASCII letters and
        // digits also count here, unlike in IsShellSafe.
        if (p.Any(char.IsUpper)) kinds++;
        if (p.Any(char.IsLower)) kinds++;
        if (p.Any(char.IsDigit)) kinds++;
        return kinds >= 3;
    }

    /// <summary>명령줄에 그대로 넘겨도 되는 ASCII 영문/숫자로만 되어 있는지.</summary>
    public static bool IsShellSafe(string p)
    {
        // Null or empty input passes, because the loop has nothing to reject.
        foreach (char c in p ?? string.Empty)
            if (!char.IsLetterOrDigit(c) || c >= 128) return false;
        return true;
    }
}

/// <summary>
/// 연결이 거듭 실패했을 때 보여 줄 안내 문구.
/// </summary>
internal static class ConnectAdvice
{
    public static string AfterFailuresClient()
    {
        return "상대 PC 는 비밀번호 없는(게스트) 접속을 받아 주었지만, 이 PC(Windows 11 24H2 이상)가 게스트 세션을 막고 있습니다 (오류 0xC05D0003 / 1272).\n" +
               "상대 PC 는 바꾸지 않아도 됩니다.\n\n" +
               "이 PC 에서: [고급 설정 > 도구 > 비밀번호 없는 공유 복구] > '접속한다' 역할 > [이 설정 적용] (게스트 접속 허용 + 필요하면 서명 요구 해제)\n" +
               "또는 접속하기 화면의 [자동 복구 (이 PC)].\n\n" +
               "상대 PC 에 이 PC 의 계정이 있거나 비밀번호 방식 공유라면, 계정과 비밀번호를 입력해 접속할 수도 있습니다.";
    }

    public static string AfterFailures(string machine)
    {
        // A blank or whitespace machine name is replaced by the generic phrase, so the text never
        // shows an empty name.
        string m = string.IsNullOrWhiteSpace(machine) ? "상대 PC" : machine;
        return "로그인 정보를 넣어도 연결되지 않습니다. 원인은 대부분 아래 중 하나입니다.\n\n" +
               "① " + m + " 에서 공유를 '비밀번호 없음(Everyone)'으로 만들었다면 'ShareUser' 같은 공유 계정은 없고, " +
               "계정 없이 들어오려면 " + m + " 가 비밀번호 없는(게스트) 접속을 내줘야 합니다.\n" +
               "   → " + m + " 에서 ShareMedic [고급 설정 > 도구 > 비밀번호 없는 공유 복구] > '이 PC 가 공유를 제공한다'를 열어 Guest 계정 켜기 / 암호로 보호된 공유 끄기 / Everyone 권한을 확인하세요. 접속하는 이 PC 는 바꾸지 않아도 됩니다.\n\n" +
               "② 계정 이름 또는 비밀번호가 다릅니다. '" + m + "\\계정이름' 형식인지, 대소문자까지 같은지 확인하세요.\n\n" +
               "③ 비밀번호가 없는 계정을 쓰고 있다면 Windows 가 네트워크 접속을 막는 것이 기본입니다(오류 1327).\n\n" +
               "비밀번호를 쓰는 방법도 있습니다: " + m + " 의 ShareMedic [공유하기] > [공유 폴더 만들기]에서 " +
               "'비밀번호로 접속' 방식(비밀번호 자동 생성)으로 다시 만들면 접속 코드가 비밀번호까지 담아 줍니다.";
    }

    public static string FirstPrompt(string host, string windowsUser)
    {
        // host and windowsUser are pasted in as given; nothing here checks them for null.
        return host + " 에는 연결할 수 있지만, 이 PC의 Windows 계정(" + windowsUser + ")으로는 거절되었습니다.\n" +
               "상대 PC가 비밀번호 방식으로 공유했다면 '공유 계정'과 비밀번호를 입력하세요.\n" +
               "상대 PC가 'Everyone(비밀번호 없음)' 방식이라면 공유 계정이 없고, 상대 PC 가 비밀번호 없는(게스트) 접속을 내주도록 설정되어 있어야 합니다(상대 PC 에서 [비밀번호 없는 공유 복구]).";
    }
}

/// <summary>
/// 연결 경로의 분기 결정. 튜플은 쓰지 않고 문자열로 돌려줍니다.
/// </summary>
internal static class ConnectFlow
{
    /// <summary>실패 다음 단계를 정한다 — summary / prompt / none.
    /// 계정 입력으로 풀 수 있는 오류이고 횟수가 남았으면 다시 묻고, 다 쓰면 안내로 끝낸다.</summary>
    public static string AfterFailure(uint rc, int attempt, int max)
    {
        // Codes that no account can fix end the flow with "none"; otherwise the attempt count
        // picks between asking again and the summary.
        if (!CredLogic.NeedsCredentials(rc)) return "none";
        // Example: max 3 gives "prompt" at attempts 0, 1 and 2, and "summary" at 3.
        return attempt < max ? "prompt" : "summary";
    }

    /// <summary>입력을 취소하면 안내를 보여 준다.</summary>
    public static bool ShowSummaryOnCancel() { return true; }
}

/// <summary>
/// 검색 범위 계획. 이 프로젝트는 튜플을 쓰지 않으므로 결과를 Plan 으로 돌려줍니다.
/// </summary>
internal static class ScanPlan
{
    /// <summary>이 값보다 넓은 마스크는 그대로 검색하지 않고 이 PC 가 있는 /24 만 검색합니다.</summary>
    public const int MaxPrefixFull = 22;

    private static int Bits(uint mask)
    {
        int n = 0;
        for (int i = 0; i < 32; i++)
            if ((mask & (1u << i)) != 0) n++;
        return n;
    }

    /// <summary>ip=이 PC 의 주소, mask=부분 마스크. 검색 범위를 정한다.</summary>
    public static Plan Make(uint ip, uint mask)
    {
        Plan p = new Plan();
        // OriginalPrefix is kept even when the plan is narrowed or rejected, so the note and the
        // caller can report the real mask.
        int original = Bits(mask);
        p.OriginalPrefix = original;
        // /31·/32 는 주소 대역이 아니고, /8 보다 넓은 마스크는 검색에 쓰지 않습니다.
        if (original >= 31 || original < 8)
        {
            p.Note = "검색 대상이 아닌 마스크입니다 (/" + original + ")";
            return p;
        }
        uint m = mask;
        int prefix = original;
        // Prefixes 8 to 21 are narrowed, while 22 to 30 are kept; the /22 limit keeps a full scan
        // within the 1024-address cap of ScanRefusal and PublicScan.Decide.
        if (original < MaxPrefixFull)
        {
            // 주소가 너무 많아 이 PC 가 속한 /24 로 좁힙니다. 다른 대역의 PC 는 검색되지 않으니 IP 직접 입력을 권장합니다.
            m = 0xFFFFFF00u;
            prefix = 24;
            p.Narrowed = true;
            p.Note = "마스크가 /" + original + " 로 매우 넓어 이 PC 가 속한 /24 만 검색합니다. " +
                     "다른 구간의 PC 는 검색되지 않으니 직접 IP 를 입력하세요.";
        }
        uint net = ip & m;
        p.First = net + 1;
        // net | ~m is the broadcast address; subtracting 1 leaves it out, just as net + 1 leaves
        // out the network address. A /30 leaves two hosts.
        p.Last = (net | ~m) - 1;
        p.Prefix = prefix;
        p.Valid = true;
        return p;
    }

    public class Plan
    {
        /// <summary>
        /// First and Last are packed big-endian like CredLogic.IsPrivateIPv4, so they can be passed
        /// straight to ScanRefusal, PublicScan.Decide and ArpCache.Parse.
        /// </summary>
        public uint First, Last;
        public int Prefix, OriginalPrefix;
        public bool Narrowed;
        public bool Valid;
        public string Note = string.Empty;
    }
}

/// <summary>
/// LAN 어댑터 선택 규칙. 게이트웨이가 있는 IPv4 어댑터는 이름이 가상 어댑터여도 쓰고,
/// 게이트웨이 없는 가상 어댑터만 제외합니다.
/// </summary>
internal static class AdapterPick
{
    public class Nic
    {
        /// <summary>
        /// These are plain flags set by the caller; Type is compared to exact lowercase words such
        /// as "loopback", "tunnel", "ethernet" and "wireless".
        /// </summary>
        public bool Up, HasGateway, HasIpv4, VirtualByName, Bluetooth;
        public string Name = string.Empty, Description = string.Empty, Type = string.Empty;
    }

    public class Choice
    {
        public Nic Nic;
        public bool Use;
        public string Reason = string.Empty;
    }

    /// <summary>어댑터마다 쓸지와 그 이유를 정합니다.
    /// 이름이 가상 어댑터여도 기본 게이트웨이가 있으면 쓰고, 없으면 제외합니다.</summary>
    public static List<Choice> Decide(IList<Nic> nics)
    {
        List<Choice> result = new List<Choice>();
        foreach (Nic n in nics)
        {
            Choice c = new Choice { Nic = n };
            // The else-if chain is ordered so the first matching reason wins; because the gateway
            // test comes before the virtual-name test, a virtual-named adapter with a gateway is
            // still used.
            if (!n.Up) c.Reason = "연결되지 않음";
            else if (n.Type == "loopback") c.Reason = "루프백";
            else if (n.Type == "tunnel") c.Reason = "터널 어댑터";
            else if (n.Bluetooth) c.Reason = "블루투스";
            else if (!n.HasIpv4) c.Reason = "IPv4 주소 없음";
            else if (n.HasGateway)
            {
                // Every input adapter yields exactly one Choice, in input order, so the caller can
                // show the excluded ones with their reasons too.
                c.Use = true;
                c.Reason = n.VirtualByName ? "기본 게이트웨이가 있어 사용 (이름은 가상 어댑터지만 실제 LAN 연결로 보입니다)" : "기본 게이트웨이가 있음";
            }
            else if (n.VirtualByName) c.Reason = "가상 어댑터이고 기본 게이트웨이가 없어 제외 (WSL/Hyper-V 기본 스위치, VMware/VirtualBox 호스트 전용 등)";
            else if (n.Type == "ethernet" || n.Type == "wireless")
            {
                // Reached only without a gateway and without a virtual name, so a directly cabled
                // LAN with no router is still kept.
                c.Use = true;
                c.Reason = "기본 게이트웨이는 없지만 실제 이더넷/무선 어댑터";
            }
            else c.Reason = "종류를 알 수 없어 제외";
            result.Add(c);
        }
        return result;
    }

    /// <summary>
    /// 설명에 가상 어댑터를 뜻하는 단어가 들어 있는지. 소문자로 바꿔 비교합니다.
    /// </summary>
    public static bool IsVirtualName(string description)
    {
        // Matches substrings of the lowercased description; null is treated as empty and never
        // matches.
        string t = (description ?? string.Empty).ToLowerInvariant();
        // "tap-" keeps its hyphen, so words that merely contain "tap" do not match.
        foreach (string w in new string[] { "virtual", "vmware", "hyper-v", "vethernet", "vbox", "virtualbox", "wsl", "docker", "tap-", "wintun", "npcap" })
            if (t.Contains(w)) return true;
        return false;
    }
}

/// <summary>
/// 공인 IP 대역 스캔 동의 기록. 저장 형식: 한 줄에 대상 망(주소/마스크) 하나, 최대 20줄.
/// 동의한 대역은 다음부터 묻지 않습니다.
/// </summary>
internal static class PublicScan
{
    public static string Key(string networkText)
    {
        return (networkText ?? string.Empty).Trim();
    }

    public static List<string> Load(string text)
    {
        var list = new List<string>();
        // Splitting on ';' as well as newline accepts both separators; Trim also strips a trailing
        // '\r' left by CRLF text.
        foreach (string line in (text ?? string.Empty).Split(new char[] { '\n', ';' },
            StringSplitOptions.RemoveEmptyEntries))
        {
            string k = line.Trim();
            // Entries must be shorter than 40 characters and contain '/'; duplicates are kept
            // once, in first-seen order.
            if (k.Length > 0 && k.Length < 40 && k.Contains("/") && !list.Contains(k)) list.Add(k);
        }
        return list;
    }

    public static string Serialize(IList<string> keys)
    {
        return string.Join("\n", keys.ToArray());
    }

    public static bool IsAllowed(IList<string> allowed, string networkText)
    {
        return allowed.Contains(Key(networkText));
    }

    public static void Allow(List<string> allowed, string networkText)
    {
        // Empty keys and keys already present are ignored, so repeated consent does not reorder
        // the list.
        string k = Key(networkText);
        if (k.Length == 0 || allowed.Contains(k)) return;
        // New keys go to the end and trimming removes from index 0, so past 20 entries the oldest
        // consent is dropped first.
        allowed.Add(k);
        while (allowed.Count > 20) allowed.RemoveAt(0);
    }

    /// <summary>확인 문구 전체.</summary>
    public static string AskText(string networkText, int count)
    {
        return "이 PC의 네트워크(" + networkText + ", 주소 " + count + "개)는 공유기 내부망(192.168.x.x 등)이 아니라 '공인 IP 주소' 대역입니다.\n\n" +
               "이 범위의 모든 주소에 접속을 시도해 PC를 찾습니다.\n\n" +
               "• 사무실이 통신사에서 받은 공인 IP를 PC들에게 직접 쓰는 경우 → [예]\n" +
               "• 공유기 없이 인터넷 업체 망에 직접 연결된 경우(같은 대역에 낯선 사람의 PC가 있음) → [아니요]\n\n" +
               "[예]를 누르면 이 대역을 기억해 다음부터 묻지 않습니다. 검색할까요?";
    }

    /// <summary>검색 여부 — refuse / scan / ask. 주소가 1024개보다 많으면 동의와 무관하게 거절하고,
    /// 내부망은 바로 검색, 공인 대역은 동의한 경우에만 검색한다.</summary>
    public static string Decide(uint first, uint last, bool allowedByUser)
    {
        // The size cap comes first, so even a range the user consented to is refused above 1024
        // addresses.
        if (last - first + 1 > 1024) return "refuse";
        // Both ends must be private for an automatic scan; otherwise the answer depends on stored
        // consent.
        if (CredLogic.IsPrivateIPv4(first) && CredLogic.IsPrivateIPv4(last)) return "scan";
        return allowedByUser ? "scan" : "ask";
    }
}

/// <summary>
/// ARP 표 정리.
/// </summary>
internal static class ArpCache
{
    /// <summary>arp 출력에서 (IP, MAC) 쌍을 꺼낸다.
    /// 스캔 범위(subnetFirst, subnetLast) 밖 · 내 주소 · multicast/broadcast/zero MAC 은 뺀다.
    /// 형식이 맞지 않는 행은 조용히 건너뛴다.</summary>
    public static List<KeyValuePair<string, string>> Parse(string output,
        uint subnetFirst, uint subnetLast, ICollection<string> selfIps)
    {
        List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
        HashSet<string> seen = new HashSet<string>();
        // Multiline mode anchors each match to the start of a line, so only lines that begin with
        // an address and a MAC are read; headers and interface lines are skipped.
        System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(
            @"^\s*(\d{1,3}(?:\.\d{1,3}){3})\s+((?:[0-9a-fA-F]{2}[-:]){5}[0-9a-fA-F]{2})\b",
            System.Text.RegularExpressions.RegexOptions.Multiline);
        foreach (System.Text.RegularExpressions.Match m in re.Matches(output ?? string.Empty))
        {
            string ip = m.Groups[1].Value;
            // Colon and dash MAC forms are normalized to lowercase with dashes so the filter
            // comparisons below work for both.
            string mac = m.Groups[2].Value.Replace(':', '-').ToLowerInvariant();
            System.Net.IPAddress addr;
            // The pattern accepts octets up to 999, so this parse step drops values that are not
            // real IPv4 addresses.
            if (!System.Net.IPAddress.TryParse(ip, out addr) ||
                addr.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
            byte[] b = addr.GetAddressBytes();
            uint v = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
            // The range is inclusive and uses the same big-endian packing as ScanPlan.Plan.First
            // and Last.
            if (v < subnetFirst || v > subnetLast) continue;
            // Drops broadcast, all-zero and the 01-00-5e multicast prefix.
            if (mac == "ff-ff-ff-ff-ff-ff" || mac.StartsWith("01-00-5e") || mac == "00-00-00-00-00-00") continue;
            if (selfIps != null && selfIps.Contains(ip)) continue;
            // seen keeps only the first MAC for each IP when an address appears under several
            // interfaces.
            if (seen.Add(ip)) list.Add(new KeyValuePair<string, string>(ip, mac));
        }
        return list;
    }
}

/// <summary>USB 메모리 식별.</summary>
internal static class UsbId
{
    /// <summary>
    /// PNPDeviceID 끝부분에서 장치 일련 문자열을 꺼낸다.
    /// 포트 번호를 떼고도 '&amp;'가 남으면 장치가 준 번호가 아니므로 null.
    /// </summary>
    public static string SerialFromPnp(string pnp)
    {
        if (string.IsNullOrEmpty(pnp)) return null;
        // Takes the text after the last backslash; with no backslash, LastIndexOf returns -1 and
        // the whole string is used.
        string s = pnp.Substring(pnp.LastIndexOf('\\') + 1).Trim();
        // 끝에 붙은 '&숫자'는 떼어 낸다.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"&\d+$", string.Empty);
        // Example: a final segment "AB12CD34&0" becomes "AB12CD34"; a segment that still has '&'
        // after the suffix is removed returns null.
        if (s.Length == 0 || s.IndexOf('&') >= 0) return null;
        return s.ToUpperInvariant();
    }

    /// <summary>
    /// 저가 USB 가 흔히 쓰는 단순한 번호인지. 그런 번호는 장치를 구분하지 못한다.
    /// </summary>
    public static bool IsWeak(string s)
    {
        // Null, empty and anything shorter than 8 characters count as weak.
        if (string.IsNullOrEmpty(s) || s.Length < 8) return true;
        // Few distinct characters means a filler value: "ABABABAB" has 2 and is weak.
        if (s.Distinct().Count() <= 3) return true;  // 0000000000000000, AAAAAAAA 등
        string u = s.ToUpperInvariant();
        // The prefix tests run on the uppercased value, so lowercase forms of these patterns are
        // caught as well.
        if (u.StartsWith("0000000") || u == "1234567890ABCDEF" || u.StartsWith("123456789") || u.StartsWith("AAAAAAAA"))
            return true;
        return false;
    }

    /// <summary>일련 번호에서 만든 USB 코드.</summary>
    public static string Code(string serial)
    {
        // The serial is uppercased and given a fixed prefix before hashing, so the same serial
        // gives the same code whatever its case.
        return Lic.Base32(P256.Sha(System.Text.Encoding.UTF8.GetBytes("ShareMedicUSB|" + serial.ToUpperInvariant())), 10);
    }

    /// <summary>보기용: 16자리를 4칸씩.</summary>
    public static string Pretty(string code)
    {
        // Only 16-character codes are grouped; null or any other length comes back unchanged.
        if (code == null || code.Length != 16) return code;
        return code.Substring(0, 4) + "-" + code.Substring(4, 4) + "-" + code.Substring(8, 4) + "-" + code.Substring(12, 4);
    }

    /// <summary>
    /// 드라이브가 USB 장치면 그 일련 번호와 모델을 읽는다. USB 가 아니거나 번호가 없거나 너무 단순하면 실패.
    /// </summary>
    public static bool TryRead(string drive, out string serial, out string model, out string err)
    {
        serial = model = null;
        err = null;
        try
        {
            // Accepts "E", "E:" and "E:\", all normalized to "E:"; a UNC path fails the length
            // check that follows.
            string letter = (drive ?? string.Empty).TrimEnd('\\');
            if (letter.Length == 1) letter += ":";
            if (letter.Length != 2 || letter[1] != ':' || !char.IsLetter(letter[0]))
            {
                err = "드라이브 문자를 확인할 수 없습니다 (네트워크 경로에서는 사용할 수 없습니다)";
                return false;
            }
            // 드라이브 문자 → 파티션 → 실제 디스크(Model/InterfaceType/SerialNumber/PNPDeviceID).
            bool foundNonUsb = false;
            // Walks two WMI associations: logical disk to partition, then partition to physical
            // disk; each inner searcher is disposed once per partition.
            using (var q1 = new System.Management.ManagementObjectSearcher(
                "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + letter + "'} WHERE AssocClass = Win32_LogicalDiskToPartition"))
            foreach (System.Management.ManagementObject part in q1.Get())
            using (var q2 = new System.Management.ManagementObjectSearcher(
                "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + Convert.ToString(part["DeviceID"]) + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition"))
            foreach (System.Management.ManagementObject disk in q2.Get())
            {
                model = Convert.ToString(disk["Model"]);
                string iface = Convert.ToString(disk["InterfaceType"]);
                // Non-USB disks are skipped but remembered, so the final message can tell "not
                // USB" apart from "nothing found".
                if (!string.Equals(iface, "USB", StringComparison.OrdinalIgnoreCase))
                { foundNonUsb = true; continue; }
                // PNPDeviceID 에서 번호를 얻지 못하면 펌웨어가 주는 SerialNumber 를 쓴다.
                serial = SerialFromPnp(Convert.ToString(disk["PNPDeviceID"]));
                // Falls back to the firmware SerialNumber only when it has at least 8 characters
                // after trimming.
                if (serial == null)
                {
                    string raw = (Convert.ToString(disk["SerialNumber"]) ?? string.Empty).Trim();
                    if (raw.Length >= 8) serial = raw.ToUpperInvariant();
                }
                if (serial == null)
                {
                    err = "이 USB는 고유 번호를 제공하지 않습니다. 다른 USB를 사용하세요.";
                    return false;
                }
                // The first USB disk found decides the result, whether it succeeds or fails; model
                // stays set even when false is returned.
                if (IsWeak(serial))
                {
                    err = "이 USB의 고유 번호가 너무 단순합니다(저가 제품). 다른 USB를 사용하세요.";
                    serial = null;
                    return false;
                }
                return true;
            }
            // Reached only when no USB disk was found; foundNonUsb picks between the two messages.
            err = foundNonUsb ? "USB 장치가 아닙니다 (내장 디스크 등)." : "드라이브 정보를 찾지 못했습니다.";
        }
        catch (Exception ex)
        {
            // Any WMI or parsing exception becomes a false result with the exception message in
            // err, so callers need not catch.
            err = "USB 정보를 읽지 못했습니다: " + ex.Message;
        }
        return false;
    }
}
