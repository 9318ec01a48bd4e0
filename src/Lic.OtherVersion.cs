/*
 * Builds and checks signed license keys of the form SM1-<payload>.<signature>, where the payload
 * is a '|'-separated field list in unpadded URL-safe Base64 and the signature comes from P256.Sign
 * over the payload's UTF-8 bytes. Make assembles and signs the fields. Parse finds the key in
 * pasted text, rejoins pieces split by whitespace, and hands each candidate to ParseCore, which
 * verifies the signature against the public key before it reads any field. Explain turns text that
 * is not a key into a user message, and the Base64, hex and Base32 helpers are also used by the
 * share code and USB code.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

/// <summary>
/// ShareMedic 라이선스 키 생성/파싱·검증 (SM1- 형식, P-256 서명)
/// </summary>
internal static class Lic
{
    /// <summary>
    /// Embedded verification key as hex; PubKey accepts it only if it decodes to 65 bytes that
    /// begin with 0x04, the uncompressed point form.
    /// </summary>
    public static readonly string PubKeyHex = "0494f3dd765cdb362716ccb7ea3d44a1ece7a9a829af62a1e8308a449bab741ba6a5e83ac36ae96d08c453fd55167bc66c07f7375bbf9bbb840cba7c49df29becd";

    /// <summary>
    /// Standard Base64 with the '=' padding dropped and '+' and '/' swapped for '-' and '_';
    /// FromB64U reverses this.
    /// </summary>
    public static string B64U(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    public static byte[] FromB64U(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores padding from the length mod 4: two leftover characters need '==' and three need
        // '='. A remainder of 1 can never come from whole bytes, so it throws. Example: 'QUI' has
        // length 3, becomes 'QUI=' and decodes to the two bytes 0x41 0x42.
        switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; case 1: throw new FormatException(); }
        return Convert.FromBase64String(s);
    }
    public static byte[] HexToBytes(string h)
    {
        // Returns null rather than throwing on null input, odd length or any non-hex pair, so
        // callers must check for null.
        if (h == null || h.Length % 2 != 0) return null;
        byte[] b = new byte[h.Length / 2];
        for (int i = 0; i < b.Length; i++) {
            int v; if (!int.TryParse(h.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out v)) return null;
            b[i] = (byte)v;
        }
        return b;
    }
    public static string ToHex(byte[] b) { StringBuilder sb = new StringBuilder(); foreach (byte x in b) sb.Append(x.ToString("x2")); return sb.ToString(); }

    public static byte[] PubKey()
    {
        byte[] pb = HexToBytes(PubKeyHex);
        // A null result makes ParseCore report that no key is configured, and makes Parse stop
        // after the first fragment.
        return pb != null && pb.Length == 65 && pb[0] == 4 ? pb : null;
    }

    /// <summary>
    /// Packs the first count bytes of d into 5-bit groups, most significant bits first, with no
    /// padding; leftover bits are shifted left to fill one last character. Example: count 10 gives
    /// 80 bits, exactly 16 characters, which is the length UsbId.Pretty expects.
    /// </summary>
    public static string Base32(byte[] d, int count)
    {
        const string A = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        StringBuilder sb = new StringBuilder();
        int buf = 0, bits = 0;
        for (int k = 0; k < count; k++) {
            buf = (buf << 8) | d[k]; bits += 8;
            while (bits >= 5) { bits -= 5; sb.Append(A[(buf >> bits) & 31]); }
        }
        if (bits > 0) sb.Append(A[(buf << (5 - bits)) & 31]);
        return sb.ToString();
    }

    /// <summary>
    /// Strips dashes and spaces and uppercases, so 'ab-cd 12' and 'ABCD12' compare equal; Make and
    /// ParseCore both apply it.
    /// </summary>
    public static string NormHwid(string h) { return (h ?? "").Replace("-", "").Replace(" ", "").ToUpperInvariant(); }

    /// <summary>라이선스 키 생성 : SM1-&lt;payload&gt;.&lt;sig&gt; (payload 는 '|' 로 구분한 필드, 스코프는 선택).</summary>
    public static string Make(byte[] priv, string edition, string id, string name, int issued, int updatesUntil, string hwid)
    { return Make(priv, edition, id, name, issued, updatesUntil, hwid, ""); }
    /// <summary>
    /// ParseCore reads the fields by index, so their order is fixed: SM1, edition, id, name,
    /// issued, updatesUntil, hwid, then scope only when it is non-empty. '|' is removed from id and
    /// turned into a space in name so that neither can add fields.
    /// </summary>
    public static string Make(byte[] priv, string edition, string id, string name, int issued, int updatesUntil, string hwid, string scope)
    {
        string p = "SM1|" + edition + "|" + id.Replace("|", "") + "|" + name.Replace("|", " ").Trim() +
                   "|" + issued + "|" + updatesUntil + "|" + NormHwid(hwid) + (string.IsNullOrEmpty(scope) ? "" : "|" + scope);
        byte[] pb = Encoding.UTF8.GetBytes(p);
        // The signature covers these exact UTF-8 bytes, so changing any field makes verification
        // fail.
        return "SM1-" + B64U(pb) + "." + B64U(P256.Sign(priv, pb));
    }

    // ── 메일/문서에서 실수로 흔히 복사되는, 그러나 라이선스 키가 아닌 것들을 친절히 구분한다.
    //    (개인키 pem, 공개키, 사이트용 php 키파일, 순수 16진 해시) ──
    public static string Explain(string text)
    {
        // Checks run in order and the first match wins; null means the text resembles none of
        // these, and the caller supplies its own message.
        string s = text ?? "";
        if (s.Trim().Length == 0) return "라이선스 키가 비어 있습니다. 메일로 받은 'SM1-' 로 시작하는 키를 붙여넣으세요.";
        if (s.Contains("PRIVATE KEY")) return "이것은 서명용 '개인키(.pem)'입니다. 라이선스 키가 아닙니다. 관리자만 쓰는 비밀 파일이므로 프로그램에 넣거나 다른 사람에게 보내지 마세요. 고객용 라이선스 키는 'SM1-' 로 시작하며 KeyGen의 [② 라이선스 발급]에서 만듭니다.";
        if (s.Contains("PUBLIC KEY")) return "이것은 '공개키' 파일입니다. 라이선스 키가 아닙니다. 공개키는 KeyGen이 프로그램에 자동으로 넣어 줍니다. 라이선스 키는 'SM1-' 로 시작합니다.";
        if (s.TrimStart().StartsWith("<?php")) return "이것은 사이트(서버)용 PHP 키 파일입니다. 라이선스 키가 아닙니다. 서버에만 올리는 비밀 파일입니다. 라이선스 키는 'SM1-' 로 시작합니다.";
        // Whitespace is removed first so that 130 hex digits wrapped across lines are still
        // recognised; 130 hex digits is the length of a 65-byte key written as hex.
        string flat = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(s, c => !char.IsWhiteSpace(c))));
        if (flat.Length == 130 && flat.All(Uri.IsHexDigit)) return "이것은 공개키 문자열입니다. 라이선스 키가 아닙니다. 라이선스 키는 'SM1-' 로 시작합니다.";
        // 'SMC1-' does not contain 'SM1-', so a share code is flagged only when no license key
        // prefix appears anywhere in the text.
        if (s.Contains("SMC1-") && !s.Contains("SM1-")) return "이것은 '접속 코드'입니다. 라이선스 키가 아닙니다. 접속 코드는 [접속하기]의 [접속 코드 붙여넣기]에 넣으세요.";
        return null;
    }

    /// <summary>라이선스 키 파싱·검증. SM1- 이 잘못 조각난 경우 키로 가능한 구간들을 전부 시험하여 통과하는 것을 찾는다.</summary>
    public static LicenseInfo Parse(string key, byte[] pub)
    {
        string raw = key ?? "";
        // Text before the first 'SM1-' is dropped so a whole pasted mail works; text containing
        // 'PRIVATE KEY' is rejected even if it also contains 'SM1-'.
        int at = raw.IndexOf("SM1-", StringComparison.Ordinal);
        if (at < 0 || raw.Contains("PRIVATE KEY")) {
            string why = Explain(raw);
            return new LicenseInfo { Error = why ?? "ShareMedic 라이선스 키 형식이 아닙니다. 키는 'SM1-' 로 시작합니다. (메일 본문의 '라이선스 키' 줄 전체를 복사하세요)" };
        }
        // The separators include the no-break space and the byte order mark as well as ordinary
        // whitespace, so a key wrapped over lines comes apart into fragments.
        string[] frags = raw.Substring(at).Split(new[] { ' ', '\t', '\r', '\n', '\u00A0', '\uFEFF' }, StringSplitOptions.RemoveEmptyEntries);
        string acc = ""; LicenseInfo firstBad = null;
        // Fragments are appended one at a time and each growing prefix is tried, so a wrapped key
        // passes once enough pieces are joined, and no more than 14 are tried. Example: 'SM1-abc'
        // fails alone because it has no '.', then 'SM1-abc' plus 'def.xyz' is tried as
        // 'SM1-abcdef.xyz'.
        for (int i = 0; i < frags.Length && i < 14; i++) {
            acc += frags[i].Trim('"', '\'', '`');
            LicenseInfo c = ParseCore(acc, pub);
            if (c.Valid) return c;
            // The error reported is the one from the first attempt, not the last.
            if (firstBad == null) firstBad = c;
            if (pub == null) break; // 공개키 오류는 조각을 붙여도 회복되지 않음
        }
        return firstBad ?? new LicenseInfo { Error = "키를 읽을 수 없습니다." };
    }

    /// <summary>
    /// Every failure returns Valid false with an Error text; any exception, such as bad Base64 or a
    /// non-numeric number field, becomes the generic message in the catch.
    /// </summary>
    private static LicenseInfo ParseCore(string k, byte[] pub)
    {
        LicenseInfo li = new LicenseInfo();
        try
        {
            if (pub == null) { li.Error = "이 프로그램에는 라이선스 공개키가 설정되어 있지 않아 키를 확인할 수 없습니다."; return li; }
            if (!k.StartsWith("SM1-")) { li.Error = "ShareMedic 라이선스 키 형식이 아닙니다."; return li; }
            string[] parts = k.Substring(4).Split('.');
            // The part after the prefix must contain exactly one '.', which separates the payload
            // from the signature.
            if (parts.Length != 2) { li.Error = "키 형식이 올바르지 않습니다 (일부가 빠졌을 수 있습니다)."; return li; }
            byte[] pb = FromB64U(parts[0]); byte[] sig = FromB64U(parts[1]);
            // The signature is checked before the payload is decoded, so no field of a failing
            // payload reaches the result.
            if (!P256.Verify(pub, pb, sig)) { li.Error = "키가 올바르지 않거나 변조되었습니다."; return li; }
            string[] f = Encoding.UTF8.GetString(pb).Split('|');
            // Seven fields are required; an eighth is read as the scope, and anything beyond that
            // is ignored.
            if (f.Length < 7 || f[0] != "SM1") { li.Error = "지원하지 않는 키 버전입니다."; return li; }
            li.Edition = f[1]; li.Id = f[2]; li.Name = f[3];
            li.Issued = int.Parse(f[4]); li.UpdatesUntil = int.Parse(f[5]);
            li.Hwid = NormHwid(f[6]); if (f.Length >= 8) li.Scope = f[7];
            li.Valid = true;
        }
        catch { li.Error = "키를 읽을 수 없습니다 (복사 중 일부가 잘렸는지 확인하세요)."; }
        return li;
    }

    /// <summary>
    /// Uses integer division: the last two digits become the day, the two before them the month and
    /// the rest the year, with month and day padded to two digits.
    /// </summary>
    public static string D(int yyyymmdd)
    {
        return (yyyymmdd / 10000) + "-" + ((yyyymmdd / 100) % 100).ToString("00") + "-" + (yyyymmdd % 100).ToString("00");
    }
}
