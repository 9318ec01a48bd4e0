/*
 * Guesses whether this PC is the one that shares folders or the one that connects to another PC's
 * share. Infer weighs the number of shares, whether the peer-request listener is on and which
 * jobs the log shows, and says why. Lines lays the same measurements out for the error report.
 * The caller reads the log, the share list and the services; nothing here touches the system.
 */
using System.Collections.Generic;

/// <summary>
/// 이 PC 의 역할 추정 — '공유하는 PC'(공유폴더가 있는 PC) 인가, '접속하는 PC' 인가.
/// </summary>
internal static class RoleHint
{
    public const string Sharing = "공유하는 PC";
    public const string Connecting = "접속하는 PC";
    public const string Unknown = "알 수 없음";

    // 로그에 남는 작업 머리말 — 공유하는 쪽 작업과 접속하는 쪽 작업.
    static readonly string[] ShareMarks = { "──── 공유 폴더 만들기", "──── 공유 접속 진단", "다른 PC 의 요청 받기를 켰습니다" };
    static readonly string[] ConnectMarks = { "──── 연결하기:", "──── 연결 테스트:", "──── 다시 열기:", "──── 업데이트 후 공유 복구", "──── 상대 ShareMedic 에 요청 보내기:" };

    /// <summary>
    /// A running request listener decides at once. Otherwise shares or share jobs point to the
    /// sharing PC and connect jobs to the connecting PC; with signs of both, or none, the role is
    /// unknown.
    /// </summary>
    public static string Infer(string log, int shares, bool peerHostRunning, out string why)
    {
        if (peerHostRunning) { why = "다른 PC 의 요청 받기가 켜져 있음"; return Sharing; }
        int shareJobs = Count(log, ShareMarks), connectJobs = Count(log, ConnectMarks);
        bool shareSide = shares > 0 || shareJobs > 0;
        bool connectSide = connectJobs > 0;
        if (shareSide && !connectSide) { why = "공유폴더 " + shares + "개, 공유 작업 기록 " + shareJobs + "건"; return Sharing; }
        if (connectSide && !shareSide) { why = "다른 PC 에 연결한 기록 " + connectJobs + "건, 공유폴더 없음"; return Connecting; }
        if (shareSide) { why = "공유폴더 " + shares + "개가 있지만 다른 PC 에 연결한 기록도 " + connectJobs + "건 있음"; return Unknown; }
        why = "공유폴더도 연결 기록도 없음";
        return Unknown;
    }

    /// <summary>보고서용 줄들. 값을 읽지 못한 항목(null)은 '알 수 없음'으로 적는다.</summary>
    public static List<string> Lines(string log, int? shares, bool? serverRunning, bool? guestEnabled, bool peerHostRunning,
        string anonHost, string anonResult)
    {
        string why;
        string role = Infer(log, shares ?? 0, peerHostRunning, out why);
        var l = new List<string>();
        l.Add("이 PC 의 역할(추정): " + role + " (" + why + ")");
        l.Add("  공유폴더: " + (shares.HasValue ? shares.Value + "개" : "알 수 없음"));
        l.Add("  Server 서비스: " + Tri(serverRunning, "실행 중", "중지"));
        l.Add("  Guest 계정: " + Tri(guestEnabled, "사용", "사용 안 함"));
        l.Add("  다른 PC 의 요청 받기: " + (peerHostRunning ? "켜짐" : "꺼짐"));
        l.Add("  계정 없이 접속한 마지막 시험: " + (string.IsNullOrEmpty(anonResult) ? "기록 없음"
            : (string.IsNullOrEmpty(anonHost) ? string.Empty : anonHost + " → ") + anonResult));
        return l;
    }

    static int Count(string log, string[] marks)
    {
        int n = 0;
        string t = log ?? string.Empty;
        foreach (string m in marks)
            for (int i = t.IndexOf(m, System.StringComparison.Ordinal); i >= 0; i = t.IndexOf(m, i + m.Length, System.StringComparison.Ordinal)) n++;
        return n;
    }

    static string Tri(bool? v, string yes, string no)
    {
        return v == true ? yes : (v == false ? no : "알 수 없음");
    }
}
