/*
 * Shows a colour-coded setup guide for a selected remote PC and runs the form's one-shot tools: a
 * blank-password check, a share listing, a diagnostic report, cleanup of saved credentials, drive
 * mapping and share creation. The guide merges the host's own measurements with the last SMB test
 * result, but uses that result only when it belongs to the same address. Each tool that changes
 * the system first collects its input in a modal dialog and asks for confirmations. It then passes
 * the ProGate check and hands the actual work to RunWork, which receives an optional follow-up
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;
using System.Linq;
using System.Runtime.InteropServices;
using System.Numerics;
using System.Text.RegularExpressions;

partial class MainForm : Form {
    /// <summary>
    /// Rebuilds the guide from scratch on each call; h, t or both may be null, and unknown facts
    /// are shown as a grey dot instead of a pass or fail.
    /// </summary>
    void ShowGuide(HostInfo h, TestSummary t, RichTextBox box) {
        if (box == null) return;
        box.Clear();
        // The caret is moved to the end with an empty selection before setting colour and font, so
        // only the appended line takes that formatting and earlier lines keep theirs.
        Action<string, Color, bool> Add = (text, color, bold) => {
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;
            box.SelectionColor = color;
            box.SelectionFont = new Font(box.Font, bold ? FontStyle.Bold : FontStyle.Regular);
            box.AppendText(text + "\n");
        };
        var okC = Color.ForestGreen; var badC = Color.Firebrick; var unkC = Color.DimGray; var hdrC = Color.Navy;
        // A stored test result counts only when it was run against the selected host's IP, so a
        // result for another PC never colours this guide.
        bool sel_has_test = t != null && h != null && t.Host == h.Ip;
        bool m = h != null && h.Measured;
        // Port 445 state prefers the host's own measurement, falls back to the matching test, and
        // is null (unknown) when neither exists.
        bool? p445 = m ? h.P445 : (sel_has_test ? t.P445 : (bool?)null);
        Func<bool?, string> ck = v => v == true ? "✔ " : (v == false ? "✖ " : "· ");
        Func<bool?, Color> clr = v => v == true ? okC : (v == false ? badC : unkC);

        Add("상대 PC에 필요한 설정", hdrC, true);
        if (h != null) Add("대상: " + h.Ip + (string.IsNullOrEmpty(h.Name) ? "" : "  (" + h.Name + ")"), Color.Black, false);
        Add("", Color.Black, false);
        Add("[ 측정 결과 ]", hdrC, true);
        if (m) {
            Add(ck(h.Ping) + (h.Ping ? "ping 응답 (" + h.Rtt + "ms)" : "ping 응답 없음 (ARP로만 확인 - 방화벽이 ping을 막는 중)"), h.Ping ? okC : Color.DarkOrange, false);
            Add(ck(h.P445) + "SMB 포트 445: " + (h.P445 ? "열림" : "닫힘"), clr(h.P445), false);
            Add(ck(!string.IsNullOrEmpty(h.Name)) + "이름: " + (string.IsNullOrEmpty(h.Name) ? "알 수 없음 (이름 대신 IP로 접속하세요)" : h.Name + (string.IsNullOrEmpty(h.Workgroup) ? "" : "  / 작업 그룹 " + h.Workgroup)), string.IsNullOrEmpty(h.Name) ? Color.DarkOrange : okC, false);
        } else if (h != null) {
            Add("· 목록에서 찾은 PC가 아니라 측정값이 없습니다. [선택 PC 점검]을 누르세요.", unkC, false);
        } else {
            Add("· 목록에서 PC를 선택하면 측정 결과가 표시됩니다.", unkC, false);
        }
        if (sel_has_test) {
            // Rc 0 is a pass, a code SmbReached accepts is shown as unknown in orange, and any
            // other code is a failure.
            Add(ck(t.Rc == 0 ? true : SmbReached(t.Rc) ? (bool?)null : false) + "SMB 접속 시험: " + SmbCodeText(t.Rc), t.Rc == 0 ? okC : (SmbReached(t.Rc) ? Color.DarkOrange : badC), false);
        }
        Add("", Color.Black, false);

        // A measured host can only be confirmed, never marked bad; without a measurement items 1
        // and 8 stay unknown.
        bool? host_ok = m ? (bool?)true : (bool?)null;
        bool? acct_ok = p445;
        // Password state is true for Rc 0 and false for any of the listed codes; every other code,
        // or no matching test, leaves it unknown. Example: Rc 1326 sets it false, so item 6 shows
        // ✖ and the account advice below can appear.
        bool? pwNull = null;
        if (sel_has_test) {
            if (t.Rc == 0) pwNull = true;
            else if (t.Rc == 1327 || t.Rc == 1326 || t.Rc == 86 || t.Rc == 5 || t.Rc == 1272 || t.Rc == 1385 || t.Rc == 1331 || t.Rc == 1909 || t.Rc == 1330) pwNull = false;
        }
        Add("[ 상대 PC 체크리스트 ]  (✔ 확인됨  ✖ 문제 의심  · 직접 확인)", hdrC, true);
        Add(ck(host_ok) + "1. 같은 공유기(네트워크)에 연결되고 켜져 있음", clr(host_ok), false);
        Add(ck(null) + "2. 네트워크 프로필이 '개인(Private)'  (공용이면 공유가 막힙니다)", unkC, false);
        Add(ck(acct_ok) + "3. '파일 및 프린터 공유'·'네트워크 검색' 켜짐 (방화벽)", clr(acct_ok), false);
        Add(ck(acct_ok) + "4. Server 서비스 실행 + 어댑터의 'Microsoft 네트워크용 파일 및 프린터 공유' 켜짐", clr(acct_ok), false);
        Add(ck(null) + "5. 공유 폴더가 있고 권한이 맞음 (공유 권한 + NTFS 권한)", unkC, false);
        Add(ck(pwNull) + "6. 접속 계정에 비밀번호가 있음 (빈 암호 계정은 차단됨)", clr(pwNull), false);
        Add(ck(null) + "7. (NAS·구형 장치만) SMB 버전/서명 설정 확인", unkC, false);
        Add(ck(host_ok) + "8. Wi-Fi 'AP 격리'·게스트 네트워크가 아님", clr(host_ok), false);
        Add("", Color.Black, false);
        Add("[ 가장 쉬운 방법 ]", hdrC, true);
        Add("상대 PC에서 ShareMedic을 실행하고 [공유하기] [공유 폴더 만들기](비밀번호 방식)를 누르세요. 2~6번이 자동으로 설정되고, 접속 정보(PC이름\\계정)가 로그에 표시됩니다.", Color.Black, false);
        Add("", Color.Black, false);

        // Only one advice line is shown, checked in this order: closed port 445 first, then the
        // account problem, then success; if none applies, no advice line is added.
        if (acct_ok == false) {
            Add("▶ 445 포트가 닫혀 있습니다. 상대 PC에서 3·4번을 적용하거나 위 방법을 쓰세요. (상대가 NAS/프린터라면 기기의 SMB 공유 설정을 켜야 합니다)", badC, false);
        } else if (pwNull == false) {
            Add("▶ 상대 PC에는 연결되지만 계정/비밀번호가 맞지 않거나 계정 제한이 있습니다. 계정 칸에 '상대PC이름\\ShareUser'와 비밀번호를 넣고 다시 점검하세요.", badC, false);
        } else if (sel_has_test && t.Rc == 0) {
            Add("▶ 접속이 정상입니다. [공유 폴더 열기]를 누르세요.", okC, false);
        }
        // Returns the view to the top so the header is visible after the lines were appended.
        box.SelectionStart = 0;
        box.ScrollToCaret();
    }

    /// <summary>
    /// Probes the signed-in user's account with a blank password and reads the returned code as the
    /// messages state: 1327 means no password, 1326 means a password exists, and 0 means a blank
    /// network logon succeeds. Any other code is shown with its SmbCodeText.
    /// </summary>
    void ToolPwCheck() {
        string u = Environment.UserName;
        Log("──── 내 계정 비밀번호 점검: " + u + " ────", Color.Navy);
        int c = Native.BlankPasswordProbe(u);
        if (c == 1327) {
            Log("  ✖ 이 계정은 비밀번호가 없습니다(빈 암호). Windows가 네트워크(공유) 접속에 이 계정을 쓰지 못하게 막습니다 → '계정 제한' 오류.", Color.Red);
            Log("  해결 ①: 설정 > 계정 > 로그인 옵션 > 암호 > 추가 (이 계정에 비밀번호 설정)", Color.SteelBlue);
            Log("  해결 ②: 접속할 때 비밀번호가 있는 공유 전용 계정(상대PC이름\\ShareUser)으로 접속 ([접속하기]에서 계정 입력 후 [연결하기])", Color.SteelBlue);
            Log("  해결 ③: 불가피하면 [고급 설정 > 공유 설정 목록] '빈 암호 계정의 네트워크 로그인 허용' 적용 (보안 낮춤)", Color.SteelBlue);
        } else if (c == 1326) {
            Log("  ✔ 이 계정에는 비밀번호가 설정되어 있습니다.", Color.ForestGreen);
        } else if (c == 0) {
            Log("  ⚠ 빈 암호로도 네트워크 로그온이 되는 상태입니다. (비밀번호가 없고 빈 암호 제한이 해제됨)", Color.DarkOrange);
        } else {
            Log("  확인할 수 없습니다 (코드 " + c + ": " + SmbCodeText(c) + ")", Color.DarkOrange);
        }
    }

    /// <summary>
    /// A failed WMI query is logged, but the local IP line is still written because it lies outside
    /// the try block.
    /// </summary>
    void ListShares() {
        Log("──── 이 PC의 공유 목록 ────", Color.Navy);
        try {
            using (var srch = new ManagementObjectSearcher("SELECT Name, Path FROM Win32_Share")) {
                foreach (ManagementObject share in srch.Get())
                    Log(string.Format("  \\\\{0}\\{1}  →  {2}", Environment.MachineName, share["Name"], share["Path"]));
            }
        } catch (Exception ex) { Log("  공유 목록 조회 실패: " + ex.Message, Color.Red); }
        Log("  이 PC의 IP: " + string.Join(", ", LocalIps()), Color.SteelBlue);
    }

    /// <summary>
    /// Builds the report text in memory and writes it to the desktop in one call.
    /// </summary>
    void SaveReport() {
        Log("──── 진단 리포트 만드는 중 ────", Color.Navy);
        var sb = new StringBuilder();
        Action<string> Add = s => sb.AppendLine(s);
        string osName = Convert.ToString(GetReg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName"));
        // On build 22000 or later, a ProductName such as "Windows 10 Pro" is written as "Windows
        // 11 Pro"; earlier builds keep the registry text.
        if (Build >= 22000) osName = osName.Replace("Windows 10", "Windows 11");
        // ReleaseId is read only when DisplayVersion is missing.
        string osVer = Convert.ToString(GetReg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion") ?? GetReg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId"));
        Add("ShareMedic 진단 리포트  v4.0.4  -  https://sharetool.example");
        Add("생성 시각: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        Add("라이선스: " + (isPro ? "Pro - " + lic.Name : "무료판"));
        Add("※ 컴퓨터 이름·계정·MAC 주소는 포함하지 않습니다. IP 주소는 포함됩니다.");
        Add("");
        Add("[시스템]");
        Add("  " + osName + " " + osVer + " (빌드 " + Build + ") " + (Environment.Is64BitOperatingSystem ? "64bit" : "32bit"));
        Add("");
        Add("[진단 결과]");
        // A check that throws becomes a failed result carrying the exception message, so one
        // broken check does not stop the report; a null Ok is labelled as a note.
        foreach (var fi in items) {
            CheckResult r;
            try { r = fi.Check(); } catch (Exception ex) { r = new CheckResult(false, "확인 실패: " + ex.Message); }
            Add("  [" + (r.Ok == true ? "정상" : (r.Ok == false ? "조치필요" : "참고")) + "] " + fi.Name);
            Add("        → " + r.Text);
        }
        Add("");
        Add("[네트워크 어댑터]");
        // Loopback and tunnel adapters are skipped; adapters that are not Up get only their name
        // line, without addresses.
        foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
            if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback ||
                ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) continue;
            var p = ni.GetIPProperties();
            Add("  " + ni.Name + "  (" + ni.NetworkInterfaceType + ", " + ni.OperationalStatus + ")");
            if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            Add("      IPv4: " + string.Join(", ", p.UnicastAddresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(a => a.Address.ToString())));
            Add("      게이트웨이: " + string.Join(", ", p.GatewayAddresses.Select(g => g.Address.ToString())));
            Add("      DNS: " + string.Join(", ", p.DnsAddresses.Select(d => d.ToString())));
        }
        Add("");
        Add("[연결 테스트]");
        string gw = GatewayOf();
        Add("  게이트웨이: " + (gw ?? "없음") + (gw != null ? "  Ping " + PingText(gw) : ""));
        // The HTTP probe runs only after DNS resolution works; otherwise it is recorded as
        // skipped.
        bool dns = TryResolve("www.msftconnecttest.com", 3000);
        Add("  DNS 확인: " + (dns ? "정상" : "실패"));
        Add("  외부 접속: " + (dns ? HttpProbe("http://www.msftconnecttest.com/connecttest.txt", 4000) + " (200 = 정상)" : "건너뜀"));
        Add("");
        Add("[공유 이름 목록]");
        try {
            using (var srch = new ManagementObjectSearcher("SELECT Name FROM Win32_Share")) {
                foreach (ManagementObject share in srch.Get()) Add("  " + share["Name"]);
            }
        } catch (Exception ex) { Add("  조회 실패: " + ex.Message); }
        Add("");
        Add("[hosts 파일 사용자 항목]");
        var hs = HostsEntries();
        if (hs.Count == 0) Add("  없음");
        else foreach (string h in hs.Take(50)) Add("  " + h);

        // The file name carries the time to the second, and the file is written as UTF-8.
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ShareMedic_Report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        Log("진단 리포트 저장: " + path, Color.ForestGreen);
        // Explorer is opened with the new file selected; a failure here is ignored because the
        // report is already saved.
        try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
    }

    /// <summary>
    /// Credential enumeration failing ends the tool before any dialog appears; the selection and
    /// the disconnect checkbox are read before the dialog is disposed.
    /// </summary>
    void ToolCreds() {
        List<CredInfo> creds;
        try { creds = Native.EnumCreds(); } catch (Exception ex) { Log("자격 증명 조회 실패: " + ex.Message, Color.Red); return; }
        List<CredInfo> sel; bool net;
        using (var dlg = new CredDialog(creds)) {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            sel = dlg.Selected();
            net = dlg.ChkNet.Checked;
        }
        // Proceeds if either credentials were selected or network disconnection was asked for.
        if (sel.Count == 0 && !net) { MessageBox.Show("선택한 항목이 없습니다.", "ShareMedic"); return; }
            if (!ProGate("저장된 연결 정리", true)) return;
        RunWork(() => {
            Log("──── 저장된 연결 / 자격 증명 정리 ────", Color.Navy);
            foreach (var c in sel) {
                bool ok = Native.CredDeleteW(c.Target, c.Type, 0);
                // The Win32 error is read right after CredDeleteW so that no other call can
                // overwrite it.
                Log("  자격 증명 삭제: " + c.Target + " → " + (ok ? "완료" : "실패 (오류 " + Marshal.GetLastWin32Error() + ")"), ok ? Color.ForestGreen : Color.Red);
            }
            if (net) {
                Log("  네트워크 연결 해제 중... (검은 창이 잠깐 나타날 수 있습니다)");
                // Removes every mapped network connection without prompting; only the last six
                // output lines are logged.
                string outTxt = RunUnelevated(new[] { "net use * /delete /y" }, 20);
                LogTail(outTxt, 6);
                Log("  네트워크 연결 해제 요청 완료", Color.ForestGreen);
            }
            Log("완료. 공유에 다시 접속할 때 계정/비밀번호를 새로 입력하세요.", Color.SteelBlue);
        }, null);
    }

    /// <summary>
    /// Letters already used by any drive are excluded and the rest are listed from Z down to D, so
    /// the highest free letter comes first. Example: with Z in use, the list starts with Y.
    /// </summary>
    List<string> FreeLetters() {
        var used = new HashSet<char>(DriveInfo.GetDrives().Select(d => char.ToUpper(d.Name[0])));
        var free = new List<string>();
        for (char c = 'Z'; c >= 'D'; c--) if (!used.Contains(c)) free.Add(c.ToString());  // A·B(구형 플로피), C(시스템) 제외, Z부터
        return free;
    }

    /// <summary>
    /// Preset values replace the dialog fields only when non-empty; the user name is trimmed but
    /// the password is kept exactly as typed.
    /// </summary>
    void ToolDrive(string presetPath = "", string presetUser = "", string presetPass = "") {
        string path, letter, user, pass;
        bool persist;
        using (var dlg = new DriveDialog(FreeLetters())) {
            if (presetPath.Length > 0) dlg.TxtPath.Text = presetPath;
            if (presetUser.Length > 0) dlg.TxtUser.Text = presetUser;
            if (presetPass.Length > 0) dlg.TxtPass.Text = presetPass;
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            path = dlg.Path;
            // The first combo entry means no drive letter, which MapDrive treats as saving the
            // credential only.
            letter = dlg.CboLetter.SelectedIndex == 0 ? "" : Convert.ToString(dlg.CboLetter.SelectedItem);
            user = dlg.TxtUser.Text.Trim(); pass = dlg.TxtPass.Text;
            persist = dlg.ChkPersist.Checked;
        }
        RunWork(() => MapDrive(path, letter, user, pass, persist), null);
    }

    void MapDrive(string path, string letter, string user, string pass, bool persist) {
        Log("──── 네트워크 드라이브 연결 / 계정 저장 ────", Color.Navy);
        // The host is the first path segment after the leading backslashes, e.g. \\PC1\Docs gives
        // PC1.
        string host = path.TrimStart('\\').Split('\\')[0];
        if (user.Length > 0) {
            if (pass.Length == 0) Log("  ※ 비밀번호가 비어 있으면 Windows가 네트워크 접속을 차단합니다 (계정 제한).", Color.DarkOrange);
            string pw = ArgQuote(pass);   // 따옴표와 끝의 \ 가 인수를 깨지 않도록 이스케이프해서 감싼다
            string us = ArgQuote(user);
            // Stores the credential for the host so later connections to any of its shares can use
            // it; exit code 0 counts as success.
            var pr = RunProc(Path.Combine(Sys32, "cmdkey.exe"), "/add:" + host + " /user:" + us + " /pass:" + pw, true, 180);
            Log("  계정 정보 저장 (" + host + "): " + (pr.Code == 0 ? "완료" : "실패 (코드 " + pr.Code + ")"), pr.Code == 0 ? Color.ForestGreen : Color.Red);
        }
        if (letter.Length == 0) {
            Log("  드라이브 연결 없이 계정만 저장했습니다. 탐색기로 " + path + " 을(를) 엽니다.", Color.SteelBlue);
            try { Process.Start(new ProcessStartInfo(Path.Combine(Root, "explorer.exe"), Q(path)) { UseShellExecute = false }); } catch { }
        } else {
            Log("  " + letter + ": → " + path + "  연결 중... (검은 창이 잠깐 나타날 수 있습니다)");
            // Quotes are removed from the path so they cannot end the quoted argument early.
            string arg = "net use " + letter + ": \"" + path.Replace("\"", "") + "\" /persistent:" + (persist ? "yes" : "no");
            string outTxt = RunUnelevated(new[] { arg }, 30);
            LogTail(outTxt, 6);
            // Success is judged from the command's output text: empty output or a match of the
            // error pattern counts as failure.
            bool ok = outTxt.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(outTxt, @"(시스템 오류|System error|오류\s*\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            Log(ok ? "  연결 요청 완료. 탐색기의 [내 PC]에서 " + letter + ": 드라이브를 확인하세요."
                   : "  연결에 실패한 것 같습니다. 위 메시지를 확인하세요 (오류 53/67 = 경로, 1219 = 기존 연결 정리 필요, 5/1326 = 계정, 1327 = 비밀번호 없는 계정).",
                   ok ? Color.ForestGreen : Color.Firebrick);
        }
    }

    // 공유할 수 없는 폴더인지(시스템 드라이브·Windows·Program Files·사용자 프로필 자체)
    string UnsafeShareReason(string folder) {
        // Trailing backslashes are dropped so "D:\Data\" and "D:\Data" compare equal. The nested
        // tests are case-insensitive. "under" also requires a backslash after the prefix, so
        // "C:\Windows2" is not treated as inside "C:\Windows".
        string f = folder.TrimEnd('\\');
        Func<string, bool> same = (p) => !string.IsNullOrEmpty(p) && string.Equals(f, p.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        Func<string, bool> under = (p) => !string.IsNullOrEmpty(p) && (same(p) || f.StartsWith(p.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
        // The root of Root, e.g. "C:\", becomes "C:" after trimming and blocks only the drive
        // itself, not its subfolders.
        if (same(Path.GetPathRoot(Root))) return "시스템 드라이브 전체는 공유할 수 없습니다. 하위 폴더를 선택하세요.";
        if (under(Root)) return "Windows 폴더는 공유할 수 없습니다.";
        if (under(Environment.GetEnvironmentVariable("ProgramFiles")) || under(Environment.GetEnvironmentVariable("ProgramFiles(x86)")) || under(Environment.GetEnvironmentVariable("ProgramData"))) return "Program Files / ProgramData 폴더는 공유할 수 없습니다.";
        string up = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Blocks both the profile folder itself and its parent folder, but still allows subfolders
        // of the profile.
        if (!string.IsNullOrEmpty(up) && (same(up) || same(Path.GetDirectoryName(up)))) return "사용자 프로필 폴더 전체는 공유할 수 없습니다. 하위 폴더(예: 문서)를 선택하세요.";
        return null;
    }

    /// <summary>
    /// The order of steps is: input dialog, blocked-folder check, existing-account warning,
    /// duplicate-share warning, summary confirmation, ProGate, and finally CreateShare in the
    /// background with AskReboot as the follow-up.
    /// </summary>
    void ToolShare() {
        string folder, name; bool write, setup, usePw; string acct = "", pw = "";
        using (var dlg = new ShareDialog()) {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            folder = dlg.Folder; name = dlg.ShareName; write = dlg.Write; setup = dlg.Setup;
            usePw = dlg.UsePassword; acct = dlg.Account; pw = dlg.Password;
        }
        string unsafeReason = UnsafeShareReason(folder);
        if (unsafeReason != null) { MessageBox.Show(unsafeReason, "공유할 수 없는 폴더", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // The No button is the default, and anything but Yes cancels, because going on replaces
        // the existing account's password.
        if (usePw && Native.UserExists(acct) && MessageBox.Show("'" + acct + "' 계정이 이 PC에 이미 있습니다.\n\n계속하면 이 계정의 비밀번호가 입력한 값으로 바뀝니다.\n(평소 Windows 로그인에 쓰는 계정이라면 로그인 비밀번호도 바뀌므로 '아니요'를 누르고 다른 이름을 쓰세요)\n\n비밀번호를 변경할까요?", "기존 계정", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        string acctDesc = usePw ? "계정 '" + acct + "' (비밀번호 접속)" : "Everyone";
        // A folder path of three characters or fewer, such as "D:\", is treated as a whole drive
        // and gets an extra note.
        string msg = "다음 내용으로 공유를 만듭니다.\n\n• 폴더: " + folder + "\n• 공유 이름: " + name + "\n• 접속 권한: " + acctDesc + " - " + (write ? "읽기 + 쓰기 (수정 가능)" : "읽기 전용")
                   + (folder.Length <= 3 ? "\n\n※ 드라이브 전체를 공유합니다. 필요한 하위 폴더만 공유하는 것을 권장합니다." : "")
                   + (ShareExists(name) ? "\n\n※ 같은 이름의 기존 공유가 있어 교체됩니다." : "")
                   + "\n\n진행할까요?";

        // A name that already exists needs an explicit Yes before the general summary is shown;
        // the default button is No.
        if (ShareExists(name) && MessageBox.Show(
            "'" + name + "' 이름의 공유가 이미 있습니다. 다른 PC가 사용 중일 수 있습니다!\n\n" +
            "교체하면 공유/폴더 권한이 바뀌어 기존 접속이 끊기거나 접근할 수 없게 될 수 있습니다.\n" +
            "• 이미 잘 쓰던 공유라면 이 PC에서는 공유를 건드리지 말고, 접속이 안 되는 PC에서 [업데이트 후 공유 복구]를 쓰세요.\n" +
            "• 새로 만들려면 다른 이름을 쓰세요.\n\n" +
            "그래도 교체할까요?", "기존 공유가 있습니다",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

        if (MessageBox.Show(msg, "공유 폴더 만들기", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            if (!ProGate("공유 폴더 만들기", true)) return;
        RunWork(() => CreateShare(folder, name, write, setup, usePw, acct, pw), AskReboot);
    }
}
