using System;
using System.Collections.Generic;
using System.Text;

// 관리자 권한 재실행의 순수 판단 로직. WinForms/Windows에 의존하지 않는다.
static class ElevateLogic
{
    // 재실행 ▶ 관리자가 되면 이 인수를 붙여 두 번 재실행하지 않도록 표시.
    public const string Flag = "--elevated";

    // 현재 권한과 받은 인수로 다음에 할 일을 정한다.
    public static string Decide(bool isAdmin, string[] args)
    {
        if (isAdmin) return "run";       // 관리자 ▶ 진단 진행
        return HasFlag(args) ? "stuck" : "relaunch"; // 이미 재실행됨인데도 승격 안 됨 ▶ 재실행 금지(무한 루프 방지)
    }

    public static bool HasFlag(string[] args)
    {
        if (args == null) return false;
        foreach (string a in args)
            if (string.Equals(a, Flag, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // 원래 인수 + Flag를 CreateProcess가 되읽는 규칙(공백·따옴표·백슬래시)으로 인코딩한다.
    public static string BuildArgs(string[] args)
    {
        List<string> parts = new List<string>();
        if (args != null)
            foreach (string a in args)
            {
                if (string.Equals(a, Flag, StringComparison.OrdinalIgnoreCase)) continue; // 중복 방지
                parts.Add(Quote(a));
            }
        parts.Add(Flag);
        return string.Join(" ", parts.ToArray());
    }

    // Windows 명령행 인코딩: CommandLineToArgvW가 되읽는 규칙.
    // 인수가 비었으면 "" / 공백·탭·따옴표가 없으면 그대로 / 따옴표 앞의 역슬래시는 두 배 / 끝 역슬래시도 두 배.
    public static string Quote(string a)
    {
        if (string.IsNullOrEmpty(a)) return "\"\"";
        if (a.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return a;
        StringBuilder sb = new StringBuilder("\"");
        int bs = 0;
        foreach (char c in a)
        {
            if (c == '\\') { bs++; continue; }
            if (c == '"') { sb.Append('\\', bs * 2 + 1); sb.Append('"'); bs = 0; continue; }
            sb.Append('\\', bs); bs = 0;
            sb.Append(c);
        }
        sb.Append('\\', bs * 2); // 닫는 따옴표 앞의 역슬래시도 두 배
        sb.Append('"');
        return sb.ToString();
    }

    // 관리자 실행(UAC 승격) 실패를 이유별로 나눈다.
    //   cancel   1223  사용자가 UAC 창에서 [아니요] — 다시 시도하면 된다(프로그램 문제 아님)
    //   notfound 2/3   재실행 때 이 실행 파일을 찾지 못함 — 원인은 네트워크 드라이브·압축 임시 폴더
    //   denied   5/740 관리자 재실행을 허용하지 않음(UAC 정책/SRP)
    //   other    그 밖
    public static string Classify(int nativeErrorCode)
    {
        switch (nativeErrorCode)
        {
            case 1223: return "cancel";
            case 2:
            case 3: return "notfound";
            case 5:
            case 740: return "denied";
            default: return "other";
        }
    }

    // 실행 파일이 놓인 곳의 종류 — 대화상자 안내를 그 위치에 맞게 쓰기 위해(이유를 일반화해 섞지 않는다).
    //   unc     \\서버\폴더\…   mapped  Z: 같은 네트워크 드라이브
    //   archive 압축 파일을 푼 임시 폴더(※ 관리자로 다시 띄우면 이 임시 폴더·파일이 없어질 수 있음)
    //   usb     이동식 드라이브  local   그 밖의 로컬 폴더(바탕화면 등)
    // driveIsX는 호출부가 채운다.
    public static string LocationKind(string exePath, bool driveIsNetwork, bool driveIsRemovable)
    {
        if (string.IsNullOrEmpty(exePath)) return "unknown";
        string p = exePath.Replace('/', '\\');
        if (p.StartsWith(@"\\")) return "unc";
        if (driveIsNetwork) return "mapped";
        string low = p.ToLowerInvariant();
        if (low.Contains(@"\appdata\local\temp\") || (low.Contains(@"\temp\")
            && (low.Contains(@"\rar$") || low.Contains(@"\7z") || low.Contains(@"\wz"))))
            return "archive";
        if (driveIsRemovable) return "usb";
        return "local";
    }

    // 각 이유에 맞는, 하나만 쓰는 안내(일반화/성급한 단정 금지).
    public static string Message(string kind, string locationKind)
    {
        switch (kind)
        {
            case "cancel":
                return "ShareMedic 은 Windows 설정(서비스, 방화벽, 레지스트리, 공유)을 바꾸기 때문에 관리자 권한이 필요합니다.\n\n방금 '사용자 계정 컨트롤' 창에서 [아니요]를 눌러 취소하셨습니다.\n\n[다시 시도]를 누르면 관리자 권한을 다시 요청합니다. 그 창에서 [예]를 누르세요.";
            case "notfound":
                return locationKind == "mapped" || locationKind == "unc"
                    ? "이 프로그램이 네트워크 드라이브(또는 네트워크 경로)에 있습니다. 관리자 권한으로 실행하면 그 드라이브를 볼 수 없어 파일을 찾지 못합니다.\n→ ShareMedic.exe 를 이 PC 의 폴더(예: 바탕화면)나 USB 로 복사한 뒤 실행하세요."
                    : locationKind == "archive"
                    ? "이 프로그램이 압축 파일 안이나 임시 폴더에서 실행되고 있습니다. 관리자 권한으로 다시 실행할 때 그 임시 파일이 사라져 있을 수 있습니다.\n→ 압축을 풀어 ShareMedic.exe 를 바탕화면 같은 폴더에 둔 뒤 실행하세요."
                    : "관리자 권한으로 다시 실행하려는 파일을 찾지 못했습니다.\n→ ShareMedic.exe 를 바탕화면 같은 일반 폴더에 두고 다시 실행하세요.";
            case "denied":
                return "관리자 권한으로 실행할 수 없는 위치이거나 보안 프로그램이 막았습니다.\n→ ShareMedic.exe 를 바탕화면 같은 일반 폴더에 두고, 마우스 오른쪽 버튼 → [관리자 권한으로 실행]으로 열어 보세요.\n→ 보안 프로그램(백신)이 실행을 막고 있다면 잠시 예외로 허용하세요.";
            case "stuck":
                return "관리자 권한으로 다시 실행했는데도 관리자 권한을 얻지 못했습니다.\n\n• 이 Windows 계정이 관리자 그룹이 아니거나, 사용자 계정 컨트롤(UAC)이 꺼져 있을 수 있습니다.\n• 관리자 계정으로 로그인하거나, 마우스 오른쪽 버튼 → [관리자 권한으로 실행]으로 직접 열어 보세요.";
            default:
                return "관리자 권한으로 다시 실행하지 못했습니다.\n→ ShareMedic.exe 를 마우스 오른쪽 버튼 → [관리자 권한으로 실행]으로 직접 열어 보세요.";
        }
    }

    // 다시 시도해도 나아질 수 있는 이유만 단 버튼을 보인다(notfound/denied는 버튼이 없어야 한다 = '다시 시도'가 무의미).
    public static bool CanRetry(string kind)
    {
        return kind == "cancel" || kind == "other";
    }
}
