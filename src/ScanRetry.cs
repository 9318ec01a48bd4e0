/*
 * Decides whether the addresses that did not answer the network scan are worth a second, slower
 * pass, and words the question. Eligible bounds the count, Recommend picks the default answer from
 * how many other PCs were found, EstimateSeconds predicts the pass from the same thread count and
 * waits that ScanSecondPass uses, and AskText is the dialog text. Nothing here probes the network.
 */
using System;

/// <summary>
/// 2차 검색(못 찾은 주소 다시 확인)의 판단과 문구.
/// </summary>
internal static class ScanRetry
{
    /// <summary>이보다 많은 주소는 다시 확인하지 않는다 (40초 안에 끝낼 수 없다).</summary>
    public const int MaxMissed = 1100;

    /// <summary>
    /// ScanSecondPass runs 32 threads, and an address that stays silent costs a 1200 ms ping plus
    /// two 1000 ms port tries; all threads share a 40-second budget plus 1.5 s to finish.
    /// </summary>
    const int Threads = 32;
    const double SilentSec = 3.2;
    const int BudgetSec = 42;

    public static bool Eligible(int missed)
    {
        return missed > 0 && missed <= MaxMissed;
    }

    /// <summary>이 PC 말고 찾은 PC 가 1대 이하이면 한 번 더 확인하기를 권한다.</summary>
    public static bool Recommend(int others)
    {
        return others <= 1;
    }

    public static int EstimateSeconds(int missed)
    {
        // Example: 254 missed addresses give 8 rounds of 32, about 26 seconds; 1100 are capped at
        // the 42-second budget.
        int rounds = (Math.Max(missed, 0) + Threads - 1) / Threads;
        return Math.Min(BudgetSec, (int)Math.Ceiling(rounds * SilentSec));
    }

    public static string AskText(int found, int others, int missed)
    {
        string head = "검색에서 " + found + "대를 찾았습니다 (이 PC 를 빼면 " + others + "대).\n" +
                      "응답이 없던 주소 " + missed + "개를 더 오래 기다리며 한 번 더 확인할 수 있습니다 (약 " + EstimateSeconds(missed) + "초).\n\n";
        if (Recommend(others))
            return head + "다른 PC 가 거의 검색되지 않았습니다. 찾는 PC 가 늦게 응답했을 수 있으니 한 번 더 확인하기를 권합니다.";
        return head + "찾는 PC 가 목록에 있으면 [여기까지]를 누르세요. 없으면 한 번 더 확인해 보세요.\n" +
                      "(나중에 [못 찾은 주소 다시 확인]으로도 할 수 있습니다)";
    }
}
