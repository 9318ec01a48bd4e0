/*
 * Supplies fixed Korean guidance for hosts that want other PCs to connect without a password: the
 * setup order, a checklist for when guests are still refused, and a one-line summary. It also
 * reads a connect error code to tell which side refused.
 */
using System.Collections.Generic;

/// <summary>
/// 공유하는 PC 쪽에서 게스트(비밀번호 없는) 접속을 받기 위한 안내.
/// </summary>
internal static class HostGuestGuide
{
    /// <summary>공유하는 PC 에서 게스트 접속을 허용하는 순서.</summary>
    public static List<string> Steps()
    {
        // The items form an ordered sequence, and item 2 refers back to item 1.
        return new List<string> {
            "공유하는 PC 에서 '암호로 보호된 공유'를 끕니다: 제어판 > 네트워크 및 공유 센터 > 고급 공유 설정 > '모든 네트워크' > '암호로 보호된 공유 끄기' > 변경 내용 저장 (Windows 11: 설정 > 네트워크 및 인터넷 > 고급 네트워크 설정 > 고급 공유 설정).",
            "Guest 계정을 켭니다: Pro/Enterprise 는 컴퓨터 관리(compmgmt.msc) > 로컬 사용자 및 그룹 > 사용자 > Guest > 속성 > '계정 사용 안 함' 해제. Home 에는 이 화면이 없으니 관리자 권한 명령 프롬프트에서  net user guest /active:yes  를 실행합니다. Guest 의 암호는 비워 둡니다(1)이 저장되지 않으면 Guest 암호를 비운 뒤 1)을 다시 하세요).",
            "공유 폴더의 공유 권한과 보안(NTFS) 권한에 Everyone(또는 Guest)이 있어야 합니다. ShareMedic [공유 폴더 만들기]는 Everyone 으로 설정합니다. 폴더 권한이 Users 그룹뿐이면 계정이 없는 PC 는 Guest 로 들어와 거절됩니다."
        };
    }

    /// <summary>게스트를 켰는데도 거절되는 경우의 확인 순서.</summary>
    public static List<string> StepsGuestOnButRefused()
    {
        return new List<string> {
            "'암호로 보호된 공유'가 켜져 있는지 확인합니다: 제어판 > 네트워크 및 공유 센터 > 고급 공유 설정 > '모든 네트워크' > '암호로 보호된 공유 끄기' > 변경 내용 저장. 기능 업데이트 뒤 다시 켜지는 경우가 있습니다.",
            "Pro/Enterprise 는 로컬 보안 정책(secpol.msc) > 로컬 정책 > 사용자 권한 할당 > '네트워크에서 이 컴퓨터에 대한 액세스 거부'에 Guest 가 들어 있으면 제거합니다(Guest 가 이 목록에 있으면 게스트는 네트워크로 들어올 수 없습니다). Home 에는 이 화면이 없습니다.",
            "Guest 계정의 암호가 비어 있는지 확인합니다(컴퓨터 관리 > 로컬 사용자 및 그룹 > 사용자 > Guest > 암호 설정에서 비워 둠). 공유 폴더의 공유 권한과 보안(NTFS) 권한에 Everyone(또는 Guest)이 있는지도 확인하세요."
        };
    }

    public static string OneLine()
    {
        return "공유하는 PC 에서 ShareMedic 의 [게스트 접속 허용 (한 번에)]을 누르면(또는 Guest 계정을 켜고 암호로 보호된 공유를 끄면) 접속하는 PC 를 바꾸지 않아도 비밀번호 없이 접속됩니다.";
    }

    /// <summary>오류 코드로 어느 쪽이 거절했는지 구분</summary>
    public static string WhoRefused(int rc)
    {
        // 1272 is read as this PC's own policy blocking the guest connection. 5, 86 and 1326 are
        // read as the other side refusing. Any other code returns "", so the caller can leave the
        // line out.
        if (rc == 1272)
            return "상대는 비밀번호 없는(게스트) 접속을 받아 주었지만 이 PC 의 정책이 막았습니다(오류 1272).";
        if (rc == 5 || rc == 86 || rc == 1326)
            return "상대가 비밀번호 없는(게스트) 접속을 내주지 않아 거절된 것입니다(오류 " + rc + "). 이 PC 가 게스트를 막고 있었다면 1272 가 나옵니다.";
        return "";
    }
}
