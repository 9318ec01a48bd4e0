/*
 * The decisions and texts behind the share-host check (공유 접속 진단). ParseUserRight reads one
 * right's entries from a secedit export. BlankAccounts lists the accounts whose blank-password
 * probe showed no password (1327 refused, 0 accepted), BlockedBlankAccounts only those whose
 * network logon is refused for it (1327). BuildReport turns a DiagData into the text RenderGuideText
 * colours by its first character ([ ✔ ✖ ▶). BuildAccessBat writes the .bat that connects another
 * PC to the last share without ShareMedic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// 공유 제공 PC(이 PC)의 접속 조건 진단.
/// </summary>
static class DiagLogic
{
    /// <summary>
    /// The right's entries in file order; an absent right gives an empty list.
    /// </summary>
    public static List<string> ParseUserRight(string[] lines, string right)
    {
        string value = GuestOpen.ParseRight(string.Join("\n", lines), right);
        if (value == null) return new List<string>();
        return GuestOpen.Denormalize(value).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    // 빈 비밀번호 시험 결과: 1327 = 빈 암호(네트워크 로그온 거부), 0 = 빈 암호로 로그온됨.
    public static List<string> BlankAccounts(DiagData d)
    {
        return d.Accts.Where(a => a.Probe == 1327 || a.Probe == 0).Select(a => a.Name).ToList();
    }

    // 다른 PC 가 같은 이름으로 자동 접속하면 '계정 제한(1327)' 으로 막히는 계정.
    public static List<string> BlockedBlankAccounts(DiagData d)
    {
        return d.Accts.Where(a => a.Probe == 1327).Select(a => a.Name).ToList();
    }

    public static string BuildReport(DiagData d)
    {
        var sb = new StringBuilder();
        List<string> blank = BlankAccounts(d);
        DiagAcct guest = d.Accts.FirstOrDefault(a => a.IsGuest);

        sb.AppendLine("[ 이 PC ]");
        sb.AppendLine("이름: " + d.Machine);
        if (d.Os.Length > 0) sb.AppendLine("Windows: " + d.Os);
        sb.AppendLine();

        sb.AppendLine("[ 공유 제공 상태 ]");
        sb.AppendLine(d.ServerRunning ? "✔ Server 서비스 실행 중"
            : "✖ Server 서비스가 실행되고 있지 않습니다. 다른 PC 가 이 PC 의 공유에 접속할 수 없습니다.");
        sb.AppendLine(d.FirewallOk ? "✔ 방화벽: 파일 및 프린터 공유 허용됨"
            : "✖ 방화벽: 파일 및 프린터 공유가 허용되어 있지 않거나 확인하지 못했습니다.");
        sb.AppendLine((d.ProfileOk ? "✔ " : "✖ ") + "네트워크 유형: " + (d.Profile.Length > 0 ? d.Profile : "확인하지 못함")
            + (d.ProfileOk ? "" : " ('공용'이면 공유가 막힙니다)"));
        sb.AppendLine();

        sb.AppendLine("[ 공유 폴더 ]");
        if (d.Shares.Count == 0) sb.AppendLine("  공유 폴더가 없습니다. [공유하기]에서 만드세요.");
        foreach (string s in d.Shares) sb.AppendLine("  " + s);
        sb.AppendLine();

        sb.AppendLine("[ 계정 ]");
        foreach (DiagAcct a in d.Accts)
        {
            if (a.IsGuest) { sb.AppendLine("  " + a.Name + ": 내장 Guest 계정, " + (a.Disabled ? "꺼짐" : "켜짐")); continue; }
            if (a.Disabled) { sb.AppendLine("  " + a.Name + ": 사용 안 함"); continue; }
            if (a.Locked) { sb.AppendLine("  " + a.Name + ": 잠김"); continue; }
            if (a.Probe == 1326) sb.AppendLine("✔ " + a.Name + ": 비밀번호 있음");
            else if (a.Probe == 1327) sb.AppendLine("✖ " + a.Name + ": 비밀번호 없음 - 다른 PC 가 이 이름으로 접속하면 '계정 제한(1327)' 오류가 납니다");
            else if (a.Probe == 0) sb.AppendLine("✖ " + a.Name + ": 비밀번호 없음 - 빈 암호로도 네트워크 접속이 됩니다 (보안 낮음)");
            else if (a.Probe == -99) sb.AppendLine("  " + a.Name + ": 비밀번호 확인 안 함" + (a.PwRequired ? "" : " (비밀번호 필요 없음으로 설정된 계정)"));
            else sb.AppendLine("  " + a.Name + ": 비밀번호 확인 불가 (코드 " + a.Probe + ")");
        }
        if (d.Accts.Count == 0) sb.AppendLine("  계정 목록을 읽지 못했습니다.");
        if (d.ProbesSkipped)
            sb.AppendLine("  ※ 계정 잠금 임계값이 " + d.Lockout + "회라, 잠기지 않도록 빈 비밀번호 시험을 하지 않았습니다.");
        sb.AppendLine();

        sb.AppendLine("[ 보안 정책 ]");
        sb.AppendLine("  빈 암호 계정의 네트워크 로그인: " + (d.LimitBlank == 0 ? "허용 (LimitBlankPasswordUse=0, 보안 낮춤)" : "차단 (기본값)"));
        sb.AppendLine(d.ForceGuest == 1
            ? "✖ 공유 보안 모델이 '게스트만'(forceguest=1)입니다. 계정과 비밀번호로 접속해도 Guest 로 처리됩니다."
            : "✔ 공유 보안 모델: 로컬 계정 인증");
        if (d.DenyNet.Count == 0)
            sb.AppendLine("✔ '네트워크에서 이 컴퓨터에 대한 액세스 거부' 목록이 비어 있습니다.");
        else
        {
            sb.AppendLine("  '네트워크에서 이 컴퓨터에 대한 액세스 거부' 목록: " + string.Join(", ", d.DenyNet));
            foreach (string n in d.DenyNet)
            {
                // 로컬 계정 전체(S-1-5-113)와 Everyone(S-1-1-0)은 모든 계정의 접속을 막는다.
                if (n == "*S-1-5-113" || n == "*S-1-1-0")
                    sb.AppendLine("✖ " + n + " 가 들어 있어 이 PC 의 계정으로는 네트워크 접속이 모두 거부됩니다 (오류 1385).");
                else if (guest != null && (string.Equals(n, guest.Name, StringComparison.OrdinalIgnoreCase) || n.EndsWith("-501")))
                    sb.AppendLine("  " + n + ": Guest 가 들어 있어 계정이 없는 PC 는 비밀번호 없이 접속할 수 없습니다 (기본값).");
                else if (d.Accts.Any(a => string.Equals(a.Name, n, StringComparison.OrdinalIgnoreCase)))
                    sb.AppendLine("✖ " + n + " 계정은 네트워크 접속이 거부됩니다 (오류 1385).");
            }
        }
        sb.AppendLine();

        sb.AppendLine("[ 결론 ]");
        bool any = false;
        if (!d.ServerRunning) { any = true; sb.AppendLine("▶ Server 서비스를 켜세요: [고급 설정 > 공유 설정 목록]의 '공유 제공 PC용 서비스'를 적용합니다."); }
        if (!d.FirewallOk) { any = true; sb.AppendLine("▶ [고급 설정 > 공유 설정 목록]의 방화벽 항목(파일 및 프린터 공유 허용)을 적용하세요."); }
        if (!d.ProfileOk) { any = true; sb.AppendLine("▶ [고급 설정 > 공유 설정 목록]의 '현재 네트워크를 \"개인 네트워크\"로 변경'을 적용하세요."); }
        if (d.ForceGuest == 1) { any = true; sb.AppendLine("▶ 공유 보안 모델이 '게스트만'입니다. [공유 폴더 만들기]의 '비밀번호로 접속' 방식으로 공유하면 '로컬 계정 인증'으로 바뀝니다."); }
        if (blank.Count > 0)
        {
            any = true;
            sb.AppendLine("▶ 비밀번호 없는 계정: " + string.Join(", ", blank) + ". 다른 PC 가 이 이름으로 접속하려면 비밀번호가 있어야 합니다. 아래 [비밀번호 없는 계정에 비밀번호 설정...]으로 설정하거나 [접속 파일(.bat)]을 쓰세요.");
        }
        if (!any) sb.AppendLine("✔ 이 PC 의 공유 접속 조건에서 문제를 찾지 못했습니다.");
        return sb.ToString();
    }

    /// <summary>
    /// The batch file: drop an old connection to the share, save the account with cmdkey when the
    /// password is included, connect with net use (asking for the password when it is not), then
    /// open the share in Explorer. Lines end in LF; the caller turns them into CRLF. The account is
    /// given as machine\account.
    /// </summary>
    public static string BuildAccessBat(string host, string machine, string share, string account, string password)
    {
        string unc = "\\\\" + host + "\\" + share;
        string user = AccountName.Qualify(account, machine);
        var sb = new StringBuilder();
        sb.Append("@echo off\n");
        sb.Append("rem ShareMedic 접속 파일: " + Bat(unc) + " (" + Bat(machine) + ")\n");
        sb.Append("echo " + Bat(unc) + " 에 접속합니다...\n");
        sb.Append("net use \"" + Bat(unc) + "\" /delete /y >nul 2>&1\n");
        if (password != null)
        {
            sb.Append("cmdkey /add:" + Bat(host) + " /user:\"" + Bat(user) + "\" /pass:\"" + Bat(password) + "\" >nul\n");
            sb.Append("net use \"" + Bat(unc) + "\" /user:\"" + Bat(user) + "\" \"" + Bat(password) + "\" /persistent:no\n");
        }
        else
        {
            sb.Append("echo 계정 " + Bat(user) + " 의 비밀번호를 입력하세요. (입력한 글자는 보이지 않습니다)\n");
            sb.Append("net use \"" + Bat(unc) + "\" /user:\"" + Bat(user) + "\" * /persistent:no\n");
        }
        sb.Append("if errorlevel 1 (\n");
        sb.Append("  echo.\n");
        sb.Append("  echo 접속하지 못했습니다. 공유한 PC 가 켜져 있고 같은 네트워크에 있는지, 비밀번호가 맞는지 확인하세요.\n");
        sb.Append("  pause\n");
        sb.Append("  exit /b 1\n");
        sb.Append(")\n");
        sb.Append("start \"\" explorer.exe \"" + Bat(unc) + "\"\n");
        return sb.ToString();
    }

    // 배치 파일 안에서는 % 가 변수로 읽히므로 두 번 쓴다.
    static string Bat(string s)
    {
        return (s ?? string.Empty).Replace("%", "%%");
    }
}
