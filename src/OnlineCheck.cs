/*
 * Builds the online licence-check request and checks the server's signed reply, turning it into a
 * verdict that blocks use only on an explicit revoked or replaced status. A caller creates a nonce
 * with NewNonce and sends it with Form, then passes the reply to Parse with the same nonce, the
 * licence id and a signature-check delegate; Block and BlockMessage act on the result. A verified
 * reply's raw token can be stored with CacheFormat and read back with CacheParse, and StatusLine
 * turns the remembered state into a one-line summary. Nothing here touches the network or files.
 */
using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// 온라인 라이선스 확인 — 서버에 키·장치·nonce·앱 버전을 보내고, 서버가 서명한 답을 해석한다.
///
/// 원칙:
///  - 서명이 맞지 않거나 형식이 틀린 답은 버린다(Reject). 버린 답은 어떤 기능도 막지 않는다.
///  - status 가 revoked / replaced 일 때만 사용을 제한할 수 있다.
///  - nonce 는 요청과 응답이 일치해야 하며, 응답 안의 시각이 48시간 넘게 벗어나면 버린다.
/// </summary>
static class OnlineCheck {
    public const string Path = "/license_check.php";
    /// <summary>
    /// 172800 seconds is 48 hours, applied in both directions, so a reply stamped up to two days
    /// ahead of or behind the local clock still passes.
    /// </summary>
    public const int SkewSec = 172800;

    /// <summary>쿼리에 넣는 무작위 nonce(hex 16자).</summary>
    public static string NewNonce(Random r) {
        StringBuilder sb = new StringBuilder();
        byte[] b = new byte[16];
        // The bytes come from the cryptographic generator; each byte gives only its low four bits,
        // which makes 16 hex characters carrying 64 random bits.
        using (RandomNumberGenerator g = RandomNumberGenerator.Create()) g.GetBytes(b);
        for (int i = 0; i < 16; i++) sb.Append("0123456789abcdef"[b[i] & 15]);
        return sb.ToString();
    }

    /// <summary>응답(SMC1-body.sig) 하나의 해석 결과.</summary>
    public class Verdict {
        public string Reject;                       // null 이면 확인된 응답 — 아래 필드를 쓴다
        public long At;
        public string Status = string.Empty;        // ok | unknown | replaced | revoked
        public string Note = string.Empty;
        public string Token = string.Empty;         // 검증된 원본(캐시에 저장할 값)
    }

    /// <summary>
    /// Checks run in order and each failure returns at once with only Reject set, so a rejected
    /// Verdict keeps an empty Status and Token. The signature is checked over the raw body bytes
    /// before any field is read, so every later check sees only signed data; the body is
    /// SMC1|status|licId|nonce|unixTime|note, and fields past the sixth are ignored.
    /// </summary>
    public static Verdict Parse(string token, byte[] pub, string licId, string nonce, long nowUnix,
                                Func<byte[], byte[], byte[], bool> verify) {
        Verdict r = new Verdict();
        try {
            if (string.IsNullOrWhiteSpace(token)) { r.Reject = "응답이 없습니다."; return r; }
            if (pub == null) { r.Reject = "공개키가 없어 응답을 확인할 수 없습니다."; return r; }
            string t = token.Trim();
            if (!t.StartsWith("SMC1-", StringComparison.Ordinal)) { r.Reject = "응답 형식이 올바르지 않습니다."; return r; }
            // The token shape is "SMC1-" then body.sig, both base64url; a missing dot or an extra
            // one rejects.
            string[] p = t.Substring(5).Split('.');
            if (p.Length != 2) { r.Reject = "응답 형식이 올바르지 않습니다."; return r; }
            // Decoding errors throw and land in the catch, which turns any exception into a
            // generic reject.
            byte[] body = Lic.FromB64U(p[0]), sig = Lic.FromB64U(p[1]);
            if (!verify(pub, body, sig)) { r.Reject = "응답의 서명이 이 프로그램의 서명 키와 맞지 않습니다."; return r; }
            string[] f = Encoding.UTF8.GetString(body).Split('|');
            if (f.Length < 6 || f[0] != "SMC1") { r.Reject = "지원하지 않는 응답입니다."; return r; }
            if (!string.Equals(f[2], licId, StringComparison.Ordinal)) { r.Reject = "이 라이선스에 대한 응답이 아닙니다."; return r; }
            // Requiring the nonce sent with this very request stops an older signed reply from
            // being replayed.
            if (!string.Equals(f[3], nonce, StringComparison.Ordinal)) { r.Reject = "요청과 맞지 않는 응답입니다(재사용된 응답일 수 있음)."; return r; }
            long at;
            // With now at 1,000,000, a stamp of 1,172,800 is exactly at the limit and passes,
            // while 1,172,801 rejects; an unparsable stamp also rejects.
            if (!long.TryParse(f[4], out at) || Math.Abs(nowUnix - at) > SkewSec) { r.Reject = "응답 시각이 맞지 않습니다."; return r; }
            if (f[1] != "ok" && f[1] != "revoked" && f[1] != "replaced" && f[1] != "unknown") { r.Reject = "알 수 없는 상태입니다."; return r; }
            r.Status = f[1]; r.Note = f[5]; r.At = at; r.Token = t;
            return r;
        } catch { r.Reject = "응답을 읽을 수 없습니다."; return r; }
    }

    /// <summary>기능 차단 여부 — revoked/replaced 만. 검증을 통과하지 못한 답(Reject)은 차단 근거가 아니다.</summary>
    public static bool Block(Verdict v) {
        // Null or rejected verdicts never block, so a missing, forged or stale reply leaves the
        // program usable; "ok" and "unknown" never block either.
        return v != null && v.Reject == null && (v.Status == "revoked" || v.Status == "replaced");
    }
    public static string BlockMessage(string status, string note) {
        // The note is added in parentheses only when present; statuses other than revoked and
        // replaced get empty text.
        string n = string.IsNullOrEmpty(note) ? string.Empty : "  (" + note + ")";
        if (status == "revoked")  return "이 라이선스는 취소되었습니다." + n + " 문의가 필요하면 license.example 으로 연락하세요.";
        if (status == "replaced") return "이 키는 재발급으로 대체되어 더 쓸 수 없습니다." + n + " 재발급받은 새 키를 적용하세요.";
        return string.Empty;
    }
    public static string StatusLine(string state, long lastOkUnix, long nowUnix) {
        if (state == "blocked") return "온라인 확인: 서버가 이 라이선스를 사용할 수 없게 했습니다.";
        if (state == "ok" && lastOkUnix > 0) {
            // Integer division floors to whole days, and Max turns a last-ok time in the future
            // into 0: 80,000 seconds ago shows today, 90,000 shows one day ago. An ok state
            // without a positive last-ok time falls through to the later lines.
            long days = Math.Max(0, (nowUnix - lastOkUnix) / 86400L);
            return "온라인 확인: 정상 (" + (days == 0 ? "오늘" : days + "일 전") + ")";
        }
        if (state == "offline") return "온라인 확인: 하지 못함 (인터넷이 없거나 서버가 응답하지 않음) - 계속 사용할 수 있습니다.";
        return "온라인 확인: 아직 하지 않았습니다.";
    }

    /// <summary>요청 쿼리(form 인코딩). null 인 값은 빈 문자열로 보낸다.</summary>
    public static string Form(string key, string dev, string ver, string nonce) {
        // Each value is escaped, so an '&' or '=' inside a key cannot split or add fields.
        return "key=" + Uri.EscapeDataString(key ?? string.Empty)
            + "&dev=" + Uri.EscapeDataString(dev ?? string.Empty)
            + "&ver=" + Uri.EscapeDataString(ver ?? string.Empty)
            + "&nonce=" + Uri.EscapeDataString(nonce ?? string.Empty);
    }

    public static string CacheFormat(string licId, string token) { return licId + "|" + token; }
    public static bool CacheParse(string v, out string licId, out string token) {
        licId = null; token = null;
        if (string.IsNullOrEmpty(v)) return false;
        // Splitting at the first bar means the licence id cannot contain a bar but the token may;
        // a leading bar fails with both outs null, while an empty token returns false with the
        // outs already assigned.
        int bar = v.IndexOf('|');
        if (bar <= 0) return false;
        licId = v.Substring(0, bar); token = v.Substring(bar + 1);
        return licId.Length > 0 && token.Length > 0;
    }
}
