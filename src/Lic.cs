/*
 * Verifies and explains offline licence keys, and checks PC activation tokens and server replies.
 * A key is "SM1-", the base64url of a pipe-separated UTF-8 payload, a dot, and the base64url of a
 * raw signature. Make builds a key, and Parse and ParseCore take one apart, checking the signature
 * with P256 against the public key before any field is read. Explain and ExplainBadSignature turn
 * rejected input into advice for the user, and the scope helpers read the optional eighth field.
 * Activation tokens ("SMA1-") use the same encoding; CheckActivation checks them against a licence
 * id and a machine code, and ParseActReply parses the server reply that carries one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Security.Cryptography;
using System.Globalization;

// ShareMedic 오프라인 라이선스 (ECDSA P-256/SHA-256)
// 라이선스 형식: SM1-<base64url(payload_utf8)>.<base64url(서명raw64)>
// payload: SM1|에디션|주문ID|이름|발급일(YYYYMMDD)|업데이트기한(YYYYMMDD)|바인딩HWID(대문자, 없으면 빈 문자열)
// 마지막 필드는 기기 코드(도구 메뉴에서 확인): 값이 있으면 그 PC/USB 에서만 Pro, 비워 두면 모든 PC 에서 Pro(PC 1대 키)
static class Lic {
    /// <summary>
    /// Uncompressed public point as hex. PubKey accepts it only if it decodes to 65 bytes starting
    /// with 0x04; otherwise it returns null, and every check below that receives null reports that
    /// it cannot verify.
    /// </summary>
    public static readonly string PubKeyHex = "04ed26c889c5fd69e8222d1213be5c5d6b57de0b98ac597659a9f6be865fc084f2e4b9ef84fb98bf7ab4f387ede7d627752602774a1755e5ea779e346e93dca221";

    /// <summary>
    /// Base64url without padding: standard Base64 with '=' removed and '+' and '/' swapped for '-'
    /// and '_'. For example, two zero bytes give "AAA=" and then "AAA".
    /// </summary>
    public static string B64U(byte[] b)
    {
        return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Reverses B64U by restoring the padding from the length mod 4: a remainder of 2 adds "==", 3
    /// adds "=" and 0 needs nothing. A remainder of 1 cannot come from any byte count, so it throws
    /// FormatException; ParseCore's catch turns that into its unreadable-key message.
    /// </summary>
    public static byte[] FromB64U(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
            case 1: throw new FormatException();
        }
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// Returns null instead of throwing for null, odd-length or non-hex input, so callers must test
    /// for null. Each pair of characters becomes one byte; for example, "04ff" gives {0x04, 0xFF}.
    /// </summary>
    public static byte[] HexToBytes(string h)
    {
        if (h == null || h.Length % 2 != 0) return null;
        byte[] b = new byte[h.Length / 2];
        for (int i = 0; i < b.Length; i++)
        {
            int v;
            if (!int.TryParse(h.Substring(i * 2, 2),
                NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return null;
            b[i] = (byte)v;
        }
        return b;
    }

    // 바이트 배열 -> 소문자 hex 문자열
    public static string ToHex(byte[] b)
    {
        StringBuilder r = new StringBuilder();
        // The "x2" format always gives exactly two digits per byte, so the result is twice as long
        // as the input.
        foreach (byte x in b) r.Append(x.ToString("x2"));
        return r.ToString();
    }

    /// <summary>
    /// Decodes PubKeyHex again on every call. The result, or null, is what the pub parameters below
    /// expect.
    /// </summary>
    public static byte[] PubKey()
    {
        // 유효한 형식(16진수 65바이트=130자, 첫 바이트 04)이 아니면 null
        byte[] pk = HexToBytes(PubKeyHex);
        if (pk == null || pk.Length != 65 || pk[0] != 4) return null;
        return pk;
    }

    // Base32(RFC4648, 패딩 없음). count 바이트 분량(5의 배수여야 정확)
    public static string Base32(byte[] d, int count)
    {
        const string A = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        StringBuilder sb = new StringBuilder();
        // buf collects input bits and bits counts how many are not yet emitted. Each byte adds 8
        // bits, and 5-bit groups are taken from the top while at least 5 remain. Only the low bits
        // of buf are ever read, so bits lost off the top of the int do not matter.
        int buf = 0, bits = 0;
        // count, not d.Length, bounds the loop, so only the first count bytes are encoded.
        for (int i = 0; i < count; i++)
        {
            buf = (buf << 8) | d[i];
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(A[(buf >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        // Leftover bits are left-aligned into a last group padded with zeros. For example, count 1
        // gives 8 bits: one full character, then 3 bits shifted left by 2, so two characters in
        // all. Count 5 gives 40 bits, which makes exactly 8 characters with no leftover.
        if (bits > 0)
            sb.Append(A[(buf << (5 - bits)) & 31]);
        return sb.ToString();
    }

    // HWID 정규화(대시 없이 대문자)
    public static string NormHwid(string h)
    {
        // Null becomes empty, dashes and spaces are removed and letters are upper-cased, so "ab-12
        // cd" and "AB12CD" compare equal. Make, ParseCore and CheckActivation all pass machine
        // codes through here.
        return (h ?? "").Replace("-", "").Replace(" ", "").ToUpperInvariant();
    }

    // [관리자 전용] 라이선스 키 생성(서명) - 설정 > 키 관리에서 사용
    public static string Make(byte[] priv, string edition, string id, string name,
        int issued, int updatesUntil, string hwid)
    {
        // Passes an empty scope, so the payload keeps its seven fields and no scope field is
        // added.
        return Make(priv, edition, id, name, issued, updatesUntil, hwid, "");
    }

    // scope 버전: "USB"(비우면 PC 1대 전용), "" 비우면 어디서나, "ACT<N>" PC 등록(활성화) N대,
    // "USBC<N>" USB 이용권 N회(48시간). 기존 버전은 7개 인자로 호출하면 scope 가 "" 로 만들어진다(호환).
    public static string Make(byte[] priv, string edition, string id, string name,
        int issued, int updatesUntil, string hwid, string scope)
    {
        // The '|' delimiter is deleted from id, and replaced by a space in name before trimming,
        // so these values cannot shift the field count; edition is inserted unchanged. For
        // example, id "7|9" and name " A|B " become "79" and "A B". A non-empty scope is appended
        // as an eighth field.
        string pay = "SM1|" + edition + "|" + id.Replace("|", "") + "|" + name.Replace("|", " ").Trim()
            + "|" + issued + "|" + updatesUntil + "|" + NormHwid(hwid)
            // scope 필드: 8번째 필드
            + (string.IsNullOrEmpty(scope) ? "" : "|" + scope);
        byte[] pay_b = Encoding.UTF8.GetBytes(pay);
        // The signature covers the exact UTF-8 payload bytes, and the key carries those same
        // bytes, so ParseCore can verify them before splitting anything.
        byte[] sig = P256.Sign(priv, pay_b);
        return "SM1-" + B64U(pay_b) + "." + B64U(sig);
    }

    // 공개키 지문(짧은 식별): SHA-256 앞 6바이트를 16진수 ABCD-1234-EF56 꼴로
    public static string Fingerprint(byte[] pub)
    {
        // A null or empty key gives a placeholder instead of a hash.
        if (pub == null || pub.Length == 0) return "(없음)";
        byte[] h = P256.Sha(pub);
        // BitConverter writes upper-case hex with dashes. Removing the dashes leaves 12 digits
        // from the first 6 hash bytes, which are then split 4-4-4.
        string hx = BitConverter.ToString(h, 0, 6).Replace("-", "");
        return hx.Substring(0, 4) + "-" + hx.Substring(4, 4) + "-" + hx.Substring(8, 4);
    }

    // 키가 아닌 입력을 알아보고 도움말 문구 반환(키 형태가 맞으면 null)
    public static string Explain(string text)
    {
        // t keeps the raw text for the hex and code-marker checks. s drops leading whitespace so
        // that StartsWith("<?php") still works on an indented paste.
        string t = text ?? "";
        string s = t.TrimStart();
        if (t.Trim().Length == 0)
            return "라이선스 키가 비어 있습니다. 메일로 받은 'SM1-' 로 시작하는 키를 붙여넣으세요.";
        if (s.Contains("PRIVATE KEY"))
            return "이것은 서명용 '개인키(.pem)'입니다. 라이선스 키가 아닙니다."
                + " 관리자만 쓰는 비밀 파일이므로 프로그램에 넣거나 다른 사람에게 보내지 마세요."
                + " 고객용 라이선스 키는 'SM1-' 로 시작하며 KeyGen의 [② 라이선스 발급]에서 만듭니다.";
        if (s.Contains("PUBLIC KEY"))
            return "이것은 '공개키' 파일입니다. 라이선스 키가 아닙니다."
                + " 공개키는 KeyGen이 프로그램에 자동으로 넣어 줍니다. 라이선스 키는 'SM1-' 로 시작합니다.";
        if (s.StartsWith("<?php"))
            return "이것은 사이트(서버)용 PHP 키 파일입니다. 라이선스 키가 아닙니다."
                + " 서버에만 올리는 비밀 파일입니다. 라이선스 키는 'SM1-' 로 시작합니다.";
        // All whitespace is removed, so a 130-digit hex string broken across lines is still
        // recognised. 130 digits is the length PubKey expects for 65 bytes.
        string hex = new string(t.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (hex.Length == 130 && hex.All(Uri.IsHexDigit))
            return "이것은 공개키 문자열입니다. 라이선스 키가 아닙니다."
                + " 라이선스 키는 'SM1-' 로 시작합니다.";
        // Text counts as an access code only if it contains that marker and does not contain
        // "SM1-", so a real key pasted next to a code is not rejected here.
        if (t.Contains("SMC1-") && !t.Contains("SM1-"))
            return "이것은 '접속 코드'입니다. 라이선스 키가 아닙니다."
                + " 접속 코드는 [접속하기]의 [접속 코드 붙여넣기]에 넣으세요.";
        // null means nothing recognisable was found, and Parse then supplies its own generic
        // message.
        return null;
    }

    public static LicenseInfo Parse(string key, byte[] pub)
    {
        string text = key ?? "";
        // 앞뒤에 말줄임표 같은 잡글자가 붙어도 키만 잡아내기(발송 오류 방지)
        int s0 = text.IndexOf("SM1-", StringComparison.Ordinal);
        // Text containing "PRIVATE KEY" always goes to Explain, even if it also contains "SM1-",
        // so a pasted private key is never parsed as a licence key.
        if (s0 < 0 || text.Contains("PRIVATE KEY"))
        {
            string why = Explain(text);
            return new LicenseInfo { Error = why ?? "ShareMedic 라이선스 키 형식이 아닙니다. 키는 'SM1-' 로 시작합니다. (메일 본문의 '라이선스 키' 줄 전체를 복사하세요)" };
        }
        // 복사 과정에서 줄바꿈·공백(NBSP/BOM 포함)이 끼어들어도 자동으로 정리
        string[] toks = text.Substring(s0).Split(new char[]{' ', '\t', '\r', '\n', '\u00A0', '\uFEFF'},
            StringSplitOptions.RemoveEmptyEntries);
        string k = "";
        LicenseInfo last = null;
        // Pieces are joined one at a time and the key is retried after each one, stopping at the
        // first valid result. This lets words after the key be ignored without knowing where the
        // key ends. For example, "SM1-abc", "def.ghi", "Thanks" tries "SM1-abc", then
        // "SM1-abcdef.ghi". At most 14 pieces are joined, and the first failure is the one
        // reported.
        for (int n = 0; n < toks.Length && n < 14; n++)
        {
            // Quotes and backticks around each piece are removed, so a quoted key still joins
            // correctly.
            k += toks[n].Trim('"', '\'', '`');
            LicenseInfo tried = ParseCore(k, pub);
            if (tried.Valid) return tried;
            if (last == null) last = tried;
            if (pub == null) break; // 무결성 검사 불가: 추가 시도 의미 없음
        }
        return last ?? new LicenseInfo { Error = "키를 읽을 수 없습니다." };
    }

    // 정리된 단일 키 문자열(SM1-....)을 검증
    static LicenseInfo ParseCore(string k, byte[] pub)
    {
        LicenseInfo li = new LicenseInfo();
        try
        {
            if (pub == null)
            {
                // 공개키 미삽입 빌드에서는 어떤 키도 유효하다고 보증할 수 없음
                li.Error = "이 프로그램에는 라이선스 공개키가 설정되어 있지 않아 키를 확인할 수 없습니다.";
                return li;
            }
            if (!k.StartsWith("SM1-"))
            {
                li.Error = "ShareMedic 라이선스 키 형식이 아닙니다.";
                return li;
            }
            // After the 4-character prefix, exactly one '.' must separate payload and signature.
            // base64url never contains '.', so any other part count means the key is damaged.
            string[] parts = k.Substring(4).Split('.');
            if (parts.Length != 2) { li.Error = "키 형식이 올바르지 않습니다 (일부가 빠졌을 수 있습니다)."; return li; }
            byte[] payload = FromB64U(parts[0]);
            byte[] sig = FromB64U(parts[1]);
            // The signature is checked before the payload is decoded to text or split, so no field
            // of an unsigned or altered key is ever used.
            if (!P256.Verify(pub, payload, sig))
            {
                // ErrorDetail holds the long diagnostic, and Error holds the short line that
                // points to it.
                li.ErrorDetail = ExplainBadSignature(payload, sig, pub);
                li.Error = "키의 서명이 이 프로그램과 맞지 않습니다. (이 프로그램 지문 " + Fingerprint(pub) + ")"
                    + "  → [자세히 보기]에서 원인을 확인하세요.";
                return li;
            }
            string pay = Encoding.UTF8.GetString(payload);
            string[] f = pay.Split('|');
            // Seven fields is the minimum and later fields are optional, so keys with and without
            // a scope share one format.
            if (f.Length < 7 || f[0] != "SM1") { li.Error = "지원하지 않는 키 버전입니다."; return li; }
            li.Edition = f[1];
            li.Id = f[2];
            li.Name = f[3];
            // int.Parse throws on a non-numeric date, and the catch below turns that into the
            // unreadable-key error with Valid left false.
            li.Issued = int.Parse(f[4]);
            li.UpdatesUntil = int.Parse(f[5]);
            li.Hwid = NormHwid(f[6]);
            if (f.Length >= 8) li.Scope = f[7];
            int exp;
            // A ninth field is stored as UseUntil only when it is numeric; a non-numeric one is
            // ignored and does not fail the key.
            if (f.Length >= 9 && int.TryParse(f[8], out exp)) li.UseUntil = exp; // USB 이용권 만료일
            li.Valid = true;
        }
        catch
        {
            // Any exception ends here with Valid still false, including bad base64 from FromB64U.
            li.Error = "키를 읽을 수 없습니다 (복사 중 일부가 잘렸는지 확인하세요).";
        }
        return li;
    }

    // scope 가 PC 등록(활성화) 키인지("ACT" 또는 ACT 뒤에 대수)
    public static bool IsActivation(string scope)
    {
        // The length test means a bare "ACT" is not an activation scope. "ACT5" is, and so is
        // "ACTX", although ActSeats then gives 0 for it.
        return scope != null && scope.StartsWith("ACT") && scope.Length > 3;
    }

    // ACT 뒤의 PC 등록 대수(1~9999). 아니면 0
    public static int ActSeats(string scope)
    {
        int n;
        // For example, "ACT3" gives 3, while "ACT0" and "ACT10000" give 0. ActivationProblem shows
        // 0 as "?".
        return IsActivation(scope) && int.TryParse(scope.Substring(3), out n) && n > 0 && n <= 9999 ? n : 0;
    }

    // scope 가 USB 이용권 키인지("USBC<숫자>")
    public static bool IsTicket(string scope)
    {
        // Uses an ordinal comparison, and requires at least one character after "USBC".
        return scope != null && scope.StartsWith("USBC", StringComparison.Ordinal) && scope.Length > 4;
    }

    // USBC 뒤의 허용 회수(1~9999). 아니면 0
    public static int TicketUses(string scope)
    {
        int n;
        // For example, "USBC20" gives 20, while "USBC" or an out-of-range count gives 0.
        return IsTicket(scope) && int.TryParse(scope.Substring(4), out n) && n > 0 && n <= 9999 ? n : 0;
    }

    // 활성화 증표 검증: "SMA1-" + b64url(payload) + "." + b64url(서명),
    //  payload = SMA1|라이선스 id|HWID|... . 서명은 라이선스 서명 키(공개키)로 검증한다.
    // 통과하면 null, 실패하면 이유 문자열을 반환한다.
    public static string CheckActivation(string token, byte[] pub, string licenseId, string machineCode)
    {
        // Every failure returns a message instead of throwing; the catch covers bad base64 and
        // other decoding errors.
        try
        {
            if (string.IsNullOrWhiteSpace(token)) return "활성화 증표가 없습니다.";
            if (pub == null) return "공개키가 없어 활성화 증표를 확인할 수 없습니다.";
            string t = token.Trim();
            if (!t.StartsWith("SMA1-")) return "활성화 증표 형식이 올바르지 않습니다.";
            string[] parts = t.Substring(5).Split('.');
            if (parts.Length != 2) return "활성화 증표 형식이 올바르지 않습니다.";
            byte[] payload = FromB64U(parts[0]);
            byte[] sig = FromB64U(parts[1]);
            if (!P256.Verify(pub, payload, sig))
            {
                // 진단: 서명이 어떤 지문으로 만들어졌는지(+ 현재 공개키의 지문)
                var cands = P256.RecoverCandidates(payload, sig);
                string where = cands.Count == 0 ? "서명 부분이 깨져 있습니다"
                    : "서명한 키의 지문: " + string.Join(" 또는 ", cands.Select(Fingerprint).ToArray());
                return "활성화 증표의 서명이 이 프로그램의 서명 키(지문 " + Fingerprint(pub) + ")와 맞지 않습니다. ("
                    + where + ") 사이트(서버)의 서명 키와 이 프로그램의 서명 키가 같은지 관리자에게 확인하세요.";
            }
            string[] f = Encoding.UTF8.GetString(payload).Split('|');
            // At least four fields are required, although only the first three are checked.
            if (f.Length < 4 || f[0] != "SMA1") return "지원하지 않는 활성화 증표입니다.";
            // The licence id must match exactly (ordinal and case-sensitive). Machine codes are
            // compared after NormHwid, so dashes, spaces and letter case do not matter.
            if (!string.Equals(f[1], licenseId, StringComparison.Ordinal))
                return "이 라이선스용 활성화 증표가 아닙니다.";
            if (NormHwid(f[2]) != NormHwid(machineCode))
                return "다른 PC 에서 받은 활성화 증표입니다. 이 PC 에서 다시 활성화하세요.";
            return null;
        }
        catch
        {
            return "활성화 증표를 읽을 수 없습니다.";
        }
    }

    // (공통) 현재 라이선스의 PC 등록(활성화) 상태 점검.
    // 등록이 필요(scope=ACT,N)하고 이 PC 에 유효한 증표가 없으면 안내 문구를 돌려준다. 통과하면 null.
    public static string ActivationProblem(LicenseInfo li, string token, byte[] pub, string machineCode)
    {
        // Invalid licences and keys without an activation scope need no token. Here null means
        // there is nothing to report, not that a token was checked.
        if (li == null || !li.Valid || !IsActivation(li.Scope)) return null;
        string why = CheckActivation(token, pub, li.Id, machineCode);
        if (why == null) return null;
        int n = ActSeats(li.Scope);
        // The specific reason from CheckActivation is appended only when a token was supplied;
        // with no token, the plain instruction is enough.
        return "이 라이선스는 PC 등록(활성화)이 필요합니다 (최대 " + (n > 0 ? n.ToString() : "?")
            + "대). 도구 메뉴의 [이 PC 활성화]를 눌러 이 PC를 등록하세요."
            + (string.IsNullOrWhiteSpace(token) ? "" : " (" + why + ")");
    }

    // ----- 휴대(USB) 동작 누락 원인 안내 -----
    // PC 에 저장된 키가 어떤 성격인지(Registry/파일) + 현재 위치(이동식 드라이브?)를 알려 준다.
    public static string PortabilityNote(bool inReg, bool inFile, bool onRemovable, string scope)
    {
        // where is built from the two storage flags. The checks below run from specific scopes to
        // general storage cases and the first match wins, so an ACT key stored only in the
        // registry gets the activation note, not the removable-drive warning.
        string where = (inFile && inReg) ? "이 PC 레지스트리 + exe 옆 ShareMedic.lic 파일"
            : inFile ? "exe 옆 ShareMedic.lic 파일"
            : inReg ? "이 PC 레지스트리에만"
            : "저장되지 않음";
        string loc = "라이선스 저장 위치: " + where;
        if (scope == "PC")
            return loc + "\n※ PC 1대 전용 키라서 다른 PC 에서는 Pro 가 켜지지 않습니다. (정상)";
        if (IsActivation(scope))
            return loc + "\n※ PC 등록(활성화) 키입니다. exe/키를 옮겨도 PC 마다 [이 PC 활성화]가 필요합니다.";
        if (scope == "USB" || IsTicket(scope))
            return loc + (inFile
                ? "\n※ USB 전용 키입니다. 이 USB 안의 ShareMedic.exe 를 실행할 때만 Pro 이고, 다른 USB/PC 에 복사하면 무료판입니다. (정상)"
                : "\n※ USB 전용 키는 USB 안에 ShareMedic.lic 파일이 있어야 합니다. 키를 다시 적용하며 'exe와 같은 폴더에도 저장'을 체크하세요.");
        if (inFile)
            return loc + "\n※ ShareMedic.exe 와 ShareMedic.lic 를 함께 복사하면 다른 PC 에서도 Pro 로 동작합니다. (exe 만 복사하면 무료판)";
        if (inReg && onRemovable)
            return loc + "\n⚠ 지금 USB 에서 실행 중인데 키가 이 PC 에만 저장되어 있습니다. 이 USB 를 다른 PC 에 꽂으면 무료판(체험 3회)이 됩니다.\n   → [키 적용]을 다시 누르며 'exe와 같은 폴더에도 저장'을 체크하세요.";
        if (inReg)
            return loc + "\n※ exe 만 복사하면 다른 PC 에서는 무료판입니다. USB 로 들고 다니려면 키를 적용할 때 'exe와 같은 폴더에도 저장'을 체크하고, ShareMedic.lic 도 함께 복사하세요.";
        return loc;
    }

    // [관리자용] 서명 검증 실패 원인 진단
    public static string ExplainBadSignature(byte[] payload, byte[] sig, byte[] programPub)
    {
        // Builds a multi-line report: the program fingerprint first, then either a
        // damaged-signature note when RecoverCandidates returns nothing, or the candidate
        // fingerprints with steps for comparing them.
        string progFp = programPub != null ? Fingerprint(programPub) : "(없음)";
        List<byte[]> im = P256.RecoverCandidates(payload, sig);
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("이 키의 서명이 이 프로그램의 서명 키와 맞지 않습니다.");
        sb.AppendLine();
        sb.AppendLine("  이 프로그램의 서명 키 지문 : " + progFp);
        if (im.Count == 0)
        {
            sb.AppendLine("  이 키를 서명한 키의 지문   : 알 수 없음 (서명 부분이 깨져 있습니다)");
            sb.AppendLine();
            sb.AppendLine("→ 키 글자가 복사 중에 바뀌거나 잘렸을 가능성이 큽니다."
                + " 메일의 키를 처음부터 끝까지 다시 복사하거나, 첨부된 ShareMedic.lic 파일을 [파일에서 불러오기]로 적용하세요.");
        }
        else
        {
            sb.AppendLine("  이 키를 서명한 키의 지문   : " + string.Join("  또는  ", im.Select(Fingerprint).ToArray()) + "   (둘 중 하나)");
            sb.AppendLine();
            sb.AppendLine("→ 두 지문이 다르면 '다른 서명 키로 만든 키'이거나 키 내용이 바뀐 것입니다. 판별 방법:");
            sb.AppendLine("   ① 키를 발급한 KeyGen ① 탭(또는 사이트 관리자 [키 점검])에 표시된 '서명 키 지문'을 확인하세요.");
            sb.AppendLine("   ② 그 지문이 위의 '이 키를 서명한 키의 지문' 중 하나와 같다면,"
                + " 키는 정상이고 이 프로그램이 다른 서명 키로 만들어진 것입니다.");
            sb.AppendLine("      → KeyGen ① [배포용 ZIP 만들기]로 만든 프로그램(또는 사이트에서 받은 최신 프로그램)을 사용하세요."
                + " 시험용(데모) 프로그램은 시험용 키만 받습니다.");
            sb.AppendLine("   ③ 어느 지문과도 다르다면 키 글자가 바뀌었을 가능성이 큽니다."
                + " 메일의 키를 다시 복사하거나 ShareMedic.lic 파일을 불러오세요.");
        }
        // TrimEnd removes the final line break left by AppendLine.
        return sb.ToString().TrimEnd();
    }

    // 서버 응답 파싱: 첫 줄 OK / ERR 코드 / 메시지줄들.
    // 예: "OK\nSMA1-...\n등록되었습니다." 또는 "ERR\nSEATS_FULL\n등록 가능한 PC 수를 넘었습니다. ..."
    public class ActReply
    {
        /// <summary>
        /// Ok is set only on a well-formed success. Token, Code and Message start empty, so callers
        /// can read them without null checks.
        /// </summary>
        public bool Ok;
        public string Token = "";
        public string Code = "";
        public string Message = "";
    }

    public static ActReply ParseActReply(string text)
    {
        ActReply r = new ActReply();
        if (string.IsNullOrEmpty(text)) { r.Code = "EMPTY"; r.Message = "서버 응답이 비어 있습니다."; return r; }
        // Carriage returns are removed first, so CRLF and LF replies split the same way.
        string[] lines = text.Replace("\r", "").Split('\n');
        string head = lines[0].Trim();
        // Success needs "OK" on the first line and a token starting with "SMA1-" on the second;
        // any other OK reply falls through to FORMAT. The token is not verified here; that is left
        // to CheckActivation.
        if (head == "OK" && lines.Length >= 2 && lines[1].Trim().StartsWith("SMA1-"))
        {
            r.Ok = true;
            r.Token = lines[1].Trim();
            return r;
        }
        if (head == "ERR")
        {
            r.Code = lines.Length > 1 ? lines[1].Trim() : "";
            // Every line from the third onward is joined with spaces into one message. For
            // example, "ERR\nSEATS_FULL\nA\nB" gives Code "SEATS_FULL" and Message "A B".
            r.Message = lines.Length > 2 ? string.Join(" ", lines.Skip(2).ToArray()).Trim() : "";
            // When the server sends no message, the code itself is shown.
            if (r.Message.Length == 0) r.Message = "등록하지 못했습니다. (" + r.Code + ")";
            return r;
        }
        r.Code = "FORMAT"; r.Message = "서버 응답을 이해하지 못했습니다. 사이트 주소가 맞는지, 사이트가 정상인지 확인하세요.";
        return r;
    }

    // 서버 오류 코드에 따른 안내(분류: 키/서버/일시)
    public static string ActAdvice(string code)
    {
        // Unknown codes, including EMPTY and FORMAT from ParseActReply, get an empty string, so
        // the result can be appended without a check.
        switch (code)
        {
            case "SEATS_FULL": return "사용하지 않는 PC가 있으면 판매처(관리자)에 자리 해제를 요청하세요.";
            case "BAD_KEY": return "키를 처음부터 끝까지 다시 복사해 [키 적용]부터 해 보세요.";
            case "RATE": return "잠시(약 1시간) 뒤 다시 시도하세요.";
            case "NOT_ACT": return "이 키는 활성화가 필요 없습니다. 키 적용만으로 Pro가 켜집니다.";
            case "BAD_HWID": return "프로그램을 최신 버전으로 업데이트한 뒤 다시 시도하세요.";
            default: return "";
        }
    }

    // 날짜 표시: yyyymmdd(int) -> yyyy-mm-dd
    public static string D(int yyyymmdd)
    {
        // Integer division and remainders split the digits. For example, 12345678 gives
        // "1234-56-78", and month and day are always padded to two digits.
        return (yyyymmdd / 10000) + "-" + ((yyyymmdd / 100) % 100).ToString("00") + "-" + (yyyymmdd % 100).ToString("00");
    }
}
