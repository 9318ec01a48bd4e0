/*
 * Holds the fixed messages and text builders for the prepaid ticket feature, used by the ticket
 * decisions and the dialogs around them. Every member only builds strings; numbers and deadline
 * text arrive already formatted.
 */
using System;

static class TicketText {
    public const string ClockBack = "PC 시계가 이전 사용 시각보다 과거로 되어 있습니다. 시계를 바르게 맞춘 뒤 다시 시도하세요. (횟수권은 시계를 되돌려 쓸 수 없습니다)";
    public const string Tampered = "횟수권 사용 기록을 확인할 수 없습니다(변경되었거나 손상됨). 구매처에 문의하세요.";
    public const string WriteFailed = "횟수권 사용 기록을 USB 에 쓰지 못했습니다. (USB 가 쓰기 금지이거나 분리되었을 수 있습니다)\n횟수는 차감하지 않았습니다. USB 를 확인한 뒤 다시 시도하세요.";

    public static string Expired(string deadline) { return "횟수권의 사용 기한(~" + deadline + ")이 지났습니다. 남은 횟수는 소멸되었습니다."; }
    public static string Exhausted(int total) { return "횟수권 " + total + "회를 모두 사용했습니다."; }

    /// <summary>차감 전 확인 문구 — 1회 = 1 PC · 24시간임을 본문에 담는다.</summary>
    public static string ConsumePrompt(string feature, string pcName, int remaining, string untilText, string deadline) {
        // The after-use count is shown as remaining minus one, so this prompt fits only when
        // remaining is at least 1; 3 displays as 3 → 2.
        return "'" + feature + "' 기능을 사용하려면 횟수권 1회를 사용합니다.\n\n"
             + "• 이 PC(" + pcName + ")에서 " + untilText + "까지 24시간 동안 Pro 기능을 모두 쓸 수 있습니다.\n"
             + "• 24시간 안에는 다시 차감되지 않습니다. 다른 PC 에서는 따로 1회가 차감됩니다.\n"
             + "• 남은 횟수: " + remaining + "회 → " + (remaining - 1) + "회\n"
             + "• 사용 기한: ~" + deadline + "\n\n사용할까요?";
    }
    public static string ApplyOk(int total, string deadline) {
        return "횟수권이 적용되었습니다 (총 " + total + "회, 사용 기한 ~" + deadline + "). Pro 기능을 처음 쓸 때 1회가 차감되며, 같은 PC 에서 24시간은 다시 차감되지 않습니다.";
    }
    /// <summary>사이드바 표시 줄.</summary>
    public static string SidebarIdle(int remaining) { return "횟수권  ·  남은 " + remaining + "회"; }
    public static string SidebarActive(string until) { return "Pro (횟수권)  ·  ~" + until; }
    public static string Status(int total, int consumed, string deadline, string sessionLine) {
        // Remaining is clamped at zero, so a used count above the total shows 0 left instead of a
        // negative number.
        return "에디션: 횟수권 (이 USB 전용)\n총 " + total + "회  ·  사용 " + consumed + "회  ·  남은 " + Math.Max(0, total - consumed) + "회\n사용 기한: ~" + deadline + "\n"
             + sessionLine + "\n※ 1회 = 같은 PC 에서 24시간. 처음 Pro 기능을 쓸 때 차감됩니다.";
    }
}
