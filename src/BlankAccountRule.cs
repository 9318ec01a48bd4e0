/*
 * Decides whether to warn that blank-password accounts cannot log on over the network, using the
 * account list and the LimitBlankPasswordUse value.
 */
using System.Collections.Generic;

/// <summary>
/// 빈 암호 계정의 네트워크 로그온 가능 여부 판단.
/// <c>LimitBlankPasswordUse</c> 가 <c>0</c> 이면 계정이 허용할 때 네트워크 로그온이 가능하다.
/// <c>1</c> 또는 값 없음이면 빈 암호 계정으로는 네트워크 로그온이 되지 않아
/// <see cref="NeedsWarning"/> 이 참이 된다.
/// </summary>
static class BlankAccountRule {
    /// <summary>
    /// 빈 암호 계정이 <paramref name="blankAccounts"/> 에 있고,
    /// <paramref name="limitBlankPasswordUse"/> 가 <c>0</c> 이 아니거나 값이 없으면 <c>true</c>.
    /// </summary>
    /// <param name="blankAccounts">비밀번호가 빈 계정 목록.</param>
    /// <param name="limitBlankPasswordUse">
    /// <c>...Control\Lsa\LimitBlankPasswordUse</c> 값. <c>1</c> = 빈 암호 계정의 네트워크
    /// 로그온 거부, <c>0</c> = 계정이 허용하면 가능, 값 없음 = 거부로 본다.
    /// </param>
    public static bool NeedsWarning(IList<string> blankAccounts, int? limitBlankPasswordUse) {
        // A null or empty list never warns. For ["a"], a value of null, 1 or 2 warns and only 0
        // does not.
        return blankAccounts != null && blankAccounts.Count > 0
               && (limitBlankPasswordUse == null || limitBlankPasswordUse.Value != 0);
    }
}
