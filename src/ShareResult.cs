/*
 * Turns the outcome of creating a share into a display model, and then into console text. Build
 * puts each step result in the done list or the failed list and merges two to-do lists without
 * duplicates. It adds an entry for a partial verdict or a closed port 445, then picks the level,
 * title and headline from the verdict and the to-do count. Text reads only a View that Build has
 * filled, so Build must run first, and the sections it prints depend on Level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// 공유 만들기 직후의 결과.
///
/// 결과값(Verdict)과 각 단계의 성공 여부로 결정합니다.
///
/// 원칙:
///   - 실패를 숨기지 않는다.  verdict 가 "failed" 이면 실패로 보여 주고 이유와 다음 행동을 적는다.
///   - 사용자가 이 PC에서 무엇을 해야 하는지가 맨 앞에 나와야 한다.
/// </summary>
internal static class ShareResult
{
    /// <summary>
    /// Build only ever assigns these three values to View.Level. Text compares Level against them
    /// to choose the leading symbol and which sections to print.
    /// </summary>
    public const string Done = "done";             // 완료
    public const string NeedsAction = "todo";      // 된 것은 있지만 사용자가 뭔가 해야 함
    public const string Fail = "fail";             // 실패

    public class View
    {
        public string Level = Done;
        public string Title = string.Empty;
        public string Headline = string.Empty;     // 한 줄 요약 (맨 위에 굵게)
        public List<string> ThisPcTodo = new List<string>();
        public List<string> OtherPcNotes = new List<string>();
        public List<string> DoneSteps = new List<string>();
        public List<string> FailedSteps = new List<string>();
        public string Address = string.Empty;      // \\이름\공유이름
        public string Account = string.Empty;
        public string DataSafety = string.Empty;   // "어떤 경우에도 폴더/파일은 손대지 않았다"
    }

    /// <param name="verdict">ShareLogic.Parse 의 Verdict ("ok" / "partial" / "failed")</param>
    /// <param name="extraTodo">단계 로그로는 못 정하는 것 (예: "445 포트가 막혀 있음")</param>
    /// <param name="otherNotes">다른 PC에서 알아둘 것</param>
    /// <param name="address">공유 주소</param>
    /// <param name="account">PC 이름\계정 (없으면 빈 값)</param>
    /// <param name="portOk">445 포트가 들어오는 방향으로 열려 있는가</param>
    public static View Build(string verdict, IList<ShareLogic.Step> steps, IList<string> todo,
        IList<string> extraTodo, IList<string> otherNotes, string address, string account, bool portOk)
    {
        var v = new View();
        v.Address = address ?? string.Empty;
        v.Account = account ?? string.Empty;

        // 1) 한 일 / 못 한 일
        foreach (var s in steps ?? new List<ShareLogic.Step>())
        {
            // Each step goes into exactly one list according to its Ok flag. Detail is read
            // without a null check, so every step's Detail must be non-null.
            if (s.Ok) v.DoneSteps.Add(s.Name + (s.Detail.Length > 0 ? " - " + s.Detail : string.Empty));
            else v.FailedSteps.Add(s.Name + (s.Detail.Length > 0 ? " - " + s.Detail : string.Empty));
        }

        // 2) 이 PC에서 할 일 (중복 제거, 순서 유지)
        var seen = new HashSet<string>();
        foreach (var t in todo ?? new List<string>())
        {
            if (string.IsNullOrWhiteSpace(t) || seen.Contains(t)) continue;
            seen.Add(t);
            v.ThisPcTodo.Add(t);
        }
        foreach (var t in extraTodo ?? new List<string>())
        {
            if (string.IsNullOrWhiteSpace(t) || seen.Contains(t)) continue;
            seen.Add(t);
            v.ThisPcTodo.Add(t);
        }
        // Other-PC notes are not de-duplicated; only blank ones are skipped.
        foreach (var n in otherNotes ?? new List<string>()) { if (!string.IsNullOrWhiteSpace(n)) v.OtherPcNotes.Add(n); }

        // 3) 결정
        if (verdict == "failed")
        {
            v.Level = Fail;
            v.Title = "공유 만들기 실패";
            v.Headline = "공유를 만들지 못했습니다. 다른 PC에서 접속할 수 없습니다.";
            v.DataSafety = "폴더와 그 안의 파일은 그대로입니다. 삭제하거나 옮기지 않았습니다. 다시 시도해도 안전합니다.";
            return v;
        }

        if (verdict == "partial")
        {
            // 일부만 된 상태를 '완료'로 보여 주면 안 된다
            if (!v.ThisPcTodo.Contains("공유는 만들어졌지만 이 PC에서 직접 접속 시험이 끝까지 확인되지 않았습니다."))
                v.ThisPcTodo.Insert(0, "공유는 만들어졌지만 이 PC에서 직접 접속 시험이 끝까지 확인되지 않았습니다.");
        }

        if (!portOk)
        {
            // 445 포트가 막혀 있으면 다른 PC가 접속할 수 없다
            if (!v.ThisPcTodo.Any(x => x.Contains("445")))
                v.ThisPcTodo.Add("이 PC가 445 포트를 열고 있지 않습니다. 다른 PC가 접속할 수 없습니다.");
        }

        // Every verdict other than failed reaches this point. Any to-do entry, including one added
        // above, gives NeedsAction. For example, a partial verdict with the port open and no other
        // items still yields one item and a headline saying 1 thing must be done. Only an empty
        // list gives Done.
        if (v.ThisPcTodo.Count > 0)
        {
            v.Level = NeedsAction;
            v.Title = "공유 만들기 완료 - 추가 작업이 필요합니다";
            v.Headline = "공유는 만들어졌지만, 아래 " + v.ThisPcTodo.Count + "가지를 해야 다른 PC에서 접속됩니다.";
        }
        else
        {
            v.Level = Done;
            v.Title = "공유 만들기 완료";
            v.Headline = "공유가 만들어졌고, 이 PC에서 접속 시험도 성공했습니다. 다른 PC에서 아래 주소로 접속하세요.";
        }

        v.DataSafety = "폴더와 파일은 그대로입니다. 이 공유를 끄려면 [도구 > 공유 해제하기]를 쓰세요 (폴더와 파일은 지워지지 않습니다).";
        return v;
    }

    /// <summary>콘솔 출력용 평문.</summary>
    public static string Text(View v)
    {
        var sb = new StringBuilder();
        // Any level other than Done or NeedsAction, which in practice means Fail, gets the cross
        // mark.
        sb.AppendLine((v.Level == Done ? "✔ " : v.Level == NeedsAction ? "⚠ " : "✖ ") + v.Title);
        sb.AppendLine(v.Headline);

        if (v.ThisPcTodo.Count > 0)
        {
            sb.AppendLine();
            // The to-do list is printed for a failed result too, but under a causes-and-fixes
            // heading instead of a task heading.
            sb.AppendLine(v.Level == Fail ? "▼ 원인과 해결" : "▼ 이 PC에서 해야 할 일");
            for (int i = 0; i < v.ThisPcTodo.Count; i++)
                sb.AppendLine("  " + (i + 1) + ") " + v.ThisPcTodo[i]);
        }
        // Failed steps are printed only for a failed result. For NeedsAction they stay in the View
        // but are not shown.
        if (v.FailedSteps.Count > 0 && v.Level == Fail)
        {
            sb.AppendLine();
            sb.AppendLine("▼ 실패한 단계");
            foreach (var x in v.FailedSteps) sb.AppendLine("  ✖ " + x);
        }
        // The address and account are printed only when the result is not a failure and an address
        // was given.
        if (v.Level != Fail && v.Address.Length > 0)
        {
            sb.AppendLine();
            sb.AppendLine("▼ 다른 PC에서 접속하는 주소");
            sb.AppendLine("  " + v.Address);
            if (v.Account.Length > 0) sb.AppendLine("  계정: " + v.Account);
        }
        if (v.OtherPcNotes.Count > 0 && v.Level != Fail)
        {
            sb.AppendLine();
            sb.AppendLine("▼ 접속하는 PC에서 알아둘 것");
            foreach (var x in v.OtherPcNotes) sb.AppendLine("  · " + x);
        }
        sb.AppendLine();
        sb.AppendLine("🛈 " + v.DataSafety);
        // TrimEnd removes the trailing newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}
