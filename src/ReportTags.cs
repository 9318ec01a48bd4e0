using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

// 진단 리포트에서 "어떤 작업에서 무슨 오류가 났는지"만 뽑아 두는 순수 로직.
// WinForms/Windows/네트워크에 닿지 않는다.
static class ReportTags
{
    // 리포트에 태그로 남길 오류 코드.
    static readonly HashSet<int> Known = new HashSet<int> {
        5, 53, 64, 67, 86, 1203, 1208, 1219, 1231, 1272, 1326,
        1327, 1328, 1329, 1330, 1331, 1355, 1385, 1909
    };

    // ------------------------------------------------------------------
    // 오류 코드: 'CMDKEY 실패 (86)' 처럼 괄호 안의 숫자, '오류 1272', '1060 = 0x…' 형식만 인정한다.
    // 'PowerShell v5.1 이상 / 빌드 22621 이상' 같은 평범한 숫자에는 반응하지 않는다(리포트의 오탐 방지).
    // ------------------------------------------------------------------
    public static List<int> ErrorCodes(string log)
    {
        var set = new SortedSet<int>();
        if (string.IsNullOrEmpty(log)) return new List<int>(set);
        foreach (Match m in Regex.Matches(log, @"\((\d{1,5})\b|오류\s*(\d{1,5})\b|\b(\d{1,5})\s*=\s*0x"))
        {
            string v = m.Groups[1].Success ? m.Groups[1].Value : (m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            int c;
            if (int.TryParse(v, out c) && Known.Contains(c)) set.Add(c);
        }
        // 16진 코드: '0x8007xxxx' 형태는 아래 4자리를 Win32 코드로 판정한다.
        foreach (Match m in Regex.Matches(log, @"0x8007([0-9A-Fa-f]{4})\b"))
        {
            int c = Convert.ToInt32(m.Groups[1].Value, 16);
            if (Known.Contains(c)) set.Add(c);
        }
        return new List<int>(set);
    }

    // ------------------------------------------------------------------
    // 작업: 로그에 찍히는 섹션 제목과 시작 문구로 알아본다.
    // ------------------------------------------------------------------
    public static List<string> Features(string log)
    {
        var f = new List<string>();
        string s = log ?? string.Empty;
        if (s.Contains("──── 연결 점검") || s.Contains("연결하기") && s.Contains("접속 시험")) f.Add("connect");
        if (s.Contains("──── 네트워크 PC 찾기")) f.Add("scan");
        if (s.Contains("공유 만들기 시작")) f.Add("share");
        if (s.Contains("업데이트 후 공유 복구") || s.Contains("[3. 복구 시도")) f.Add("repair");
        if (s.Contains("──── 진단 시작")) f.Add("diag");
        return f;
    }

    // ------------------------------------------------------------------
    // 결과: 흐름 문구로 판정한다. 되돌림이 실패보다, 실패가 성공보다 앞선다.
    // ------------------------------------------------------------------
    public static string Outcome(string log)
    {
        string s = log ?? string.Empty;
        if (s.Contains("원래대로 되돌립니다 ────") || s.Contains("원래대로 되돌렸습니다")) return "rolledback";
        if (s.Contains("자동 복구로 해결되지 않았습니다") || s.Contains("공유 만들기 종료 · 판정=failed")
            || s.Contains("✖ 접속 실패") || s.Contains("접속 시험 실패")) return "failed";
        if (s.Contains("✔ 복구 완료") || s.Contains("접속 시험 성공") || s.Contains("공유 만들기 종료 · 판정=ok")) return "ok";
        return "unknown";
    }

    // ------------------------------------------------------------------
    // Windows 빌드/에디션: 요약의 '빌드' 뒤 숫자와 '에디션' 뒤 영숫자 낱말.
    // ------------------------------------------------------------------
    public static void WindowsInfo(string summary, out string build, out string edition)
    {
        build = string.Empty;
        edition = string.Empty;
        Match mb = Regex.Match(summary ?? string.Empty, @"빌드\s*(\d{4,6})");
        if (mb.Success) build = mb.Groups[1].Value;
        Match me = Regex.Match(summary ?? string.Empty, @"에디션\s*([A-Za-z0-9]+)");
        if (me.Success) edition = me.Groups[1].Value;
    }

    // 화면/전송용 한 줄: '공유 만들기 되돌림 · 오류 64 · Win 26200' — 개인정보가 없는 코드만.
    public static string Situation(IList<string> features, string outcome, IList<int> codes, string build, string edition)
    {
        var names = new Dictionary<string, string> {
            {"connect","연결하기"},{"scan","PC 찾기"},{"share","공유 만들기"},{"repair","업데이트 후 복구"},{"diag","진단"}};
        var fs = new List<string>();
        foreach (string k in features ?? new List<string>())
        {
            string v; fs.Add(names.TryGetValue(k, out v) ? v : k);
        }
        string res = outcome == "rolledback" ? "되돌림" : outcome == "failed" ? "실패" : outcome == "ok" ? "성공" : string.Empty;
        string baseWork = (fs.Count > 0 ? string.Join("/", fs.ToArray()) : "기록 없음") + (res.Length > 0 ? " " + res : string.Empty);
        if (codes != null && codes.Count > 0) baseWork += " · 오류 " + string.Join(", ", codes.Select(c => c.ToString()).ToArray());
        if (build.Length > 0) baseWork += " · Win " + build + (edition.Length > 0 ? " " + edition : string.Empty);
        return baseWork;
    }

    // 태그 문자열: 'E64,F:share,O:rolledback,B:26200,ED:ProN' 처럼 쉼표로 잇는다.
    public static string TagString(IList<string> features, string outcome, IList<int> codes, string build, string edition)
    {
        var tags = new List<string>();
        foreach (int c in codes ?? new List<int>()) tags.Add("E" + c);
        foreach (string f in features ?? new List<string>()) tags.Add("F:" + f);
        if (outcome != "unknown" && !string.IsNullOrEmpty(outcome)) tags.Add("O:" + outcome);
        if (build.Length > 0) tags.Add("B:" + build);
        if (edition.Length > 0) tags.Add("ED:" + edition);
        return string.Join(",", tags.ToArray());
    }
}
