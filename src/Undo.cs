/*
 * The change journal's model and its revert logic. An Entry is one setting ShareMedic changed: its
 * kind ("reg", "svc", "fw", "net", "acct", "right"), its target, the value before the first change,
 * the value after the last one and when that was. Load and Serialize turn the list into the UTF-8
 * text of changes.log and back, one entry per line. Record merges a change into a list, Revert
 * walks a list newest first through the caller's read and write callbacks and returns one Outcome
 * per entry, and Prune drops the entries that are back at their original value. A Session is the
 * same list for one running job, so a failed job can undo only its own changes and then correct
 * the journal. Nothing here touches the system itself; the callbacks do.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>
/// 변경 기록(되돌리기) — ShareMedic 이 바꾼 설정의 '바꾸기 전 값'을 적어 두고 되돌린다.
///
/// 원칙:
///   - 한 설정(종류 + 대상)에는 기록이 하나. 처음 바꾸기 전 값을 끝까지 지킨다.
///   - 되돌리기 전에 지금 값을 읽어, 그 뒤에 사용자가 직접 바꾼 값은 건드리지 않는다.
/// </summary>
static class Undo
{
    /// <summary>값이 없음(레지스트리 값 없음, 권한 항목 없음)을 뜻하는 표시.</summary>
    const string None = "<없음>";
    const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

    public class Entry
    {
        public string Kind = string.Empty;     // reg / svc / fw / net / acct / right
        public string Target = string.Empty;
        public string Before = string.Empty;   // 처음 바꾸기 전 값
        public string After = string.Empty;    // 마지막으로 바꾼 값
        public DateTime When;                  // 마지막으로 바꾼 시각(이 PC 의 현지 시각)
    }

    /// <summary>
    /// State is one of "restored", "skipped" (already at the original value), "changed" (changed
    /// by someone else since, left alone) or "failed". Detail is never null.
    /// </summary>
    public class Outcome
    {
        public Entry Entry;
        public string State = string.Empty;
        public string Detail = string.Empty;
    }

    /// <summary>
    /// The first line is a comment; each further line is
    /// time TAB kind TAB target TAB before TAB after, with %, TAB, CR and LF in a field written as
    /// %25, %09, %0D and %0A.
    /// </summary>
    public static string Serialize(List<Entry> entries)
    {
        var sb = new StringBuilder();
        sb.Append("# ShareMedic 변경 기록: 시각, 종류, 대상, 바꾸기 전 값, 바꾼 값\r\n");
        foreach (Entry e in entries)
            sb.Append(e.When.ToString(TimeFormat, CultureInfo.InvariantCulture) + "\t" + Esc(e.Kind) + "\t" + Esc(e.Target)
                      + "\t" + Esc(e.Before) + "\t" + Esc(e.After) + "\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Comment lines, blank lines and lines without exactly five fields are skipped. An unreadable
    /// time gives DateTime.MinValue, and the entry is still kept.
    /// </summary>
    public static List<Entry> Load(string text)
    {
        var list = new List<Entry>();
        foreach (string line in (text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            if (line.Length == 0 || line.StartsWith("#")) continue;
            string[] f = line.Split('\t');
            if (f.Length != 5) continue;
            DateTime when;
            if (!DateTime.TryParseExact(f[0], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out when)) when = DateTime.MinValue;
            list.Add(new Entry { When = when, Kind = Unesc(f[1]), Target = Unesc(f[2]), Before = Unesc(f[3]), After = Unesc(f[4]) });
        }
        return list;
    }

    /// <summary>
    /// A change to a setting already in the list keeps its original Before and takes the new After
    /// and time; when the setting comes back to its original value the entry is dropped. A change
    /// whose before and after are equal changes nothing and is not added.
    /// </summary>
    public static void Record(List<Entry> entries, string kind, string target, string before, string after)
    {
        before = before ?? string.Empty; after = after ?? string.Empty;
        Entry e = Find(entries, kind, target);
        if (e == null)
        {
            if (before != after) entries.Add(new Entry { Kind = kind, Target = target ?? string.Empty, Before = before, After = after, When = DateTime.Now });
            return;
        }
        e.After = after;
        e.When = DateTime.Now;
        if (e.Before == after) entries.Remove(e);
    }

    /// <summary>
    /// Walks the entries newest first. For each one the current value is read: at Before it is
    /// "skipped"; different from After it is "changed" and left alone unless force is true;
    /// otherwise, or when read returns null (the value could not be compared), Before is written
    /// and the entry is "restored". An exception from read or write makes it "failed". The list
    /// itself is not changed; Prune does that.
    /// </summary>
    public static List<Outcome> Revert(List<Entry> entries, Func<Entry, string> read, Action<Entry, string> write, bool force)
    {
        var results = new List<Outcome>();
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            Entry e = entries[i];
            var o = new Outcome { Entry = e };
            try
            {
                string now = read(e);
                if (now == e.Before) o.State = "skipped";
                else if (now != null && now != e.After && !force)
                {
                    o.State = "changed";
                    o.Detail = "지금 값 " + Show(e.Kind, now) + " - ShareMedic 이 바꾼 뒤 다시 바뀌어 그대로 둡니다";
                }
                else
                {
                    write(e, e.Before);
                    o.State = "restored";
                }
            }
            catch (Exception ex)
            {
                o.State = "failed";
                o.Detail = ex.Message ?? string.Empty;
            }
            results.Add(o);
        }
        return results;
    }

    /// <summary>지금 원래 값인 항목(복원, 이미 원래 값)을 지운다. 건너뛴 것과 실패한 것은 남겨 다음에 다시 시도한다.</summary>
    public static void Prune(List<Entry> entries, List<Outcome> results)
    {
        foreach (Outcome o in results)
            if (o.State == "restored" || o.State == "skipped") entries.Remove(o.Entry);
    }

    public static string Summary(List<Outcome> results)
    {
        return "되돌리기 결과: " + Counts(results);
    }

    /// <summary>
    /// For example "레지스트리 HKLM\SYSTEM\...\forceguest: 0 (바꾸기 전 1)".
    /// </summary>
    public static string Describe(Entry e)
    {
        string what;
        switch (e.Kind)
        {
            case "reg": what = "레지스트리 " + e.Target; break;
            case "svc": what = "서비스 " + e.Target + " 시작 유형"; break;
            case "fw": what = "방화벽 규칙 '" + e.Target + "'"; break;
            case "net": what = "네트워크 " + e.Target + " 의 유형"; break;
            case "acct": what = "계정 '" + e.Target + "'"; break;
            case "right": what = "사용자 권한 " + (e.Target == "SeDenyNetworkLogonRight" ? "'네트워크에서 이 컴퓨터에 대한 액세스 거부'" : e.Target); break;
            default: what = e.Kind + " " + e.Target; break;
        }
        return what + ": " + Show(e.Kind, e.After) + " (바꾸기 전 " + Show(e.Kind, e.Before) + ")";
    }

    /// <summary>
    /// A DWORD becomes "dword:" and the number, any other value "sz:" and its text, and a missing
    /// (null) value the "<없음>" marker. A DWORD is kept as the signed 32-bit number the registry
    /// hands back, so 0xFFFFFFFF is "dword:-1".
    /// </summary>
    public static string EncodeReg(object value, bool isText)
    {
        if (value == null) return None;
        if (isText)
        {
            string[] multi = value as string[];
            return "sz:" + (multi != null ? string.Join("\n", multi) : Convert.ToString(value, CultureInfo.InvariantCulture));
        }
        return "dword:" + unchecked((int)Convert.ToInt64(value, CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// False for the "<없음>" marker (and null): the value did not exist and is to be deleted.
    /// Text without a known prefix is taken as a string value.
    /// </summary>
    public static bool DecodeReg(string stored, out bool isText, out string raw)
    {
        isText = true; raw = null;
        if (stored == null || stored == None) return false;
        if (stored.StartsWith("dword:")) { isText = false; raw = stored.Substring(6); }
        else raw = stored.StartsWith("sz:") ? stored.Substring(3) : stored;
        return true;
    }

    /// <summary>
    /// 한 작업(스레드) 동안 바꾼 설정. 작업이 실패하면 이것만 되돌리고 변경 기록을 그 결과에 맞춘다.
    /// </summary>
    public class Session
    {
        readonly List<Entry> list = new List<Entry>();

        public int Count { get { return list.Count; } }

        public void Record(string kind, string target, string before, string after)
        {
            Undo.Record(list, kind, target, before, after);
        }

        /// <summary>
        /// The same comparison as the manual undo: a value changed again since is left alone.
        /// </summary>
        public List<Outcome> Rollback(Func<Entry, string> read, Action<Entry, string> write)
        {
            return Revert(list, read, write, false);
        }

        /// <summary>
        /// Each setting the rollback brought back to this session's Before (restored or skipped) is
        /// updated in the journal: dropped when that is also the journal's original value, else its
        /// After becomes that value. Changed and failed settings stay as the journal has them.
        /// </summary>
        public void ReconcileJournal(List<Entry> journal, List<Outcome> outcomes)
        {
            foreach (Outcome o in outcomes)
            {
                if (o.State != "restored" && o.State != "skipped") continue;
                Entry j = Find(journal, o.Entry.Kind, o.Entry.Target);
                if (j == null) continue;
                if (j.Before == o.Entry.Before) journal.Remove(j);
                else { j.After = o.Entry.Before; j.When = DateTime.Now; }
            }
        }

        public static string Summary(List<Outcome> results)
        {
            return "자동 되돌리기 결과: " + Counts(results);
        }
    }

    static string Counts(List<Outcome> r)
    {
        return "복원 " + r.Count(o => o.State == "restored") + "개 · 이미 원래 값 " + r.Count(o => o.State == "skipped")
             + "개 · 건너뜀 " + r.Count(o => o.State == "changed") + "개 · 실패 " + r.Count(o => o.State == "failed") + "개";
    }

    // 레지스트리 경로는 대소문자를 가리지 않으므로 대상은 대소문자 없이 비교한다.
    static Entry Find(List<Entry> entries, string kind, string target)
    {
        foreach (Entry e in entries)
            if (e.Kind == kind && string.Equals(e.Target, target ?? string.Empty, StringComparison.OrdinalIgnoreCase)) return e;
        return null;
    }

    // 기록된 값을 사람이 읽는 말로.
    static string Show(string kind, string v)
    {
        if (v == None) return "없음";
        switch (kind)
        {
            case "reg":
                bool isText; string raw;
                DecodeReg(v, out isText, out raw);
                return isText ? "\"" + raw + "\"" : raw;
            case "svc":
                // "2/Running" 처럼 시작 값/실행 상태.
                string[] p = v.Split('/');
                string start = p[0] == "2" ? "자동" : p[0] == "3" ? "수동" : p[0] == "4" ? "사용 안 함" : "?";
                return p.Length > 1 ? start + " · " + (p[1] == "Running" ? "실행 중" : "중지") : start;
            case "fw": return v == "True" ? "켜짐" : v == "False" ? "꺼짐" : v;
            case "net": return v == "0" ? "공용" : v == "1" ? "개인" : v == "2" ? "도메인" : v;
            case "acct": return v == "active" ? "사용" : v == "inactive" ? "사용 안 함" : v;
            case "right": return v.Length == 0 ? "(비어 있음)" : v;
        }
        return v;
    }

    static string Esc(string s)
    {
        return (s ?? string.Empty).Replace("%", "%25").Replace("\t", "%09").Replace("\r", "%0D").Replace("\n", "%0A");
    }

    static string Unesc(string s)
    {
        return s.Replace("%09", "\t").Replace("%0D", "\r").Replace("%0A", "\n").Replace("%25", "%");
    }
}
