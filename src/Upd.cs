/*
 * Builds, signs, parses and applies update descriptions. A description is a plain-text body of
 * key=value lines under the magic line, followed by a final "sig=" line holding the base64url
 * signature of the exact body bytes. Build and Sign produce it, and Parse verifies the signature
 * with P256 before it checks each field into an Info. After a download, CheckFile compares size
 * and SHA-256 with that Info, Allowed decides whether the current licence may install it, and Swap
 * replaces the executable using file moves. CompareVersion orders three-part version strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.IO;

// 서명된 업데이트 정보(P-256 서명)
static class Upd
{
    /// <summary>
    /// Must be the first non-empty line of every body, or Parse rejects it.
    /// </summary>
    public const string Magic = "SMU1";

    public class Info
    {
        /// <summary>
        /// Valid becomes true only after every check in Parse has passed. On failure, Error holds
        /// the reason and the other fields keep their defaults.
        /// </summary>
        public bool Valid;
        public string Version = "";
        public int Released;
        public string Sha256 = "";
        public int Size;
        public string Url = "";
        public bool FreeOk;
        public string Notes = "";
        public string Error = "";
    }

    // 서명용 본문(sig= 줄 없이, 끝에 \n까지)
    public static string Build(string version, int released, string sha256, int size,
        string url, bool freeOk, string notes)
    {
        // Field order and the trailing newline are fixed, because the signature covers these exact
        // bytes. The hash is upper-cased to match the form CheckFile compares. Line breaks in
        // notes are written as a literal \n, so the notes stay on one line until Parse restores
        // them.
        StringBuilder sb = new StringBuilder();
        sb.Append(Magic).Append('\n');
        sb.Append("version=").Append(version).Append('\n');
        sb.Append("released=").Append(released).Append('\n');
        sb.Append("sha256=").Append(sha256.ToUpperInvariant()).Append('\n');
        sb.Append("size=").Append(size).Append('\n');
        sb.Append("url=").Append(url).Append('\n');
        sb.Append("free=").Append(freeOk ? "1" : "0").Append('\n');
        sb.Append("notes=").Append((notes ?? "").Replace("\r", "").Replace("\n", "\\n")).Append('\n');
        return sb.ToString();
    }

    public static string Sign(byte[] priv, string body)
    {
        byte[] sig = P256.Sign(priv, Encoding.UTF8.GetBytes(body));
        // The body already ends with a newline, so the sig line starts a new line, and Parse
        // recovers the body by cutting at the last "sig=".
        return body + "sig=" + Lic.B64U(sig) + "\n";
    }

    // 파일 검증: 크기+SHA-256 대조. 실패하면 이유.
    public static string CheckFile(byte[] data, Info info)
    {
        // Size is checked first, before any hashing, and a null array fails the same way.
        if (data == null || data.Length != info.Size)
            return "파일 크기가 다릅니다.";
        var sha = new SHA256Managed().ComputeHash(data);
        // Removing the dashes from BitConverter's upper-case output gives the same form Parse
        // stores, so the comparison is an exact string match.
        string h = BitConverter.ToString(sha).Replace("-", "");
        return h == info.Sha256 ? null : "파일 해시가 다릅니다.";
    }

    // 파일 교체(이동만 사용): 현재 exe -> oldP, newP -> exe 자리
    public static string Swap(string exe, string newP, string oldP)
    {
        // Order matters. Any old backup is deleted first, with errors ignored, so that the running
        // exe can be moved to oldP before the new file takes its place. If that first move fails,
        // nothing has changed. If the second move fails, the backup is moved back. null means
        // success.
        try { if (File.Exists(oldP)) File.Delete(oldP); } catch { }
        try { File.Move(exe, oldP); }
        catch (Exception e) { return "기존 파일을 옮기지 못해 설치를 취소했습니다: " + e.Message; }
        try { File.Move(newP, exe); return null; }
        catch (Exception e)
        {
            try { File.Move(oldP, exe); } catch { } // 원복 시도
            return "새 파일을 넣지 못해 이전 버전을 그대로 두었습니다: " + e.Message;
        }
    }

    // Pro는 업데이트기한(UpdatesUntil) 이내 배포본만. 무료판은 free=1 만.
    public static bool Allowed(Info info, bool isPro, int updatesUntil, out string why)
    {
        // Pro users are limited only by the release date against the update deadline, compared as
        // plain integers; a release equal to updatesUntil is allowed, one greater is refused. Free
        // users are limited only by the free flag. why stays empty when the update is allowed.
        why = "";
        if (isPro)
        {
            if (info.Released <= updatesUntil) return true;
            why = "이 버전(v" + info.Version + ")은 " + info.Released + " 에 배포되었는데, 현재 Pro 업데이트 기간은 "
                + updatesUntil + " 까지입니다. 기간을 연장(갱신)한 뒤 설치할 수 있습니다. 지금 버전은 계속 사용할 수 있습니다.";
            return false;
        }
        if (info.FreeOk) return true;
        why = "이 버전은 Pro 사용자용 업데이트입니다. Pro 라이선스를 적용하면 설치할 수 있습니다. 지금 버전은 계속 사용할 수 있습니다.";
        return false;
    }

    static bool IsVersion(string v)
    {
        // Requires exactly three dot-separated groups of 1 to 3 digits. For example, "1.2.30"
        // passes, while "1.2" and "v1.2.3" fail.
        return Regex.IsMatch(v ?? "", @"^\d{1,3}\.\d{1,3}\.\d{1,3}$");
    }

    public static Info Parse(string text, byte[] pub)
    {
        Info u = new Info();
        try
        {
            if (string.IsNullOrEmpty(text)) { u.Error = "업데이트 정보가 비어 있습니다."; return u; }
            // 마지막 sig= 줄을 서명으로, 그 앞 전체(끝 \n 포함)를 본문으로
            int si = text.LastIndexOf("sig=", StringComparison.Ordinal);
            if (si < 0) { u.Error = "업데이트 정보에 서명이 없습니다."; return u; }
            string body = text.Substring(0, si);
            // Everything after the last "sig=" is the signature, and Trim removes the newline that
            // Sign added.
            string sigline = text.Substring(si + 4).Trim();
            if (pub == null) { u.Error = "이 프로그램에는 서명 공개키가 없어 업데이트를 확인할 수 없습니다."; return u; }
            byte[] sig = Lic.FromB64U(sigline);
            // The bytes verified are the text up to "sig=", including its final newline, exactly
            // as Build wrote them. Any edit to any line therefore fails here, before fields are
            // read.
            if (!P256.Verify(pub, Encoding.UTF8.GetBytes(body), sig))
            {
                var bad = P256.RecoverCandidates(Encoding.UTF8.GetBytes(body), sig);
                string det = bad.Count == 0 ? "서명 부분이 깨져 있습니다"
                    : "서명한 키의 지문: "
                      + string.Join(" 또는 ", bad.Select(Lic.Fingerprint).ToArray());
                u.Error = "업데이트 정보의 서명이 이 프로그램의 서명 키(지문 "
                    + Lic.Fingerprint(pub) + ")와 맞지 않습니다. (" + det + ") "
                    + "업데이트 파일을 만든 KeyGen 의 서명 키가 이 프로그램과 같은지 확인하세요.";
                return u;
            }
            // Empty entries are dropped, so blank lines are ignored. Lines without '=' or starting
            // with '=' are skipped, and a repeated key keeps its last value.
            var lines = body.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0 || lines[0].Trim() != Magic) { u.Error = "업데이트 정보 형식이 올바르지 않습니다."; return u; }
            Dictionary<string, string> kv = new Dictionary<string, string>();
            for (int i = 1; i < lines.Length; i++)
            {
                int eq = lines[i].IndexOf('=');
                if (eq <= 0) continue;
                // Only the key is trimmed; the value keeps its spaces and loses only a trailing
                // carriage return.
                kv[lines[i].Substring(0, eq).Trim()] = lines[i].Substring(eq + 1).TrimEnd('\r');
            }
            string v = kv.ContainsKey("version") ? kv["version"] : "";
            if (!IsVersion(v)) { u.Error = "버전 형식이 올바르지 않습니다."; return u; }
            int rel;
            // The release must parse as an integer within the fixed range in this check.
            if (!int.TryParse(kv.ContainsKey("released") ? kv["released"] : "", out rel) || rel < 20200101 || rel > 20991231)
            { u.Error = "배포일 형식이 올바르지 않습니다."; return u; }
            int sz;
            if (!int.TryParse(kv.ContainsKey("size") ? kv["size"] : "", out sz) || sz < 10000)
            { u.Error = "파일 크기 정보가 올바르지 않습니다."; return u; }
            // The hash is upper-cased before the 64-digit check, so lower-case input is accepted
            // and stored in the form CheckFile compares.
            string sha = (kv.ContainsKey("sha256") ? kv["sha256"] : "").ToUpperInvariant();
            if (!Regex.IsMatch(sha, "^[0-9A-F]{64}$")) { u.Error = "파일 해시 정보가 올바르지 않습니다."; return u; }
            string url = kv.ContainsKey("url") ? kv["url"] : "";
            if (!url.StartsWith("https://") && !url.StartsWith("http://")) { u.Error = "다운로드 주소가 올바르지 않습니다."; return u; }
            u.Version = v;
            u.Released = rel;
            u.Size = sz;
            u.Sha256 = sha;
            u.Url = url;
            // An update is free only when the value is exactly "1"; a missing field means not
            // free.
            u.FreeOk = (kv.ContainsKey("free") ? kv["free"] : "0") == "1";
            // Reverses the escaping done in Build.
            u.Notes = (kv.ContainsKey("notes") ? kv["notes"] : "").Replace("\\n", "\n");
            u.Valid = true;
        }
        catch (Exception e)
        {
            // Any exception, such as bad base64 from FromB64U, becomes an error message with Valid
            // left false.
            u.Error = "업데이트 정보를 읽지 못했습니다: " + e.Message;
        }
        return u;
    }

    // 버전 비교: 1.2.3 형식 3자리
    public static int CompareVersion(string a, string b)
    {
        // Null counts as "0", a missing part counts as 0, and only three parts are compared, so
        // "1.2" equals "1.2.0". The sign of the result gives the order: "1.10.0" against "1.9.5"
        // gives 10 − 9 = 1, so 1.10 sorts after 1.9.
        string[] pa = (a ?? "0").Split('.');
        string[] pb = (b ?? "0").Split('.');
        for (int i = 0; i < 3; i++)
        {
            int x = i < pa.Length ? SafeInt(pa[i]) : 0;
            int y = i < pb.Length ? SafeInt(pb[i]) : 0;
            if (x != y) return x - y;
        }
        return 0;
    }

    static int SafeInt(string s)
    {
        int n;
        // A non-numeric part counts as 0 instead of throwing.
        return int.TryParse(s, out n) ? n : 0;
    }
}
