/*
 * Tracks prepaid use tickets kept on a USB stick: one signed line records how many tickets were
 * used, the latest time seen and the per-PC 24-hour sessions. Parse reads and verifies that line
 * with a key derived from the licence id and the stick's code, Merge joins two copies, and Decide
 * judges the current run from the record plus separately kept backup values without writing
 * anything. After a confirmed use the caller builds the new record with Consume and writes it with
 * Serialize, and Touch moves the last-seen time forward from time to time. Decide and Consume
 * always take the larger of record and backup values, so rolling back only one of them does not
 * lower the used count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>횟수권 세션 — 한 PC 에서 24시간 사용을 시작한 기록.</summary>
class TicketSession {
    public long Start;             // 세션 시작 시각(유닉스 초)
    public string Pc = string.Empty;  // PC 식별 태그(8글자 hex) — 원본은 저장하지 않음
}
class TicketRecord {
    public string LicId = string.Empty;
    /// <summary>
    /// Merge and Consume both build this from maxima, so a value coming out of them is never below
    /// either input.
    /// </summary>
    public int Consumed;
    public long LastSeen;          // 기록된 가장 늦은 시각(역행 검사용)
    public List<TicketSession> Sessions = new List<TicketSession>();
}
static class TicketLogic {
    public const int WindowSec = 24 * 60 * 60;   // 1회 = 1 PC · 24시간
    public const int DaySeconds = WindowSec;     // 차감 안내의 사용 기한 = 시작부터 세션 한 번(24시간)
    public const int ClockSlackSec = 5 * 60;     // 시각 오차 허용(5분) — 이보다 크게 과거면 역행으로 본다
    public const int TouchSec = 10 * 60;         // LastSeen 갱신 간격
    /// <summary>
    /// Both Merge and Consume keep at most 60 sessions by removing entries from the front, which
    /// bounds the length of the serialized line.
    /// </summary>
    public const int MaxSessions = 60;
    public const string Tag = "#USE1";

    /// <summary>PC 식별 태그 — 하드웨어 원본값은 저장하지 않는다(저장하는 것은 단방향 태그뿐).</summary>
    public static string PcTag(string machineCode, string licId) {
        // Hashes a fixed prefix, the licence id and the machine code, then keeps the first 4 bytes
        // as 8 lowercase hex characters; because the licence id is mixed in, the same PC gets
        // different tags under different licences.
        using (SHA256 s = SHA256.Create()) {
            byte[] h = s.ComputeHash(Encoding.UTF8.GetBytes("ShareMedicTicketPC|" + licId + "|" + machineCode));
            return BitConverter.ToString(h, 0, 4).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
    /// <summary>기록 서명: SHA256(라이선스|USB코드)를 키로 한 HMAC-SHA256 의 앞 8바이트.</summary>
    static string Mac(string licId, string usbCode, string body) {
        byte[] key;
        // The HMAC key is itself a SHA-256 of licence id and stick code, so a record copied to
        // another stick, or edited, no longer verifies; only the first 8 bytes, as 16 hex
        // characters, are kept.
        using (SHA256 s = SHA256.Create()) key = s.ComputeHash(Encoding.UTF8.GetBytes("ShareMedicTicket|v1|" + licId + "|" + usbCode));
        using (HMACSHA256 h = new HMACSHA256(key))
            return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(body)), 0, 8).Replace("-", string.Empty).ToLowerInvariant();
    }
    public static string Serialize(TicketRecord r, string usbCode) {
        List<string> ses = new List<string>();
        foreach (TicketSession s in r.Sessions) ses.Add(s.Pc + ":" + s.Start);
        // Layout: tag|licId|consumed|lastSeen|pc:start;pc:start|mac, where the mac covers
        // everything before the last bar. licId must not contain a bar, since Parse expects
        // exactly six bar-separated fields.
        string body = Tag + "|" + r.LicId + "|" + r.Consumed + "|" + r.LastSeen + "|" + string.Join(";", ses.ToArray());
        return body + "|" + Mac(r.LicId, usbCode, body);
    }
    /// <summary>usbCode 는 이 USB 의 코드여야 한다 — 기록 서명의 키가 된다. 서명이 맞지 않으면 problem 을 채우고 null 을 돌려준다.</summary>
    public static TicketRecord Parse(string text, string licId, string usbCode, out string problem) {
        problem = null;
        if (string.IsNullOrEmpty(text)) return null;
        // Lines without the tag are skipped, so the record can sit in a file with other text; the
        // first line for this licence decides the result.
        foreach (string line in text.Split('\n')) {
            string t = line.Trim();
            if (!t.StartsWith(Tag + "|", StringComparison.Ordinal)) continue;
            string[] p = t.Split('|');
            if (p.Length != 6) { problem = "횟수권 사용 기록의 형식이 올바르지 않습니다."; return null; }
            if (p[1] != licId) continue;        // 다른 라이선스용 기록 — 이 라이선스 기록이 없으면 처음부터로 본다
            // The mac is recomputed over the text up to the last bar, the same body that Serialize
            // signed, and compared without regard to case.
            string body = t.Substring(0, t.LastIndexOf('|'));
            if (!string.Equals(Mac(licId, usbCode, body), p[5], StringComparison.OrdinalIgnoreCase)) {
                problem = "횟수권 사용 기록이 변경되었거나 이 USB 의 기록이 아닙니다."; return null;
            }
            int consumed; long last;
            if (!int.TryParse(p[2], out consumed) || consumed < 0 || !long.TryParse(p[3], out last) || last < 0) {
                problem = "횟수권 사용 기록의 값이 올바르지 않습니다."; return null;
            }
            TicketRecord rec = new TicketRecord { LicId = licId, Consumed = consumed, LastSeen = last };
            // An empty sessions field means no sessions; otherwise every entry must be pc:start
            // with a non-empty tag, and one bad entry rejects the whole record.
            if (p[4].Length > 0)
                foreach (string s in p[4].Split(';')) {
                    string[] sp = s.Split(':'); long st;
                    if (sp.Length != 2 || sp[0].Length == 0 || !long.TryParse(sp[1], out st)) { problem = "횟수권 사용 기록의 세션 값이 올바르지 않습니다."; return null; }
                    rec.Sessions.Add(new TicketSession { Pc = sp[0], Start = st });
                }
            return rec;
        }
        // Having no line for this licence returns null with problem still null, which tells it
        // apart from a bad or foreign record.
        return null;
    }
    /// <summary>두 기록을 합친다 — 횟수와 시각은 큰 쪽, 세션은 합집합(중복 제거, 시작 시각 순, 최근 MaxSessions 개).</summary>
    public static TicketRecord Merge(TicketRecord a, TicketRecord b) {
        // Example: a with 3 used and b with 5 gives 5. Duplicates are exact pc:start pairs, and
        // sorting by start before trimming the front keeps the 60 latest sessions.
        if (a == null) return b; if (b == null) return a;
        TicketRecord m = new TicketRecord { LicId = a.LicId, Consumed = Math.Max(a.Consumed, b.Consumed), LastSeen = Math.Max(a.LastSeen, b.LastSeen) };
        HashSet<string> seen = new HashSet<string>();
        List<TicketSession> all = new List<TicketSession>();
        foreach (TicketSession s in a.Sessions.Concat(b.Sessions)) if (seen.Add(s.Pc + ":" + s.Start)) all.Add(s);
        all.Sort(delegate(TicketSession x, TicketSession y) { return x.Start.CompareTo(y.Start); });
        if (all.Count > MaxSessions) all.RemoveRange(0, all.Count - MaxSessions);
        m.Sessions = all;
        return m;
    }
    /// <summary>"횟수,마지막시각,PC시작" — 보조 값으로 저장하는 문자열.</summary>
    public static string MemFormat(int consumed, long lastSeen, long pcStart) { return consumed + "," + lastSeen + "," + pcStart; }
    /// <summary>
    /// Any malformed or negative part leaves all three at zero rather than partly set, so a bad
    /// backup value simply loses to the record in the maxima.
    /// </summary>
    public static void MemParse(string v, out int consumed, out long lastSeen, out long pcStart) {
        consumed = 0; lastSeen = 0; pcStart = 0;
        if (string.IsNullOrEmpty(v)) return;
        string[] p = v.Split(',');
        int c; long l, s;
        if (p.Length == 3 && int.TryParse(p[0], out c) && long.TryParse(p[1], out l) && long.TryParse(p[2], out s) && c >= 0 && l >= 0 && s >= 0) { consumed = c; lastSeen = l; pcStart = s; }
    }
    /// <summary>
    /// Splits a number packed as year*10000+month*100+day into zero-padded year-month-day text.
    /// </summary>
    static string Ymd(int y) { return string.Format("{0:0000}-{1:00}-{2:00}", y / 10000, (y / 100) % 100, y % 100); }

    /// <summary>
    /// Decide returns the first case that applies, in this order: Tampered, ClockBack, Active,
    /// Expired, Exhausted, NeedConsume.
    /// </summary>
    public enum Kind { Active, NeedConsume, Exhausted, Expired, ClockBack, Tampered }
    public class Decision {
        public Kind Kind;
        public int Total, Consumed, Remaining;
        public long ActiveUntil;          // Active 일 때 사용 기한(유닉스 초)
        public string Message = string.Empty;
    }

    /// <summary>실행 시 판정. 여기서는 아무것도 쓰지 않는다.
    /// 24시간 재사용은 PC(pcTag)마다 따로 본다.
    /// memConsumed/memLastSeen/memPcStart 는 USB 기록과 따로 보관한 보조 값 — 기록과 비교해 큰 쪽을 쓴다.</summary>
    public static Decision Decide(int total, int useUntilYmd, TicketRecord rec, bool tampered,
                                  int memConsumed, long memLastSeen, long memPcStart,
                                  string pcTag, long now, int todayYmd) {
        Decision d = new Decision { Total = total };
        // Taking the larger count means restoring an older record does not give tickets back:
        // record 2 used, backup 3, total 5 leaves 2 remaining.
        int consumed = Math.Max(rec != null ? rec.Consumed : 0, memConsumed);
        long last = Math.Max(rec != null ? rec.LastSeen : 0L, memLastSeen);
        d.Consumed = consumed;
        d.Remaining = Math.Max(0, total - consumed);
        // 기록이 변조되었고 쓸 수 있는 기록이 없으면 막는다
        if (tampered && rec == null) { d.Kind = Kind.Tampered; d.Message = TicketText.Tampered; return d; }
        // 시계가 마지막 기록 시각보다 과거면 막는다
        if (last > 0 && now + ClockSlackSec < last) {
            // The test above lets the clock lag up to 300 seconds: with last at 10,000, a now of
            // 9,699 or less blocks and 9,700 passes; last 0 skips the test.
            d.Kind = Kind.ClockBack;
            d.Message = "PC 시계가 이전 사용 시각보다 과거로 되어 있습니다. 시계를 바르게 맞춘 뒤 다시 시도하세요. (횟수권은 시계를 되돌려 쓸 수 없습니다)";
            return d;
        }
        // A tampered flag that still comes with a usable record does not block and falls through
        // to here. until holds the latest start of a live session on this PC, and 0 means none.
        long until = 0;
        // 이 PC 에서 시작한 지 24시간 안이면 사용 중이다(보조 값과 기록의 세션 중 가장 늦은 시작을 본다)
        if (memPcStart > 0 && now - memPcStart < WindowSec && now - memPcStart >= -ClockSlackSec) until = memPcStart;
        if (rec != null) foreach (TicketSession s in rec.Sessions)
            if (s.Pc == pcTag && now - s.Start < WindowSec && now - s.Start >= -ClockSlackSec && s.Start > until) until = s.Start;
        // An active session is checked before the deadline and the remaining count, so a session
        // already under way runs its full 24 hours even after the last ticket or the deadline.
        if (until > 0) {
            d.Kind = Kind.Active; d.ActiveUntil = until + WindowSec;
            d.Message = "횟수권 사용 중입니다.";
            return d;
        }
        // Days compare as packed integers, so the deadline day itself is still usable; zero or a
        // negative useUntilYmd means no deadline.
        if (useUntilYmd > 0 && todayYmd > useUntilYmd) {
            d.Kind = Kind.Expired; d.Message = TicketText.Expired(Ymd(useUntilYmd));
            return d;
        }
        if (d.Remaining <= 0) { d.Kind = Kind.Exhausted; d.Message = TicketText.Exhausted(total); return d; }
        d.Kind = Kind.NeedConsume;
        d.Message = "Pro 기능을 처음 쓸 때 횟수권 1회가 차감됩니다. (남은 " + d.Remaining + "회)";
        return d;
    }
    /// <summary>차감을 확정한 경우에만 호출한다. 기록과 보조 값 중 큰 횟수에 1을 더하고, 이 PC 의 새 세션을 더한다.</summary>
    public static TicketRecord Consume(TicketRecord rec, string licId, int memConsumed, string pcTag, long now) {
        // Counting on from the larger of record and backup keeps a stale record from reusing a
        // number, and LastSeen never moves back. The new session is appended last, so trimming to
        // 60 removes the entries at the front.
        TicketRecord r = new TicketRecord {
            LicId = licId,
            Consumed = Math.Max(rec != null ? rec.Consumed : 0, memConsumed) + 1,
            LastSeen = Math.Max(now, rec != null ? rec.LastSeen : 0L)
        };
        if (rec != null) r.Sessions.AddRange(rec.Sessions);
        r.Sessions.Add(new TicketSession { Pc = pcTag, Start = now });
        if (r.Sessions.Count > MaxSessions) r.Sessions.RemoveRange(0, r.Sessions.Count - MaxSessions);
        return r;
    }
    /// <summary>마지막 사용 시각 갱신 — 10분에 1회만. 갱신했으면 true.</summary>
    public static bool Touch(TicketRecord r, long now) {
        // With 600 seconds, a LastSeen of 1,000 is refreshed only from now 1,600 on; a clock
        // behind LastSeen also returns false, so LastSeen never moves backward.
        if (r == null || now - r.LastSeen < TouchSec) return false;
        r.LastSeen = now; return true;
    }
    /// <summary>
    /// The epoch seconds are added to the UTC origin and then converted to local time for display.
    /// </summary>
    public static DateTime ToLocal(long epoch) { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(epoch).ToLocalTime(); }
}
