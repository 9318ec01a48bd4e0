/*
 * Gathers the user-facing tool actions of the main form: a blank-password check, share listing, a
 * desktop diagnostic report, credential cleanup, drive mapping and guided share creation. UI
 * handlers collect input from a dialog and a chain of confirmation boxes on the UI thread. They
 * then hand the real work to RunWork, which runs CreateShare or MapDrive and the follow-up
 * delegate once that work ends. CreateShare delegates the actual steps to ShareRunner through a
 * WinShareHost and a step trace, brackets them in a ChangeLog session so a failed run can be
 * rolled back, and reports through FinishShare.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

partial class MainForm : Form
{
    /// <summary>
    /// Reports whether the signed-in account can be used for network logon, going only by the code
    /// BlankPasswordProbe returns for the current user name.
    /// </summary>
    void ToolPwCheck()
    {
        string me = Environment.UserName;
        Log("──── 내 계정 비밀번호 점검: " + me + " ────", Color.Navy);
        int r = Native.BlankPasswordProbe(me);
        // 1327 is read as the blank-password restriction, 1326 as a wrong password and therefore a
        // real password, and 0 as a blank password that is accepted; any other code is shown
        // through SmbCodeText.
        if (r == 1327)
        {
            Log("  ✖ 이 계정은 비밀번호가 없습니다(빈 암호). Windows가 네트워크(공유) 접속에 이 계정을 쓰지 못하게 막습니다 → '계정 제한' 오류.", Color.Red);
            Log("  해결 ①: 설정 > 계정 > 로그인 옵션 > 암호 > 추가 (이 계정에 비밀번호 설정)", Color.SteelBlue);
            Log("  해결 ②: 접속할 때 비밀번호가 있는 공유 전용 계정(상대PC이름\\ShareUser)으로 접속 ([접속하기]에서 계정 입력 후 [연결하기])", Color.SteelBlue);
            Log("  해결 ③: 불가피하면 [고급 설정 > 공유 설정 목록] '빈 암호 계정의 네트워크 로그인 허용' 적용 (보안 낮춤)", Color.SteelBlue);
        }
        else if (r == 1326)
            Log("  ✔ 이 계정에는 비밀번호가 설정되어 있습니다.", Color.ForestGreen);
        else if (r == 0)
            Log("  ⚠ 빈 암호로도 네트워크 로그온이 되는 상태입니다. (비밀번호가 없고 빈 암호 제한이 해제됨)", Color.DarkOrange);
        else
            Log("  확인할 수 없습니다 (코드 " + r + ": " + SmbCodeText(r) + ")", Color.DarkOrange);
    }

    /// <summary>
    /// Lists each WMI share as a UNC path built from this machine name, then the local IPs; a WMI
    /// failure is logged and the IP line is still printed.
    /// </summary>
    void ListShares()
    {
        Log("──── 이 PC의 공유 목록 ────", Color.Navy);
        try
        {
            using (var s = new ManagementObjectSearcher("SELECT Name, Path FROM Win32_Share"))
                foreach (ManagementBaseObject o in s.Get())
                    Log(string.Format("  \\\\{0}\\{1}  →  {2}", Environment.MachineName, o["Name"], o["Path"]));
        }
        catch (Exception ex) { Log("  공유 목록 조회 실패: " + ex.Message, Color.Red); }
        Log("  이 PC의 IP: " + string.Join(", ", LocalIps()), Color.SteelBlue);
    }

    // 붙여넣어도 해가 없는 안내 자료. 컴퓨터 이름·계정·MAC 주소는 넣지 않고 IP 주소는 넣음.
    void SaveReport()
    {
        Log("──── 진단 리포트 만드는 중 ────", Color.Navy);
        var sb = new StringBuilder();
        Action<string> add = s => sb.AppendLine(s);
        // The OS name, version and build are read from the registry so the report can show them
        // without querying WMI.
        string os = Convert.ToString(GetReg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName"));
        // Builds 22000 and later are labelled Windows 11 even when ProductName still reads Windows
        // 10.
        if (Build >= 22000) os = os.Replace("Windows 10", "Windows 11");
        // When GetReg returns null for DisplayVersion, the older ReleaseId value is used instead.
        string ver = Convert.ToString(GetReg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion")
                                   ?? GetReg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId"));
        add("ShareMedic 진단 리포트  v4.0.52  -  https://gallabex.com");
        add("생성 시각: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        add("라이선스: " + (isPro ? "Pro - " + lic.Name : "무료판"));
        add("※ 컴퓨터 이름·계정·MAC 주소는 포함하지 않습니다. IP 주소는 포함됩니다.");
        add("");
        add("[시스템]");
        add("  " + os + " " + ver + " (빌드 " + Build + ") " + (Environment.Is64BitOperatingSystem ? "64bit" : "32bit"));
        add("");
        add("[진단 결과]");
        foreach (FixItem it in items)
        {
            // A check that throws is reported as a failed result, so one broken item never stops
            // the report.
            CheckResult r;
            try { r = it.Check(); } catch (Exception ex) { r = new CheckResult(false, "확인 실패: " + ex.Message); }
            // Ok is three-state: true prints as normal, false as needing action, and null as
            // informational only.
            add("  [" + (r.Ok == true ? "정상" : (r.Ok == false ? "조치필요" : "참고")) + "] " + it.Name);
            add("        → " + r.Text);
        }
        add("");
        add("[네트워크 어댑터]");
        foreach (System.Net.NetworkInformation.NetworkInterface ni in
                 System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            // Loopback and tunnel adapters are skipped entirely.
            if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                || ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) continue;
            System.Net.NetworkInformation.IPInterfaceProperties p = ni.GetIPProperties();
            add("  " + ni.Name + "  (" + ni.NetworkInterfaceType + ", " + ni.OperationalStatus + ")");
            // Adapters that are not Up are still listed by name and status, but without addresses.
            if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            add("      IPv4: " + string.Join(", ", p.UnicastAddresses
                .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString())));
            add("      게이트웨이: " + string.Join(", ", p.GatewayAddresses.Select(g => g.Address.ToString())));
            add("      DNS: " + string.Join(", ", p.DnsAddresses.Select(d => d.ToString())));
        }
        add(""); add("[연결 테스트]");
        string gw = GatewayOf();
        add("  게이트웨이: " + (gw ?? "없음") + (gw != null ? "  Ping " + PingText(gw) : ""));
        // The external HTTP probe runs only if the DNS lookup succeeded; otherwise it is logged as
        // skipped.
        bool dns = TryResolve("www.msftconnecttest.com", 3000);
        add("  DNS 확인: " + (dns ? "정상" : "실패"));
        add("  외부 접속: " + (dns ? HttpProbe("http://www.msftconnecttest.com/connecttest.txt", 4000) + " (200 = 정상)" : "건너뜀"));
        add("");
        add("[공유 이름 목록]");
        try { using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_Share"))
                foreach (ManagementBaseObject o in s.Get()) add("  " + o["Name"]); }
        catch (Exception ex) { add("  조회 실패: " + ex.Message); }
        add("");
        add("[hosts 파일 사용자 항목]");
        List<string> entries = HostsEntries();
        // At most 50 hosts entries are written, to keep the report short.
        if (entries.Count == 0) add("  없음"); else foreach (string h in entries.Take(50)) add("  " + h);
        // The file name carries a timestamp down to the second, so repeated reports do not
        // overwrite each other.
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "ShareMedic_Report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        Log("진단 리포트 저장: " + path, Color.ForestGreen);
        // Explorer is asked to open with the new file selected; a failure to launch it is ignored.
        try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
    }

    /// <summary>
    /// Lets the user pick saved credentials to delete and optionally drop all mapped connections,
    /// then performs both on the worker.
    /// </summary>
    void ToolCreds()
    {
        List<CredInfo> list;
        // If enumeration throws, nothing is shown and the tool stops.
        try { list = Native.EnumCreds(); }
        catch (Exception ex) { Log("자격 증명 조회 실패: " + ex.Message, Color.Red); return; }
        List<CredInfo> sel;
        bool net;
        using (var dlg = new CredDialog(list))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            sel = dlg.Selected();
            net = dlg.ChkNet.Checked;
        }
        // The tool continues only when at least one credential is selected or the network option
        // is checked.
        if (sel.Count == 0 && !net) { MessageBox.Show("선택한 항목이 없습니다.", "ShareMedic"); return; }
        if (!ProGate("저장된 연결 정리", false)) return;
        RunWork(delegate
        {
            Log("──── 저장된 연결 / 자격 증명 정리 ────", Color.Navy);
            foreach (CredInfo c in sel)
            {
                // Each credential is deleted by its own target and type; the Win32 error is read
                // right after the call, before any other call can overwrite it.
                bool ok = Native.CredDeleteW(c.Target, c.Type, 0);
                Log("  자격 증명 삭제: " + c.Target + " → " + (ok ? "완료" : "실패 (오류 " + Marshal.GetLastWin32Error() + ")"),
                    ok ? Color.ForestGreen : Color.Red);
            }
            if (net)
            {
                Log("  네트워크 연결 해제 중... (검은 창이 잠깐 나타날 수 있습니다)");
                // net use runs through RunUnelevated, so it acts on the connections of the user's
                // normal session; the last 6 output lines are logged.
                string o = RunUnelevated(new[] { "net use * /delete /y" }, 20);
                LogTail(o, 6);
                Log("  네트워크 연결 해제 요청 완료", Color.ForestGreen);
            }
            Log("완료. 공유에 다시 접속할 때 계정/비밀번호를 새로 입력하세요.", Color.SteelBlue);
        }, null);
    }

    List<string> FreeLetters()
    {
        // Drive names such as "C:\" are reduced to their upper-case first letter.
        var used = new HashSet<char>(DriveInfo.GetDrives().Select(d => char.ToUpper(d.Name[0])));
        var free = new List<string>();
        // Letters are collected from Z down to D, so the first free letter offered is the highest
        // one.
        for (char c = 'Z'; c >= 'D'; c--) if (!used.Contains(c)) free.Add(c.ToString());
        return free;
    }

    void ToolDrive(string presetPath = "", string presetUser = "", string presetPass = "")
    {
        string path, letter, user, pass;
        bool persist;
        using (var dlg = new DriveDialog(FreeLetters()))
        {
            // Presets only override the dialog fields when they are non-empty, so callers can
            // prefill just a path.
            if (presetPath.Length > 0) dlg.TxtPath.Text = presetPath;
            if (presetUser.Length > 0) dlg.TxtUser.Text = presetUser;
            if (presetPass.Length > 0) dlg.TxtPass.Text = presetPass;
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            path = dlg.Path;
            // Index 0 in the letter list means no drive letter, which becomes an empty string and
            // makes MapDrive store credentials only.
            letter = dlg.CboLetter.SelectedIndex == 0 ? "" : Convert.ToString(dlg.CboLetter.SelectedItem);
            user = dlg.TxtUser.Text.Trim();
            pass = dlg.TxtPass.Text;
            persist = dlg.ChkPersist.Checked;
        }
        RunWork(delegate { MapDrive(path, letter, user, pass, persist); }, null);
    }

    // 명령줄 인수 하나로 감싼다. 따옴표와 그 앞/끝의 역슬래시를 이스케이프해 인수 구분이 깨지지 않게 한다.
    static string ArgQuote(string s)
    {
        // The argument is wrapped in double quotes, and a run of backslashes is counted before
        // deciding how many to write.
        var sb = new StringBuilder("\"");
        int bs = 0;
        foreach (char ch in s)
        {
            // Backslashes are held back until the next character shows whether they precede a
            // quote.
            if (ch == '\\') { bs++; continue; }
            // Before a quote, each pending backslash is doubled and one more escapes the quote
            // itself; example: a"b\ becomes "a\"b\\" with quotes.
            if (ch == '"') sb.Append('\\', bs * 2 + 1);
            else sb.Append('\\', bs);
            sb.Append(ch);
            bs = 0;
        }
        // Trailing backslashes are doubled so the closing quote is not escaped.
        sb.Append('\\', bs * 2).Append('"');
        return sb.ToString();
    }

    void MapDrive(string path, string letter, string user, string pass, bool persist)
    {
        Log("──── 네트워크 드라이브 연결 / 계정 저장 ────", Color.Navy);
        // The host is the first path segment after the leading backslashes; \\server\share gives
        // server.
        string host = path.TrimStart('\\').Split('\\')[0];
        if (user.Length > 0)
        {
            if (pass.Length == 0)
                Log("  ※ 비밀번호가 비어 있으면 Windows가 네트워크 접속을 차단합니다 (계정 제한).", Color.DarkOrange);
            // 비밀번호/계정 안의 따옴표와 끝의 역슬래시가 인수를 깨지 않도록 이스케이프해서 감싼다
            string quotedPass = ArgQuote(pass);
            string quotedUser = ArgQuote(user);
            // Credentials are stored for the host with cmdkey, with each value escaped by
            // ArgQuote.
            var r = RunProc(Path.Combine(Sys32, "cmdkey.exe"),
                            "/add:" + ArgQuote(host) + " /user:" + quotedUser + " /pass:" + quotedPass, true, 180);
            Log("  계정 정보 저장 (" + host + "): " + (r.Code == 0 ? "완료" : "실패 (코드 " + r.Code + ")"),
                r.Code == 0 ? Color.ForestGreen : Color.Red);
        }
        // With no letter chosen, the share is opened in Explorer instead of being mapped, and the
        // method ends there.
        if (letter.Length == 0)
        {
            Log("  드라이브 연결 없이 계정만 저장했습니다. 탐색기로 " + path + " 을(를) 엽니다.", Color.SteelBlue);
            try { Process.Start(new ProcessStartInfo(Path.Combine(Root, "explorer.exe"), Q(path)) { UseShellExecute = false }); }
            catch { }
            return;
        }
        Log("  " + letter + ": → " + path + "  연결 중... (검은 창이 잠깐 나타날 수 있습니다)");
        // net use runs unelevated so the mapped drive belongs to the normal user session;
        // /persistent follows the dialog checkbox.
        string outp = RunUnelevated(new[] { "net use " + letter + ": \"" + path + "\" /persistent:" + (persist ? "yes" : "no") }, 30);
        LogTail(outp, 6);
        // Success is only guessed: empty output, or output matching a system-error or
        // numbered-error pattern in Korean or English, counts as failure.
        bool ok = outp.Length > 0 && !Regex.IsMatch(outp, @"(시스템 오류|System error|오류\s*\d+)", RegexOptions.IgnoreCase);
        Log(ok ? "  연결 요청 완료. 탐색기의 [내 PC]에서 " + letter + ": 드라이브를 확인하세요."
               : "  연결에 실패한 것 같습니다. 위 메시지를 확인하세요 (오류 53/67 = 경로, 1219 = 기존 연결 정리 필요, 5/1326 = 계정, 1327 = 비밀번호 없는 계정).",
            ok ? Color.ForestGreen : Color.Firebrick);
    }

    // 공유해 두면 시스템이 망가지거나 상대가 시스템 드라이브를 통째로 받게 되는 폴더인지 확인한다
    string UnsafeShareReason(string folder)
    {
        // Trailing backslashes are removed so that C:\ and C: compare the same.
        string full = folder.TrimEnd('\\');
        // The same helper is an exact, case-insensitive path match, and it ignores null or empty
        // candidates.
        Func<string, bool> same = p => !string.IsNullOrEmpty(p)
            && string.Equals(full, p.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        // The under helper matches the path itself or anything below it; a backslash is appended
        // so that C:\Program FilesX does not match C:\Program Files.
        Func<string, bool> under = p => !string.IsNullOrEmpty(p)
            && (same(p) || full.StartsWith(p.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
        // Only the exact drive root of Root is refused here; subfolders of that drive fall through
        // to the later checks.
        if (same(Path.GetPathRoot(Root)))
            return "시스템 드라이브 전체는 공유할 수 없습니다. 하위 폴더를 선택하세요.";
        if (under(Root)) return "Windows 폴더는 공유할 수 없습니다.";
        if (under(Environment.GetEnvironmentVariable("ProgramFiles")) ||
            under(Environment.GetEnvironmentVariable("ProgramFiles(x86)")) ||
            under(Environment.GetEnvironmentVariable("ProgramData")))
            return "Program Files / ProgramData 폴더는 공유할 수 없습니다.";
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The profile folder and its parent directory are refused, but folders inside the profile,
        // such as Documents, are allowed.
        if (!string.IsNullOrEmpty(profile) &&
            (same(profile) || same(Path.GetDirectoryName(profile))))
            return "사용자 프로필 폴더 전체는 공유할 수 없습니다. 하위 폴더(예: 문서)를 선택하세요.";
        return null;
    }

    void ToolShare(bool? forcePassword = null)
    {
        string folder, name, acct, pw;
        bool write, setup, usePw, setAuto = false, wasAuto = true;
        using (var dlg = new ShareDialog())
        {
            // 직전에 쓴 방식을 먼저 보여 준다. 자동 선택을 끈 사용자가 숨겨진 값으로 다시 공유하지 않게 한다.
            dlg.DefaultPassword = forcePassword ?? ShareMode.DefaultIsPassword(ReadRecentValue("ShareMode"));
            // Everything is read out of the dialog before it is disposed, because the prompts
            // below run after it closes.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            folder = dlg.Folder; name = dlg.ShareName; write = dlg.Write; setup = dlg.Setup;
            usePw = dlg.UsePassword; acct = dlg.Account; pw = dlg.Password;
            setAuto = dlg.AutoPassword; wasAuto = dlg.UsePassword;
        }
        // 창을 닫은 뒤에 물어본다.
        bool switched = false;
        // Open access is confirmed with a three-way prompt; ShareMode.Decide may cancel, or switch
        // to a password account with a 12-character generated password.
        if (!usePw)
        {
            DialogResult warn = MessageBox.Show(ShareMode.WarnText(), "공유 방식 확인",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            var decision = ShareMode.Decide(false, warn == DialogResult.Yes ? "yes" : warn == DialogResult.No ? "no" : "cancel");
            if (decision.Cancel) return;
            if (decision.UsePassword) { usePw = true; setAuto = true; acct = "ShareUser"; pw = AutoPw.Make(12); switched = decision.Switched; }
        }
        // 시스템/Windows/프로필 루트를 공유하면 시스템이 망가지므로 막는다 (하위 폴더는 허용)
        string unsafeWhy = UnsafeShareReason(folder);
        // Unsafe system, Windows, Program Files or profile roots stop the flow before any change
        // is made.
        if (unsafeWhy != null)
        {
            MessageBox.Show(unsafeWhy, "공유할 수 없는 폴더", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        string slow = ShareLogic.SlowOrRiskyFolder(folder, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Environment.GetEnvironmentVariable("OneDrive"));
        // Counting stops at 3000 entries; capped is set when the limit is hit, and only then is a
        // size warning added.
        bool capped; int cnt = ShareLogic.CountEntries(folder, 3000, 2500, out capped);
        if (slow == null && capped)
            slow = "이 폴더에는 파일/폴더가 " + (capped ? "3,000개 이상" : cnt.ToString()) + " 들어 있습니다. 권한을 하위 항목까지 적용하는 데 몇 분이 걸릴 수 있습니다.";
        // A slow or risky folder needs an explicit Yes, with No as the default button.
        if (slow != null &&
            MessageBox.Show(slow + "\n\n공유 전용 새 폴더(예: C:\\Share)를 만들어 필요한 파일만 넣고 그 폴더를 공유하면 빠르고 안전합니다.\n\n그래도 이 폴더를 공유할까요?\n(권한 적용이 30초를 넘으면 기다리지 않고 백그라운드로 넘어갑니다)",
                "시간이 오래 걸릴 수 있는 폴더", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // 이미 있는 계정이면 비밀번호가 실제로 바뀌니 한 번 더 확인
        if (usePw && Native.UserExists(acct) &&
            MessageBox.Show("'" + acct + "' 계정이 이 PC에 이미 있습니다.\n\n계속하면 이 계정의 비밀번호가 " +
                (setAuto ? "자동 생성한 값" : "입력한 값") + "으로 바뀝니다.\n" +
                "(평소 Windows 로그인에 쓰는 계정이라면 로그인 비밀번호도 바뀌므로 '아니요'를 누르고 다른 이름을 쓰세요)\n\n" +
                "비밀번호를 변경할까요?", "기존 계정", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // Everyone 위험 고지가 사라지지 않도록 접속 방식을 요약에 명시한다.
        string who = ShareMode.WhoText(usePw, setAuto, acct, switched);
        // The summary is built first, but it is shown only after the existing-share prompt below.
        string info = "다음 내용으로 공유를 만듭니다.\n\n" + "• 폴더: " + folder + "\n" + "• 공유 이름: " + name + "\n" + "• 접속 권한: " + who + " - " + (write ? "읽기 + 쓰기 (수정 가능)" : "읽기 전용") + (folder.Length <= 3 ? "\n\n※ 드라이브 전체를 공유합니다. 필요한 하위 폴더만 공유하는 것을 권장합니다." : "") + (ShareExists(name) ? "\n\n※ 같은 이름의 기존 공유가 있어 교체됩니다." : "") + "\n\n진행할까요?";
        if (ShareExists(name) &&
            MessageBox.Show("'" + name + "' 이름의 공유가 이미 있습니다. 다른 PC가 사용 중일 수 있습니다!\n\n" +
                "교체하면 공유/폴더 권한이 바뀌어 기존 접속이 끊기거나 접근할 수 없게 될 수 있습니다.\n" +
                "• 이미 잘 쓰던 공유라면 이 PC에서는 공유를 건드리지 말고, 접속이 안 되는 PC에서 [업데이트 후 공유 복구]를 쓰세요.\n" +
                "• 새로 만들려면 다른 이름을 쓰세요.\n\n그래도 교체할까요?",
                "기존 공유가 있습니다", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // The summary is the last prompt before the ProGate check; declining leaves nothing
        // changed.
        if (MessageBox.Show(info, "공유 폴더 만들기", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        if (!ProGate("공유 폴더 만들기", true)) return;

        // 성공하면 이후 사용자의 직접 선택을 기본값으로 쓰고, 실패하거나 다른 기능을 쓴 경우에는 유지한다.
        string nextShareMode = ShareMode.SaveChoice(wasAuto, switched);
        // The share mode is stored after the work, only when the run made the share (it then
        // replaces lastShare); a null choice leaves the stored value as it is.
        ShareInfo before = lastShare;
        // This flag is set only when the password was generated, not typed by the user.
        autoPwPending = (setAuto && usePw);
        pendingShareAction = null;
        // CreateShare runs on the worker; the second delegate runs afterwards, in this order:
        // the share mode, post-share handling, reboot prompt, then any pending share action.
        RunWork(delegate { CreateShare(folder, name, write, setup, usePw, acct, pw); },
                // 작업이 끝난 뒤 공유 후 처리, 재부팅 안내, 대기 중인 작업을 이어서 실행한다.
                delegate {
                    if (nextShareMode != null && lastShare != before) WriteRecentValue("ShareMode", nextShareMode);
                    try { AfterShareCreated(); } catch { }   // 기록은 보강일 뿐, 실패해도 재부팅 안내는 실행
                    AskReboot();
                    RunPendingShareAction(); });
    }

    // 공유 생성 단계는 ShareRunner.Run으로 넘긴다(작업 스레드에서 실행)
    void CreateShare(string folder, string name, bool write, bool setup, bool usePw, string acct, string pw)
    {
        // The access code is handed on only by a run that makes the share (set again below).
        bool autoPw = autoPwPending; autoPwPending = false;
        // A backup is taken before any setting is changed.
        Backup();
        Log("──── 공유 폴더 만들기 ────", Color.Navy);
        string legacy = ShareLogic.LegacyNameWarning(name);
        if (legacy != null) Log("  ⚠ " + legacy, Color.DarkOrange);
        // 이동식(USB)/광학 드라이브 주의: 권한은 디스크에, 공유 정의는 이 PC에만 저장된다.
        string removeNote = null;
        try
        {
            // UNC paths and paths without a root are skipped for the removable-drive note; any
            // error while checking is ignored.
            string root = Path.GetPathRoot(folder);
            if (!string.IsNullOrEmpty(root) && !root.StartsWith(@"\\"))
            {
                DriveType dt = new DriveInfo(root).DriveType;
                removeNote = ShareLogic.RemovableNote(dt == DriveType.Removable || dt == DriveType.CDRom);
            }
        }
        catch { }
        if (removeNote != null) Log("  " + removeNote, Color.DarkOrange);
        // NTFS가 아닌 디스크는 권한(ACE)을 걸지 못한다. 공유 권한만으로 "읽기 전용 → 쓰기 시도 시 액세스 거부"일 수 있어 경고.
        try
        {
            // FAT-type formats trigger a warning, because only share permissions can apply there;
            // a drive that is not ready is not checked.
            var di = new DriveInfo(Path.GetPathRoot(folder));
            if (di.IsReady && di.DriveFormat != null
                && !di.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase)
                && !di.DriveFormat.Equals("ReFS", StringComparison.OrdinalIgnoreCase))
                Log("  ⚠ 이 디스크는 " + di.DriveFormat + " 형식이라 폴더 권한(NTFS)을 설정할 수 없습니다. 공유 권한만 적용되므로 접속 후 쓰기가 막힐 수 있습니다.", Color.DarkOrange);
        }
        catch { }

        // 공유 생성과 NTFS 권한 추가는 ShareRunner가 WinShareHost를 통해 실행한다
        var h = new WinShareHost(this, folder, acct, pw);
        // 단계별 경과 시간 기록(어느 단계에서 지연됐는지 확인할 수 있음)
        var trace = new ShareLogic.StepTrace(Path.Combine(WorkDir, "share_steps.txt"));
        trace.Note("공유 만들기 시작 · 폴더=" + folder + " · 이름=" + name + " · " + (usePw ? "비밀번호 계정" : "Everyone") + " · " + (write ? "읽기+쓰기" : "읽기") + " · 필수설정=" + setup);
        // 20초 넘게 멈춘 것 같은 단계를 로그에 알리는 감시 스레드
        bool watching = true;
        // The watcher polls every 5 seconds and logs a step that has run for 20 seconds or more,
        // at most once per 20-second bucket.
        var watcher = new Thread(delegate()
        {
            string lastNote = string.Empty;
            while (watching)
            {
                Thread.Sleep(5000);
                try
                {
                    string step = trace.Current;
                    double sec = trace.CurrentSeconds;
                    // The note key is the step name plus the bucket number: at 23 s bucket 1 is
                    // logged, at 28 s nothing, at 43 s bucket 2.
                    if (watching && step.Length > 0 && sec >= 20 && step + ((int)(sec / 20)) != lastNote)
                    {
                        lastNote = step + ((int)(sec / 20));
                        Log("    …'" + step + "' 단계가 " + ((int)sec) + "초째 진행 중입니다. (기록: 바탕화면 ShareMedic 폴더의 share_steps.txt)", Color.DimGray);
                    }
                }
                catch { }
            }
        }) { IsBackground = true };
        // This is a background thread, so it cannot keep the process alive; it stops after its
        // next sleep once watching is false.
        watcher.Start();
        ShareRunner.Result result;
        // Changes recorded between BeginSession and EndSession form the set that AutoRollback can
        // undo.
        var session = ChangeLog.BeginSession();   // 실패 시 이번 공유 설정만 되돌리는 좁은 실행 스냅샷
        try
        {
            // The finally block stops the watcher and closes the session even when Run throws.
            result = ShareRunner.Run(h, folder, name, write, setup, usePw, acct, pw, trace);
        }
        finally { watching = false; ChangeLog.EndSession(); }
        trace.Note("공유 만들기 종료 · 판정=" + result.Verdict);

        // 공유가 만들어지지 않은 채 실패하면 이번에 바꾼 설정을 되돌린다
        if (result.Verdict == "failed" && !h.ShareCreated)
        {
            // Rollback happens only when the run failed and no share was created; with no recorded
            // changes, only a note is logged.
            if (session.Count > 0)
            {
                AutoRollback(session, "공유 만들기 실패");
            }
            else Log("  공유 만들기가 실패했습니다. 바꾼 설정이 없어 되돌릴 것은 없습니다.", Color.DimGray);
            // A share account newly created during a failed run is kept, and the log says so.
            if (result.Steps.Any(x => x.Name == "계정" && x.Detail.Contains("새로 만듦")) && usePw)
                Log("  ※ 이번에 만든 공유 전용 계정 '" + acct + "' 은(는) 그대로 두었습니다. 지우지 않아도 안전하고, 나중에 공유를 다시 만들 때 그대로 쓸 수 있습니다. 계정을 지우면 그 계정에 준 폴더 권한이 함께 사라질 수 있으니 직접 지우지 않는 것을 권합니다.", Color.DimGray);
            Log("  ※ 폴더 권한(NTFS)은 되돌리지 않았습니다. 필요하면 폴더 속성 > 보안 탭에서 확인하세요.", Color.DimGray);
        }
        // 기존 공유 복원 결과 안내 (공유 이름 충돌로 원본을 지웠다가 되돌린 경우 등)
        if (result.OldRestored == "restored")
            Log("  ↩ 기존 공유를 원래 폴더로 복원했습니다. (권한은 기본 읽기로 복원되므로 필요하면 다시 설정하세요)", Color.DarkOrange);
        else if (result.OldRestored == "restore-failed")
            result.Todo.Add("기존 공유 '" + name + "' 를 복원하지 못했습니다. 공유 이름을 다시 만들어야 합니다.");

        // Share details are saved even after a partial failure, as long as the share itself was
        // created.
        if (result.Verdict != "failed" || h.ShareCreated)
        {
            // 마지막 공유 정보 + 복사용 안내 (부분 성공이라도 공유가 실제로 만들어졌으면 표시)
            List<string> ips = LocalIps();
            // The account and password are kept only for password mode; the first local IP is
            // used, or empty if none.
            lastShare = new ShareInfo { Name = name, Account = usePw ? acct : null, Password = usePw ? pw : null,
                Ip = ips.Count > 0 ? ips[0] : "", Machine = Environment.MachineName };
            autoPwPending = autoPw;
            // The recent value is stored as name|UNC path, falling back to the machine name when
            // there is no IP.
            try { WriteRecentValue("LastShare", name + "|\\\\" + (ips.Count > 0 ? ips[0] : Environment.MachineName) + "\\" + name); } catch { }
            Ui(UpdateShareInfo);
        }
        // Diagnosis runs again only when the run did not fail outright.
        FinishShare(result.Verdict, result.Steps, result.Todo, name, acct, pw, usePw, result.PortOk);
        // 실패가 아니면 진단을 다시 실행해 결과를 확인한다.
        if (result.Verdict != "failed") DoDiagnose();
    }

    // ShareRunner에서 쓰는 MainForm 형태의 얇은 위임자
    void LogTailEx(string outp, int n) { LogTail(outp ?? string.Empty, n); }
    /// <summary>
    /// Both process wrappers use a timeout of 180; RunProcEx returns only the exit code.
    /// </summary>
    int RunProcEx(string file, string args, bool quiet) { return RunProc(file, args, quiet, 180).Code; }
    int RunProcOutEx(string file, string args, out string output) { var r = RunProc(file, args, false, 180); output = r.Output; return r.Code; }

    void RunRequiredShareSettings()
    {
        // The three fixes run in a fixed order, and one that throws is logged without stopping the
        // others.
        foreach (string id in new[] { "srvsvc", "firewall", "profile" })
        {
            Log("  필수 설정: " + itemById[id].Name);
            try { itemById[id].Fix(); }
            catch (Exception ex) { Log("    오류: " + ex.Message, Color.Red); }
        }
    }

    void HideAccountAndFixGuestModel(string acct)
    {
        // 로그인 화면에서 계정 숨김 (SpecialAccounts\UserList) — 표시에만 영향
        try
        {
            // A DWORD of 0 under UserList for the account name hides it from the sign-in screen; a
            // failure here is logged and the method goes on.
            SetDword(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\SpecialAccounts\UserList", acct, 0);
            Log("  ✔ Windows 로그인 화면에서 계정 숨김");
        }
        catch (Exception ex) { Log("  (로그인 화면 숨김 실패: " + ex.Message + ")", Color.DarkOrange); }
        // 보안 모델 변경: '게스트만'이면 로컬 계정 인증으로 바꿔 올바른 계정/비밀번호가 로컬 계정으로 인증되게 한다
        int? forceGuest = GetRegInt(@"SYSTEM\CurrentControlSet\Control\Lsa", "forceguest");
        // Only a forceguest value of exactly 1 is changed; a missing value or any other value is
        // left alone.
        if (forceGuest == 1)
        {
            // Setting it to 0 flags that a reboot is needed.
            SetDword(@"SYSTEM\CurrentControlSet\Control\Lsa", "forceguest", 0);
            needReboot = true;
            Log("  ✔ 공유 보안 모델을 '게스트만'에서 '로컬 계정 인증'으로 변경 (재부팅 필요)", Color.ForestGreen);
        }
    }

    // 공유 이름으로 공유 폴더 경로를 구하기 (보안 목록/열기 버튼 등)
    static string ShareLocalPath(string name)
    {
        // The share name is matched case-insensitively over all WMI shares.
        try
        {
            using (var s = new ManagementObjectSearcher("SELECT Name, Path FROM Win32_Share"))
                foreach (ManagementBaseObject o in s.Get())
                    if (string.Equals(Convert.ToString(o["Name"]), name, StringComparison.OrdinalIgnoreCase)) return Convert.ToString(o["Path"]);
        }
        catch { }
        // Returns null when no share matches or the WMI query fails.
        return null;
    }
}
