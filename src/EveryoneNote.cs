/*
 * Builds the caution lines shown after a password-free (Everyone) share. The threshold for the
 * stricter build is a separate check.
 */
using System.Collections.Generic;

/// <summary>
/// '비밀번호 없이(Everyone)' 방식으로 공유했을 때 보여 줄 주의 문구.
/// </summary>
internal static class EveryoneNote
{
    public static string[] Lines(int thisBuild)
    {
        var list = new List<string>();
        list.Add("※ 이 공유는 '비밀번호 없음(Everyone)' 방식입니다. 계정이 없는 PC 가 비밀번호 없이 들어오려면 이 PC 에서 Guest 계정을 켜고 '암호로 보호된 공유'를 꺼야 합니다(한 번에: 아래 결과 창의 [게스트 접속 허용 (한 번에)] 또는 [고급 설정 > 도구 > 비밀번호 없는 공유 복구] > '이 PC 가 공유를 제공한다' > [게스트 접속 허용 (한 번에)]). 그렇지 않으면 접속하는 PC 가 이 PC 에 있는 계정과 같은 이름·같은 비밀번호의 계정이어야 하며, 다르면 '계정 또는 비밀번호가 올바르지 않음 1326' 오류가 납니다.");
        list.Add("※ 접속하는 PC 가 Windows 11 24H2 이상(빌드 26100~) Pro 이면 게스트 접속이 기본으로 막혀 있어(오류 1272), 그 PC 에서 [비밀번호 없는 공유 복구]를 한 번 실행해야 합니다. 이 PC 는 바꾸지 않아도 됩니다.");
        list.Add("※ 비밀번호를 쓰는 방법도 있습니다: [공유 폴더 만들기]에서 '비밀번호로 접속(공유 전용 계정)'을 고르면 접속하는 PC 에서 계정(예: 이 PC이름\\ShareUser)과 비밀번호를 입력해 연결됩니다. 비밀번호 없이 쓰려면 위의 Guest 설정을 하세요.");
        return list.ToArray();
    }

    /// <summary>빌드 26100(Windows 11 24H2) 이상인지 확인한다.</summary>
    public static bool IsStrictBuild(int build)
    {
        // Build 26100 itself counts as strict, and 26099 does not.
        return build >= ClientPolicy.Build24H2;
    }
}
