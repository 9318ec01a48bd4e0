/*
 * Checks after a restart whether the settings ShareMedic changed before it really took effect.
 * BootTime works out when Windows started, Select picks from the change journal the entries made
 * before this boot that no earlier start has checked, and WaitingCount counts those still waiting
 * for a restart. Evaluate compares each picked entry with the value the caller reads now, and Text
 * and Title word the outcome, with the state of the last share (ShareCheck) when there is one.
 * FormatTime is the stored form of the last verified boot. The caller reads the journal, the
 * registry and the services.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>
/// 재부팅 후 반영 확인 — 재부팅 전에 바꾼 설정이 지금도 그 값인지 본다.
/// </summary>
internal static class PostReboot
{
    const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
    /// <summary>
    /// The boot time is computed from the uptime on every start, so two starts in one boot can
    /// differ by a few seconds; within this many seconds they count as the same boot.
    /// </summary>
    const int SameBootSlackSec = 60;

    /// <summary>State: "ok" 바꾼 값 그대로, "reverted" 바꾸기 전 값으로 돌아감, "changed" 다른 값, "unknown" 읽지 못함.</summary>
    public class Result
    {
        public Undo.Entry Entry;
        public string State = string.Empty;
        public string Now;                      // 지금 값(읽지 못했으면 null)
    }

    /// <summary>마지막으로 만든 공유의 지금 상태. 확인하지 못한 항목은 false 로 남는다.</summary>
    public class ShareCheck
    {
        public string Name = string.Empty;
        public string Address = string.Empty;   // \\IP\공유이름
        public bool Exists;
        public bool ServerRunning;
        public bool Port445;
    }

    public static DateTime BootTime(DateTime now, long uptimeMs)
    {
        return now.AddMilliseconds(-uptimeMs);
    }

    public static string FormatTime(DateTime t)
    {
        return t.ToString(TimeFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 확인할 기록: 이번 부팅 전에 바꿨고, 마지막으로 확인한 부팅 뒤에 바꿨고, days 일 안에 바꾼 것.
    /// 이번 부팅을 이미 확인했으면 없다.
    /// </summary>
    public static List<Undo.Entry> Select(List<Undo.Entry> entries, DateTime boot, string lastVerified, DateTime now, int days)
    {
        DateTime last;
        bool hasLast = DateTime.TryParseExact(lastVerified ?? string.Empty, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out last);
        if (hasLast && Math.Abs((boot - last).TotalSeconds) < SameBootSlackSec) return new List<Undo.Entry>();
        // Entries made before the last verified boot were already shown at that start.
        return entries.Where(e => e.When < boot && (!hasLast || e.When >= last) && (now - e.When).TotalDays <= days).ToList();
    }

    /// <summary>이번 부팅 뒤에 바꿔 아직 재부팅을 기다리는 기록 수.</summary>
    public static int WaitingCount(List<Undo.Entry> entries, DateTime boot, DateTime now)
    {
        return entries.Count(e => e.When >= boot && e.When <= now);
    }

    public static List<Result> Evaluate(List<Undo.Entry> targets, Func<Undo.Entry, string> read)
    {
        var results = new List<Result>();
        foreach (Undo.Entry e in targets)
        {
            var r = new Result { Entry = e };
            // A read that throws is treated like a value that could not be read.
            try { r.Now = read(e); } catch { r.Now = null; }
            if (r.Now == null) r.State = "unknown";
            else if (r.Now == e.After) r.State = "ok";
            else if (r.Now == e.Before) r.State = "reverted";
            else r.State = "changed";
            results.Add(r);
        }
        return results;
    }

    public static int Count(List<Result> results, string state)
    {
        return results.Count(r => r.State == state);
    }

    public static string Title(List<Result> results)
    {
        int bad = results.Count - Count(results, "ok");
        return bad == 0 ? "재부팅 후 반영 확인 - 모두 반영됨" : "재부팅 후 반영 확인 - 확인이 필요한 설정 " + bad + "개";
    }

    public static string Text(List<Result> results, ShareCheck share)
    {
        var sb = new StringBuilder();
        sb.AppendLine("[재부팅 후 반영 확인]");
        sb.AppendLine("재부팅 전에 ShareMedic 이 바꾼 설정 " + results.Count + "개를 지금 값과 비교했습니다.");
        sb.AppendLine();
        Section(sb, results, "ok", "✔ 반영됨", null);
        Section(sb, results, "reverted", "✖ 바꾸기 전 값으로 돌아감",
            "재부팅 뒤 원래 값으로 돌아갔습니다. 그룹 정책, 보안 프로그램 또는 Windows 업데이트가 되돌렸을 수 있습니다. 같은 설정을 다시 적용하고, 또 돌아가면 그 프로그램이나 정책을 확인하세요.");
        Section(sb, results, "changed", "• 다른 값으로 바뀜",
            "ShareMedic 이 바꾼 뒤 다른 값으로 바뀌었습니다. 직접 바꾸셨다면 그대로 두셔도 됩니다.");
        Section(sb, results, "unknown", "· 확인하지 못함",
            "지금 값을 읽지 못했습니다 (해당 네트워크가 연결되어 있지 않거나 항목을 찾지 못함).");
        if (share != null)
        {
            sb.AppendLine("[마지막으로 만든 공유]");
            sb.AppendLine("공유 '" + share.Name + "'" + (share.Address.Length > 0 ? "  (" + share.Address + ")" : string.Empty));
            sb.AppendLine((share.Exists ? "✔ 공유가 있습니다" : "✖ 공유가 없습니다 - [공유 폴더 만들기]로 다시 만드세요"));
            sb.AppendLine((share.ServerRunning ? "✔ Server 서비스 실행 중" : "✖ Server 서비스가 실행 중이 아닙니다 - 다른 PC 가 접속할 수 없습니다"));
            sb.AppendLine((share.Port445 ? "✔ 445 포트 열림 (이 PC)" : "✖ 445 포트가 열려 있지 않습니다 (이 PC)"));
        }
        return sb.ToString().TrimEnd();
    }

    static void Section(StringBuilder sb, List<Result> results, string state, string head, string note)
    {
        List<Result> part = results.Where(r => r.State == state).ToList();
        if (part.Count == 0) return;
        sb.AppendLine(head + " (" + part.Count + "개)");
        foreach (Result r in part)
            sb.AppendLine("  • " + Undo.Describe(r.Entry) + (state == "changed" ? "  → 지금 값 " + r.Now : string.Empty));
        if (note != null) sb.AppendLine("    " + note);
        sb.AppendLine();
    }
}
