/*
 * Builds the text of an error report and handles it around sending. Redact masks identifiers,
 * FitLog drops leading log lines to meet a UTF-8 byte cap, and Build puts the header, the sections
 * and the log together under that cap. FileName, IsPendingName and SentName name the reports saved
 * for a later send. PackPending and UnpackPending add and remove the "#key=" lines at the top of
 * such a file. Interpret maps a server reply to "ok", "retry" or "server", and only "retry" is
 * kept as a file. FormEncode percent-encodes form fields in chunks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// 오류 보고서의 '내용'(문자열)을 만드는 순수 로직입니다. UI·파일 방문·네트워크와 섞이지 않아
/// 빌드(tools/build.ps1)에서 분리해 테스트합니다.
///
/// 보고서 포맷(.smr): 첫 줄 "[ShareMedic 오류 보고서]", 그 뒤 버전/만든 시각, [섹션] 들,
/// 마지막이 "[작업 기록]". 작업 기록이 가장 중요합니다(실제 명령과 그 결과 = 정답).
/// </summary>
static class ReportLogic
{
    public const string Header = "[ShareMedic 오류 보고서]";
    /// <summary>본문 바이트 상한(메모 400자 + 여유로 Base64 약 54KB. 서버는 PHP 기본 post_max_size 8MB 로 받음 -
    /// [v1.2.8] 64MB 상한은 정작 sendreport.php 가 그 대용량을 받기 전 판정할 방법이 없어 무의미했음).</summary>
    public const int MaxBytes = 380 * 1024;

    /// <summary>
    /// 개인정보 가림. 기본은 완전 자동(증표·메모·비밀번호)이고, maskUser 를 켜면 Windows 사용자명도 가립니다.
    /// 사용자명은 가렸을 때 명령어/경로가 못 알아볼 수 있어서 기본값으로 두지 않습니다(요청하신 대로 선택 적용).
    /// </summary>
    public static string Redact(string text, bool maskUser, string windowsUser)
    {
        // Null or empty input returns "" so callers never receive null.
        if (string.IsNullOrEmpty(text)) return "";
        string t = text;
        // 1) SMA1 증표 전체(본문 + 서명 끝단). 이 PC 의 '정체'이므로 절대 평문으로 남기지 않습니다.
        t = Regex.Replace(t, @"SMA1-[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+", "SMA1-(증표 가림)");
        // 구버전 라이선스 키·MAC 주소(MAC 은 존재하지 않지만, 로그에 같은 경로가 남아 있을 수 있어 방어)
        t = Regex.Replace(t, @"SM1-[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+", "SM1-(라이선스 키 가림)");
        t = Regex.Replace(t, @"SMC1-[A-Za-z0-9_\-]+\.[0-9A-Fa-f]{4}", "SMC1-(접속 코드 가림)");
        // 2) 명령에 직접 넣은 비밀번호('암호/password/passwd/pwd' 표기), 본문·이미지에 적힌 '비밀번호 :' 식.
        t = Regex.Replace(t, @"((?:비밀번호|암호|password|passwd|pwd|pw)\s*[:=：]\s*)[^\s,;|]+", "$1(가림)", RegexOptions.IgnoreCase);
        // 3) Windows 사용자명(선택). 예: C:\Users\사용자\... / net user "사용자".
        //    isolatedstorage 경로(C:\Users\<이름>\AppData\Local\IsolatedStorage\...)도 위 경로 패턴에 잡힙니다.
        string user = (windowsUser ?? "").Trim();
        // A name shorter than two characters is never masked, so a single letter is not replaced
        // across the whole text.
        if (maskUser && user.Length >= 2)
        {
            // Escaping makes dots or brackets in the name match literally.
            string esc = Regex.Escape(user);
            // The profile path is replaced first, then standalone occurrences. The lookarounds
            // skip the name inside longer words, so "kim" does not change "kimchi".
            t = Regex.Replace(t, @"(?i)([A-Za-z]:\\Users\\)" + esc + @"(?=[\\/\s]|$)", "$1사용자");
            t = Regex.Replace(t, @"(?i)(?<![\w])" + esc + @"(?![\w])", "사용자");
        }
        return t;
    }

    /// <summary>
    /// 작업 기록이 큰 용량을 넘으면 '앞쪽 줄'부터 줄 단위로 뺍니다(줄 중간을 자르지 않음).
    /// 왜 앞을 자르나: SMB 증상 PC 의 운영 로그는 reg add → ping → ping → ... 이 맨 뒤에 붙습니다.
    /// 로그는 append 방식이라 한 번의 일이 긴 줄이 되고, 뒤쪽 줄도 바이트 기준 자르기(Cut)로 잘라 UTF-8 이 깨집니다.
    /// </summary>
    public static string FitLog(string log, int maxBytes)
    {
        if (log == null) return "";
        Encoding u8 = Encoding.UTF8;
        // Text already within the cap is returned unchanged, including its CR/LF line ends.
        if (u8.GetByteCount(log) <= maxBytes) return log;
        // Line ends are normalized, so any trimmed output uses \n only.
        string[] lines = log.Replace("\r\n", "\n").Split('\n');
        int start = 0;
        long total = u8.GetByteCount(string.Join("\n", lines));
        // The loop always keeps at least the last line and aims 120 bytes under the cap to leave
        // room for the notice. For example, with a cap of 1000 and a 1500-byte log of 100-byte
        // lines, it drops 7 lines (1500 − 7×101 = 793 ≤ 880).
        while (start < lines.Length - 1 && total > maxBytes - 120)  // 앞줄 일부 빼기
        {
            total -= u8.GetByteCount(lines[start]) + 1;
            start++;
        }
        // The notice gives the number of dropped lines. If one remaining line is larger than the
        // cap by itself, the result still exceeds it.
        return "(작업 기록이 길어 앞쪽 " + start + "줄을 생략했습니다)\n" + string.Join("\n", lines, start, lines.Length - start);
    }

    /// <summary>
    /// 보고서 본문 내용. sections 는 차례대로 나열(예: "실행 단계", "진단"). logText 가 맨 뒤 섹션입니다.
    /// </summary>
    public static string Build(string version, DateTime made, IList<Section> sections, string logText, int maxBytes)
    {
        Encoding u8 = Encoding.UTF8;
        StringBuilder head = new StringBuilder();
        head.AppendLine(Header);
        head.AppendLine("프로그램: ShareMedic " + version + "    만든 시각: " + made.ToString("yyyy-MM-dd HH:mm:ss"));
        head.AppendLine();
        foreach (Section s in sections)
        {
            // Null sections and sections with a blank body are skipped entirely, including their
            // title.
            if (s == null || string.IsNullOrWhiteSpace(s.Body)) continue;
            head.AppendLine("[" + s.Title + "]");
            head.AppendLine(s.Body.TrimEnd());
            head.AppendLine();
        }
        string header = head.ToString();
        const string logCaption = "[작업 기록]\n";
        // 본문이 상한을 넘으면(시각·버전 들이 유효 바이트를 모두 먹어 작업 기록 몫이 0이 되어도) 앞쪽을 줄 단위로 먼저 줄입니다.
        int budget = maxBytes - u8.GetByteCount(header) - 60;
        // 머리말 자체가 상한을 넘으면(방어) 머리말의 앞쪽도 줄 단위로 줄 뒤 작업 기록 몫을 만듭니다.
        if (budget < 2000) { header = FitLog(header, maxBytes - 2100); budget = 2000; }
        // Even when the budget is small, the log gets at least 1000 bytes.
        string log = FitLog(logText ?? "", Math.Max(1000, budget));
        return header + logCaption + log.TrimEnd() + "\n";
    }

    public class Section
    {
        public string Title;
        public string Body;
        public Section(string t, string b) { Title = t; Body = b; }
    }

    /// <summary>보고서 파일(작업 폴더)의 이름 날짜. 초 단위 - 같은 시각 처리 중 충돌을 피합니다.</summary>
    public static string FileName(DateTime t) { return "오류보고서_" + t.ToString("yyyyMMdd_HHmmss") + ".smr"; }
    /// <summary>
    /// 이 프로그램이 만든 보고서 파일만 인정합니다(정확한 이름 형식). '오류보고서*.smr' 로우난 사용자 파일까지 보내지 않게 함.
    /// 작업 폴더는 원격 USB/네트워크 경로일 수 있어 시작 자동 전송이 그 파일을 건드릴 수 있으므로 형식을 엄격히 검사합니다.
    /// </summary>
    public static bool IsPendingName(string fileName)
    {
        // A null name becomes "" and fails the match. Any extra prefix or suffix also fails,
        // because the pattern is anchored at both ends.
        return Regex.IsMatch(fileName ?? "", @"^오류보고서_\d{8}_\d{6}\.smr$");
    }
    public static string SentName(string fileName) { return (fileName ?? "").Replace(".smr", ".sent"); }

    /// <summary>서버 응답(본문)을 해석합니다. 예: "OK\n성공했습니다" 또는 "ERR\nREASON\n메시지".</summary>
    public static string Interpret(string response, out string message, out string receiptId)
    {
        message = "";
        receiptId = "";
        // An empty reply is treated as a connection failure and classed "retry", so the report is
        // kept.
        if (string.IsNullOrWhiteSpace(response)) { message = "서버에 연결하지 못했습니다."; return "retry"; }
        string[] lines = response.Replace("\r", "").Split('\n');
        string first = lines[0].Trim();
        if (first == "OK")
        {
            // The line after "OK" is taken as the receipt id. When it is missing, the message
            // leaves out the number.
            receiptId = lines.Length > 1 ? lines[1].Trim() : "";
            message = "보고서를 보냈습니다." + (receiptId.Length > 0 ? " (접수번호 " + receiptId + ")" : "");
            return "ok";
        }
        // An "ERR" reply with fewer than three lines falls through to the unknown-reply case and
        // becomes "retry".
        if (first == "ERR" && lines.Length >= 3)
        {
            string reason = lines[1].Trim();
            message = lines[2].Trim();
            if (reason == "RATE" || reason == "SERVER") return "retry";   // 일시적. 저장해 두고 나중에 다시 보냅니다.
            return "server";                                              // ERROR/BAD/FORM. 그대로 파일로 남깁니다.
        }
        message = "서버 응답을 이해하지 못했습니다.";
        return "retry";
    }

    public static bool ShouldKeepAsFile(string kind) { return kind == "retry"; }

    /// <summary>작업 폴더에서 다시 보낼 보고서: 첫 줄 "#contact=연락처", 둘째 줄 "#note=메모". 나머지가 보고서 본문입니다.</summary>
    public static string PackPending(string contact, string note, string body)
    {
        return PackPending(contact, note, "", "", body);
    }
    public static string PackPending(string contact, string note, string situation, string tags, string body)
    {
        // OneLine turns CR and LF into spaces so each value fills exactly one line. Empty values still
        // write their key line.
        return "#contact=" + OneLine(contact) + "\n#note=" + OneLine(note) + "\n#situation=" + OneLine(situation) + "\n#tags=" + OneLine(tags) + "\n" + body;
    }
    static string OneLine(string s) { return (s ?? "").Replace("\n", " ").Replace("\r", " "); }

    /// <summary>
    /// Same as the full overload, with the situation and tag values discarded.
    /// </summary>
    public static void UnpackPending(string file, out string contact, out string note, out string body)
    {
        string sit, tg; UnpackPending(file, out contact, out note, out sit, out tg, out body);
    }
    public static void UnpackPending(string file, out string contact, out string note, out string situation, out string tags, out string body)
    {
        contact = ""; note = ""; situation = ""; tags = ""; body = file ?? "";
        string[] lines = body.Replace("\r\n", "\n").Split('\n');
        int i = 0;
        // Leading "#key=" lines are read in any order until the first other line. A repeated key
        // keeps its last value.
        while (i < lines.Length)
        {
            string ln = lines[i];
            if (ln.StartsWith("#contact=")) { contact = ln.Substring(9); }
            else if (ln.StartsWith("#note=")) { note = ln.Substring(6); }
            else if (ln.StartsWith("#situation=")) { situation = ln.Substring(11); }
            else if (ln.StartsWith("#tags=")) { tags = ln.Substring(6); }
            else break;
            i++;
        }
        // Everything from the first non-header line on is the body, rejoined with \n.
        body = string.Join("\n", lines, i, lines.Length - i);
    }
}

/// <summary>
/// POST 본문용 URL 인코딩(application/x-www-form-urlencoded). [v1.2.8] 로직 이관.
///
/// [버그 수정] .NET Framework 의 Uri.EscapeDataString 은 30,000바이트 초과 입력에서 UriFormatException 을 던집니다.
/// UI 에서는 본문이 보통 맨 끝 충돌 이력으로 잘리지만, 거기에 큰 직렬 번호/접속 자료가 들어 있으면 원문이 48KB 를 넘을 수 있어
/// 전송이 중간에 중단되고 작업 폴더에서 다시 보낼 파일도 남지 않았습니다.
///
/// [버그 수정 2] 조각을 16KB 로 나누면 바이트로는 30,000 이하라도 문자 15,000개를 넘을 수 있습니다. 전송은 Prepare()가 먼저 줄여 호출하지만,
/// 공개 함수가 규약을 지키지 않아도 예외 없이(서버 기준 32,768문자까지) 처리하도록 30,000으로 줄였습니다.
/// </summary>
static class FormEncode
{
    /// <summary>단일 문자열 인코딩(EscapeDataString 직호출 금지 - 30,000 제한 때문). 분할·재결합해도 결과 동일.</summary>
    public static string Encode(string s)
    {
        // Splits the input into chunks of at most 30,000 characters and escapes each one.
        // Concatenating the chunks gives the same text as escaping the whole string at once.
        if (string.IsNullOrEmpty(s)) return "";
        StringBuilder sb = new StringBuilder(s.Length * 2);
        int done = 0;
        while (done < s.Length)
        {
            int take = Math.Min(30000, s.Length - done);     // 바이트당 최대 3글자('%XX')라 출력은 90,000문자. 요청 본문 상한은 서버의 PHP post_max_size(기본 8MB).
            // Taking one character less keeps a surrogate pair in the same chunk, so the pair is
            // encoded as one four-byte UTF-8 sequence.
            if (done + take < s.Length && char.IsHighSurrogate(s[done + take - 1])) take--; // 서로대리쌍은 쪼개지 않음
            sb.Append(Uri.EscapeDataString(s.Substring(done, take)));
            done += take;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keys and values are encoded separately, and a null value becomes an empty string. Pairs
    /// appear in the dictionary's enumeration order, joined by "&amp;".
    /// </summary>
    public static string Build(IDictionary<string, string> fields)
    {
        List<string> parts = new List<string>();
        foreach (KeyValuePair<string, string> kv in fields)
            parts.Add(Encode(kv.Key) + "=" + Encode(kv.Value ?? ""));
        return string.Join("&", parts.ToArray());
    }
}
