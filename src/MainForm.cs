/*
 * Repairs Windows sharing from a form: system tools run with time limits, registry keys are
 * exported for undo, progress is appended to a coloured log, and SMB error codes are turned into
 * messages. Long jobs go through RunWork on a background STA thread. A shared job number stops a
 * job the user walked away from with AbortWork from re-enabling the buttons. LocalRanges turns the
 * chosen adapters into IPv4 scan ranges for TcpOpen, PingMs, ReverseDns and NbName to probe.
 * UsbCodeForExe reads the launch drive's code once and caches it, and the machine code is derived
 * from the registry MachineGuid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

partial class MainForm : Form
{
    // ---------------------------------------------------------- 공용 유틸
    static object Prop(object o, string n) { return o.GetType().InvokeMember(n, System.Reflection.BindingFlags.GetProperty, null, o, null); }
    /// <summary>
    /// Late-bound property write by name through reflection, the counterpart of Prop above.
    /// </summary>
    static void SetProp(object o, string n, object v) { o.GetType().InvokeMember(n, System.Reflection.BindingFlags.SetProperty, null, o, new object[]{ v }); }
    static object Call(object o, string n, params object[] a) { return o.GetType().InvokeMember(n, System.Reflection.BindingFlags.InvokeMethod, null, o, a); }

    /// <summary>
    /// Wraps a value in double quotes for a command line; a path ending in a backslash gets a
    /// second one, so C:\dir\ becomes "C:\dir\\".
    /// </summary>
    static string Q(string s) {
        // CommandLineToArgvW 규칙: 끝의 백슬래시가 닫는 따옴표를 이스케이프하지 않도록 두 배로 만든다
        if (s.EndsWith("\\")) s += "\\";
        return "\"" + s + "\"";
    }

    // ---------------------------------------------------------- 작업 기록
    void Log(string text, Color color) {
        // Calls from worker threads are sent to the UI thread with a blocking Invoke, so each line
        // is written before the caller continues.
        if (logBox.InvokeRequired) { logBox.Invoke((Action)delegate { Log(text, color); }); return; }
        // The empty selection is moved to the end so the colour set next applies only to the text
        // appended after it.
        logBox.SelectionStart = logBox.TextLength;
        logBox.SelectionLength = 0;
        logBox.SelectionColor = color;
        logBox.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text + "\r\n");
        logBox.ScrollToCaret();
    }

    void Log(string text) { Log(text, Color.Black); }

    /// <summary>
    /// Runs an action on the UI thread, directly when already there.
    /// </summary>
    void Ui(Action a) {
        if (InvokeRequired) Invoke(a); else a();
    }

    // --- 프로세스 실행 ---------------------------------------------------

    /// <summary>구형 net*.exe 는 출력을 OEM 코드 페이지로 낸다 (UTF-8 로 읽으면 깨진다)</summary>
    ProcResult RunProc(string file, string args, bool quiet = false, int timeoutSec = 180) {
        // Stdout and stderr are both redirected and read with the OEM encoding held in Oem.
        ProcessStartInfo psi = new ProcessStartInfo(file, args);
        psi.UseShellExecute = false; psi.CreateNoWindow = true;
        psi.RedirectStandardInput = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = Oem; psi.StandardErrorEncoding = Oem;

        StringBuilder sb = new StringBuilder();
        // Stays -1 if the exit code cannot be read, for example after a kill that did not finish.
        int code = -1;
        bool timedOut = false;
        // using 으로 감싸서 핸들이 새지 않게 한다
        using (Process p = new Process()) {
            p.StartInfo = psi;
            // One handler serves both streams, so the output interleaves in arrival order; the
            // lock guards against the two reader threads appending at once.
            DataReceivedEventHandler h = delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (sb) { sb.AppendLine(e.Data); } };
            p.OutputDataReceived += h; p.ErrorDataReceived += h;
            p.Start();
            try { p.StandardInput.Close(); } catch { }   // 자식이 입력을 기다려 멈추지 않도록
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            // 응답 없는 명령에 막히지 않도록 시간 제한
            if (!p.WaitForExit(timeoutSec * 1000)) { timedOut = true; try { p.Kill(); } catch { } try { p.WaitForExit(3000); } catch { } }
            else p.WaitForExit();      // 인수 없는 WaitForExit 로 비동기 출력까지 다 받는다
            // Reading ExitCode can throw when the process has not exited, so the failure is
            // swallowed and -1 is kept.
            try { code = p.ExitCode; } catch { }
        }
        string outp; lock (sb) { outp = sb.ToString(); }
        // Only the last six cleaned lines are logged; the caller still receives the full output.
        if (!quiet) LogTail(outp, 6);
        if (timedOut) Log("    (" + Path.GetFileName(file) + " 응답이 " + timeoutSec + "초 넘게 없어 중단했습니다)", Color.DarkOrange);
        return new ProcResult { Code = code, Output = outp };
    }

    /// <summary>
    /// Keeps the last n non-empty lines. A line "10%\r50%\r100%" reduces to "100%", and lines such
    /// as "[====  45.0%" are dropped. With 10 lines and n = 6, the first 4 are skipped.
    /// </summary>
    void LogTail(string outp, int n) {
        // 줄 끝의 CR(CRLF)은 떼고, 캐리지리턴으로 덮어쓴 줄은 마지막 조각만 보이고, 진행 막대 줄은 뺀다
        List<string> lines = outp.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.TrimEnd('\r').Split(new char[] { '\r' }).Last().Trim()).Where(l => l.Length > 0 && !Regex.IsMatch(l, @"^\[=*\s*[\d\.]+%")).ToList();
        foreach (string l in lines.Skip(Math.Max(0, lines.Count - n)))
            Log("    " + l, Color.DimGray);
    }

    /// <summary>탐색기를 거쳐 일반 권한으로 명령들을 실행하고, 출력은 임시 파일로 받는다.
    /// 그렇게 되지 않으면 관리자 권한으로 직접 실행한다.</summary>
    string RunUnelevated(string[] commands, int timeoutSec) {
        // A fresh GUID keeps the batch, output and marker files of concurrent calls apart.
        string unique = Guid.NewGuid().ToString("N");
        string tmp = Path.GetTempPath();
        string bat = Path.Combine(tmp, "ShareMedic_" + unique + ".bat");
        string outFile = Path.Combine(tmp, "ShareMedic_" + unique + ".out");
        string doneFile = Path.Combine(tmp, "ShareMedic_" + unique + ".done");
        try {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("@echo off");
            // Each command appends both stdout and stderr to one output file, in command order.
            foreach (string c in commands) sb.AppendLine(c + " >> \"" + outFile + "\" 2>&1");
            // The marker file is created only after every command has finished, so it signals
            // completion to the polling loop below.
            sb.AppendLine("echo.>\"" + doneFile + "\"");
            sb.AppendLine("exit");
            // The batch file is written in the OEM code page, matching how the output file is read
            // back.
            File.WriteAllText(bat, sb.ToString(), Oem);
            // The batch is handed to explorer.exe so that it runs with explorer's token rather
            // than this process's; the call returns at once and does not wait.
            Process.Start(new ProcessStartInfo(Path.Combine(Root, "explorer.exe"), "\"" + bat + "\"") { UseShellExecute = false });
            Stopwatch sw = Stopwatch.StartNew();
            while (!File.Exists(doneFile) && sw.Elapsed.TotalSeconds < timeoutSec) Thread.Sleep(200);
            if (File.Exists(doneFile)) {
                // A short pause after the marker before reading the output file.
                Thread.Sleep(150);
                return File.Exists(outFile) ? File.ReadAllText(outFile, Oem) : string.Empty;
            }
        } catch { }
        finally {
            // The batch, output and marker are removed on every path, including the early return
            // with output (its text is read before this runs).
            try { File.Delete(bat); } catch { }
            try { File.Delete(outFile); } catch { }
            try { File.Delete(doneFile); } catch { }
        }
        // 일반 권한 실행이 안 되면 관리자 권한으로 직접 실행한다
        Log("  일반 권한 실행에 실패하여 관리자 권한으로 대신 실행합니다 (탐색기에 바로 안 보일 수 있음)." , Color.DarkOrange);
        StringBuilder one = new StringBuilder();
        // The fallback runs each command separately through cmd /c with a 180-second limit and its
        // output unlogged, then joins the outputs.
        foreach (string c in commands) one.AppendLine(RunProc(Path.Combine(Sys32, "cmd.exe"), "/c " + c, true, 180).Output);
        try { File.Delete(outFile); } catch { }
        return one.ToString();
    }

    // ---------------------------------------------------------- 작업 실행 / 중단

    void RunWork(Action work, Action after) {
        // workSeq is incremented here and again by AbortWork; a finishing thread compares its own
        // number with the current one to tell whether it is still the active job.
        int my = ++workSeq;           // 중단한 뒤 뒤늦게 끝난 작업이 버튼을 다시 켜지 않도록 작업 번호를 매긴다
        workStarted = DateTime.Now;
        SetBusy(true);
        // An exception from work is logged in red, and the finally block still schedules the
        // completion step.
        Thread th = new Thread(delegate() {
            try { work(); }
            catch (Exception ex) { Log("오류: " + ex.Message, Color.Red); }
            finally {
                // Completion is posted asynchronously to the UI thread; if the form is already
                // gone, BeginInvoke throws and the exception is ignored.
                try { BeginInvoke((Action)delegate {
                    if (my != workSeq) { Log("(중단했던 이전 작업이 뒤늦게 끝났습니다. 결과는 위 기록을 확인하세요.)", Color.DimGray); return; }
                    // The after callback runs only for the job that is still current, and only
                    // after the buttons are re-enabled.
                    SetBusy(false); if (after != null) after(); }); }
                catch { }
            }
        });
        // The worker is a background STA thread, so it does not keep the process alive on exit.
        th.SetApartmentState(ApartmentState.STA); th.IsBackground = true; th.Start();
        // A one-shot 10-second UI timer shows the abort button only if the same job is still
        // running by then.
        System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer { Interval = 10000 };
        tm.Tick += delegate {
            tm.Stop(); tm.Dispose();
            if (busy && my == workSeq && bAbort != null) bAbort.Visible = true;
        };
        tm.Start();
    }

    /// <summary>
    /// The confirmation defaults to No (Button2), so pressing Enter keeps waiting.
    /// </summary>
    void AbortWork() {
        if (!busy) return;
        if (MessageBox.Show("진행 중인 작업을 기다리지 않고 화면을 풉니다.\n\n※ 이미 시작된 작업은 강제로 끊지 않아서 백그라운드에서 계속될 수 있고, 끝나면 결과가 작업 기록에 남습니다.\n※ 설정을 바꾸는 중이었다면 끝날 때까지 기다리는 편이 안전합니다.\n\n화면을 풀까요?", "작업 중단", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // Raising the number makes the old job's completion take the early branch in RunWork,
        // which only logs.
        workSeq++;                    // 이제 이전 작업의 완료를 무시한다
        SetBusy(false);
        Log("──── 사용자가 [작업 중단]으로 화면을 풀었습니다 (" + (int)(DateTime.Now - workStarted).TotalSeconds + "초 경과). 진행 중이던 작업은 백그라운드에서 계속될 수 있습니다. ────", Color.DarkOrange);
        try {
            // If share_steps.txt exists in WorkDir, its path is logged for the user to check.
            string tf = Path.Combine(WorkDir, "share_steps.txt");
            if (File.Exists(tf)) {
                Log("  멈춘 위치는 이 파일의 마지막 줄에 있습니다: " + tf, Color.DimGray);
            }
        } catch { }
    }

    /// <summary>
    /// Toggles every button in buttons together; the abort button is hidden only when leaving the
    /// busy state, because RunWork's timer shows it.
    /// </summary>
    void SetBusy(bool on) {
        busy = on;
        foreach (Button b in buttons) b.Enabled = !on;
        if (!on && bAbort != null) bAbort.Visible = false;
        Cursor = on ? Cursors.WaitCursor : Cursors.Default;
    }

    void Backup() {
        // Runs at most once while backupDone stays true, so a later backup cannot overwrite the
        // first one.
        if (backupDone) return;
        Directory.CreateDirectory(WorkDir);
        // 되돌리기를 위한 백업
        Dictionary<string, string> map = new Dictionary<string, string>();
        map["LanmanWorkstation.reg"] = @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters";
        map["LanmanServer.reg"] = @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";
        map["Policy_LanmanWorkstation.reg"] = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\LanmanWorkstation";
        map["Print.reg"] = @"HKLM\SYSTEM\CurrentControlSet\Control\Print";
        map["Policy_Printers.reg"] = @"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\Printers";
        map["InternetSettings_HKCU.reg"] = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        // Each key is exported by reg.exe with /y, which overwrites an existing file of the same
        // name; the output is not logged.
        foreach (KeyValuePair<string, string> kv in map)
            RunProc(Path.Combine(Sys32, "reg.exe"), "export \"" + kv.Value + "\" \"" + Path.Combine(WorkDir, kv.Key) + "\" /y", true, 180);
        backupDone = true;
        Log("레지스트리 백업 완료: " + WorkDir, Color.SteelBlue);
    }

    /// <summary>
    /// Writes an HKLM string, or an expandable string when expand is true, creating the key if
    /// needed, and passes the old value to NoteReg.
    /// </summary>
    static void SetRegString(string sub, string name, string value, bool expand = false) {
        object old = null; bool wasString = true;
        // The old value is read first. wasString is false only when the old value was a DWORD. A
        // missing key or value leaves old null and wasString true, because GetValueKind throws and
        // the exception is swallowed.
        try { using (RegistryKey hk = HKLM) using (RegistryKey k = hk.OpenSubKey(sub)) { if (k != null) { old = k.GetValue(name); wasString = k.GetValueKind(name) != RegistryValueKind.DWord; } } } catch { }
        using (RegistryKey hk = HKLM) using (RegistryKey k = hk.CreateSubKey(sub)) { k.SetValue(name, value, expand ? RegistryValueKind.ExpandString : RegistryValueKind.String); }
        NoteReg("HKLM", sub, name, old, wasString, value, true);
    }

    static string AccountOf(string sid) {
        try {
            string full = (new SecurityIdentifier(sid).Translate(typeof(NTAccount))).Value;
            int i = full.LastIndexOf('\\');
            return i >= 0 ? full.Substring(i + 1) : full;
        } catch { return null; }
    }

    /// <summary>
    /// A missing service or a failed query counts as not running.
    /// </summary>
    static bool ServiceRunning(string name) {
        try { using (System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController(name)) { return sc.Status == System.ServiceProcess.ServiceControllerStatus.Running; } } catch { return false; }
    }

    /// <summary>켜져 있는 실제(가상이 아닌) 유선·무선 어댑터</summary>
    static List<NetworkInterface> PhysicalUpAdapters() {
        // Keeps adapters that are up and of an Ethernet or wireless type. Description checks are
        // made on a lowercased copy, so they ignore case.
        List<NetworkInterface> list = new List<NetworkInterface>();
        foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()) {
            if (n.OperationalStatus != OperationalStatus.Up) continue;
            switch (n.NetworkInterfaceType) {
                case NetworkInterfaceType.Ethernet: case NetworkInterfaceType.Wireless80211:
                case NetworkInterfaceType.GigabitEthernet: case NetworkInterfaceType.FastEthernetT: case NetworkInterfaceType.FastEthernetFx: break;
                default: continue;
            }
            string desc = (n.Description ?? string.Empty).ToLowerInvariant();
            // Adapters whose description contains any of these keywords are skipped.
            if (desc.Contains("virtual") || desc.Contains("vmware") || desc.Contains("hyper-v") || desc.Contains("bluetooth")
                || desc.Contains("tap-") || desc.Contains("vethernet") || desc.Contains("loopback") || desc.Contains("wan miniport")) continue;
            list.Add(n);
        }
        return list;
    }

    static string SmbCodeText(int rc) {
        switch (rc) {
            case 0: return "성공";
            case 5: return "액세스 거부 (5) - 서버에는 도달했으나 계정/권한 필요";
            case 53: return "네트워크 경로를 찾을 수 없음 (53 = 0x80070035)";
            case 64: return "지정한 네트워크 이름을 더 이상 사용할 수 없음 (64)";
            case 67: return "네트워크 이름을 찾을 수 없음 (67 = 0x80070043)";
            case 86: return "네트워크 암호가 올바르지 않음 (86)";
            case 1203: return "이 경로를 처리할 네트워크 공급자가 없음 (1203) - 이 PC의 네트워크 공급자/Workstation 문제";
            case 1219: return "같은 서버에 다른 계정으로 이미 연결되어 있음 (1219) - 연결/자격 증명 정리 필요";
            case 1231: return "네트워크 위치에 연결할 수 없음 (1231)";
            case 1272: return "보안 정책이 인증 없는 게스트 접속을 차단함 (1272) - 계정/비밀번호 필요";
            case 1326: return "계정 또는 비밀번호가 올바르지 않음 (1326)";
            case 1327: return "계정 제한 (1327) - 비밀번호 없는(빈 암호) 계정이거나 로그온 시간/정책 제한";
            case 1328: return "허용되지 않은 로그온 시간 (1328)";
            case 1329: return "이 컴퓨터에서는 해당 계정으로 로그온할 수 없음 (1329)";
            case 1330: return "비밀번호가 만료됨 (1330)";
            case 1331: return "계정이 사용 안 함 상태임 (1331)";
            case 1355: return "도메인/PC 이름을 찾을 수 없음 (1355) - 계정의 'PC이름\\사용자' 부분 확인";
            case 1385: return "이 계정은 네트워크 로그온이 허용되지 않음 (1385) - 보안 정책(네트워크에서 이 컴퓨터 액세스)";
            case 1909: return "계정이 잠김 (1909)";
            case 1208: return "공급자 확장 오류 (1208) - 상세 원인이 따로 있음";
            // Unlisted codes use the system's Win32 message text followed by the number in
            // parentheses; the number alone remains if that lookup throws.
            default:
                string m = string.Empty;
                try { m = new System.ComponentModel.Win32Exception(rc).Message; } catch { }
                return m + " (" + rc + ")";
        }
    }

    /// <summary>로그온 단계까지 갔으므로 서버에 "닿았다"로 본다 (계정·암호 문제는 이 기기의 네트워크 문제가 아님)</summary>
    static bool SmbReached(int rc) {
        // Path and provider errors such as 53, 67, 1203, 1231, 64 and 1208 return false; only
        // success and logon-stage failures return true.
        return rc == 0 || rc == 5 || rc == 86 || rc == 1326 || rc == 1272 || rc == 1219 || rc == 1327 || rc == 1328 || rc == 1329 || rc == 1330 || rc == 1331 || rc == 1385 || rc == 1909;
    }

    /// <summary>
    /// Appends the detail text only when it is non-empty.
    /// </summary>
    static string WithDetail(int rc, string detail) {
        return SmbCodeText(rc) + (string.IsNullOrEmpty(detail) ? string.Empty : "  / 상세: " + detail);
    }

    // ------------------------------------------------------------ 자동으로 찾기

    static uint ToUInt(IPAddress a) { byte[] b = a.GetAddressBytes(); return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3]; }
    static IPAddress FromUInt(uint u) { return new IPAddress(new byte[] { (byte)(u >> 24), (byte)(u >> 16), (byte)(u >> 8), (byte)u }); }

    static AdapterPick.Nic ToNic(NetworkInterface n) {
        // Converts a live adapter into the plain record that AdapterPick.Decide reasons over.
        var nic = new AdapterPick.Nic { Name = n.Name, Description = n.Description ?? string.Empty, Up = n.OperationalStatus == OperationalStatus.Up };
        NetworkInterfaceType t = n.NetworkInterfaceType;
        nic.Type = t == NetworkInterfaceType.Loopback ? "loopback" : t == NetworkInterfaceType.Tunnel ? "tunnel" : t == NetworkInterfaceType.Wireless80211 ? "wireless" :
            (t == NetworkInterfaceType.Ethernet || t == NetworkInterfaceType.GigabitEthernet || t == NetworkInterfaceType.FastEthernetT || t == NetworkInterfaceType.FastEthernetFx) ? "ethernet" : "other";
        nic.VirtualByName = AdapterPick.IsVirtualName(nic.Description);
        string d = nic.Description.ToLowerInvariant();
        nic.Bluetooth = d.Contains("bluetooth");
        try {
            IPInterfaceProperties props = n.GetIPProperties();
            foreach (GatewayIPAddressInformation g in props.GatewayAddresses) {
                // Only a non-zero IPv4 gateway sets HasGateway.
                if (g.Address != null && g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !g.Address.ToString().Equals("0.0.0.0")) nic.HasGateway = true;
            }
            foreach (UnicastIPAddressInformation u in props.UnicastAddresses) {
                // Link-local 169.254.x.x addresses do not count toward HasIpv4.
                if (u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !u.Address.ToString().StartsWith("169.254.")) nic.HasIpv4 = true;
            }
        } catch { }
        return nic;
    }

    /// <summary>
    /// Builds scan ranges from the adapters AdapterPick.Decide selects, and records a reason for
    /// every adapter and address it uses or skips.
    /// </summary>
    static List<NetRange> LocalRanges() {
        var list = new List<NetRange>();
        var seen = new HashSet<string>();
        var report = new List<string>();
        NetworkInterface[] all = NetworkInterface.GetAllNetworkInterfaces();
        List<AdapterPick.Nic> nics = all.Select(ToNic).ToList();
        // choices[i] is paired with all[i] below, so Decide's list must keep the order and length
        // of nics.
        List<AdapterPick.Choice> choices = AdapterPick.Decide(nics);

        report.Add("어댑터 " + all.Length + "개 중 사용 " + choices.Count(c => c.Use) + "개 (선택 기준: 기본 게이트웨이가 있는 어댑터 우선, 가상 어댑터라도 게이트웨이가 있으면 사용)");

        for (int i = 0; i < all.Length; i++) {
            NetworkInterface n = all[i]; AdapterPick.Choice ch = choices[i];
            // Adapters that are down and not chosen are skipped without a report line.
            if (n.OperationalStatus != OperationalStatus.Up && !ch.Use) continue;
            if (!ch.Use) { report.Add(n.Name + " (" + n.Description + ") → 제외: " + ch.Reason); continue; }
            foreach (UnicastIPAddressInformation ip in n.GetIPProperties().UnicastAddresses) {
                if (ip.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || ip.IPv4Mask == null) continue;
                string label = n.Name + " " + ip.Address + " / " + ip.IPv4Mask;
                if (ip.Address.ToString().StartsWith("169.254.")) { report.Add(label + " → 건너뜀 (자동 사설 주소: DHCP 를 받지 못함)"); continue; }
                // ScanPlan.Make works on uint addresses and may narrow a large prefix; an invalid
                // plan is reported with its note and skipped.
                ScanPlan.Plan p = ScanPlan.Make(ToUInt(ip.Address), ToUInt(ip.IPv4Mask));
                if (!p.Valid) { report.Add(label + " → 건너뜀 (" + p.Note + ")"); continue; }
                // Ranges are de-duplicated on First and Prefix, so two adapters on the same subnet
                // yield one range.
                string key = p.First + "/" + p.Prefix;
                if (!seen.Add(key)) { report.Add(label + " → 같은 범위가 이미 있어 건너뜀"); continue; }
                report.Add(label + " → 검색 범위 /" + p.Prefix + (p.Narrowed ? " (원래 /" + p.OriginalPrefix + " 를 좁힘)" : string.Empty) + " · " + ch.Reason);
                list.Add(new NetRange { First = p.First, Last = p.Last, Prefix = p.Prefix, Text = FromUInt(p.First - 1u) + "/" + p.Prefix, Narrowed = p.Narrowed, Note = p.Note, Adapter = n.Name });
            }
        }
        // Stored in a static field, so each call replaces the previous report.
        lastRangeReport = report;    // 어댑터·범위마다 쓰거나 건너뛴 이유
        return list;
    }

    /// <summary>
    /// Returns false when the connect has not completed within ms; leaving the using block disposes
    /// the socket.
    /// </summary>
    static bool TcpOpen(string host, int port, int ms) {
        try {
            using (TcpClient c = new TcpClient()) {
                IAsyncResult ar = c.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(ms)) return false;
                c.EndConnect(ar); return c.Connected;
            }
        } catch { return false; }
    }
    /// <summary>
    /// Returns the round-trip time in milliseconds on success, and -1 on any other status or
    /// exception.
    /// </summary>
    static long PingMs(string host, int ms) {
        try {
            using (System.Net.NetworkInformation.Ping p = new System.Net.NetworkInformation.Ping()) {
                System.Net.NetworkInformation.PingReply r = p.Send(host, ms);
                return r.Status == System.Net.NetworkInformation.IPStatus.Success ? r.RoundtripTime : -1;
            }
        } catch { return -1; }
    }
    /// <summary>
    /// Returns null on timeout, on error, or when the reverse lookup only echoes the IP back.
    /// </summary>
    static string ReverseDns(string ip, int ms) {
        try {
            IAsyncResult ar = Dns.BeginGetHostEntry(ip, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(ms)) return null;
            string host = Dns.EndGetHostEntry(ar).HostName;
            if (string.IsNullOrEmpty(host) || host == ip) return null;
            int dot = host.IndexOf('.');                     // 「PC-FRONT.corp.local」 → 「PC-FRONT」
            return dot > 0 ? host.Substring(0, dot) : host;
        } catch { return null; }
    }

    // NetBIOS 노드 상태 질의 (RFC 1002) — IP로 PC 이름을 묻는 표준 절차 (nbtstat -A 와 같은 방식)
    static byte[] BuildNbQuery() {
        // A fixed 50-byte query; bytes not set below stay zero.
        byte[] p = new byte[50];
        p[0] = 0x80; p[1] = 0x94; p[5] = 0x01;      // 트랜잭션 0x8094, 질문 1개
        p[12] = 0x20; p[13] = 0x43; p[14] = 0x4B;   // * 이름을 NetBIOS 형식으로 부호화한 값
        for (int i = 15; i <= 44; i++) p[i] = 0x41;
        p[45] = 0x00; p[47] = 0x21; p[48] = 0x00; p[49] = 0x01;   // NBSTAT, IN
        return p;
    }

    /// <summary>NetBIOS 응답에서 컴퓨터 이름(고유 &lt;00&gt;)과 작업 그룹(그룹 &lt;00&gt;)을 꺼낸다</summary>
    static string ParseNbResponse(byte[] r, System.Text.Encoding enc, out string workgroup) {
        workgroup = null; string unique = null;
        // 58 bytes is the minimum: the name count is at offset 56 and the first entry starts at
        // 57.
        if (r == null || r.Length < 58) return null;
        int names = r[56];
        for (int i = 0; i < names; i++) {
            // Each entry is 18 bytes: a 15-byte name, the suffix byte at +15 and flags at +16,
            // whose top bit marks a group name. Entry 1 starts at offset 75.
            int off = 57 + i * 18;
            // A count larger than the received data stops the loop at the last complete entry.
            if (off + 18 > r.Length) break;
            byte id = r[off + 15];
            bool group = (r[off + 16] & 0x80) != 0;
            if (id != 0x00) continue;                              // <00> = 워크스테이션 서비스 (컴퓨터 이름)
            // Padding spaces are trimmed first, then trailing NUL characters.
            string nm = enc.GetString(r, off, 15).Trim().TrimEnd('\0');
            if (nm.Length == 0) continue;
            if (!group && unique == null) unique = nm; else if (group && workgroup == null) workgroup = nm;
        }
        return unique;
    }

    /// <summary>
    /// Sends the query to UDP port 137. A receive timeout of ms or any socket error returns null,
    /// with workgroup already set to null.
    /// </summary>
    static string NbName(string ip, int ms, System.Text.Encoding enc, out string workgroup) {
        workgroup = null;
        try {
            using (UdpClient u = new UdpClient()) {
                u.Client.ReceiveTimeout = ms;
                u.Connect(ip, 137);
                byte[] q = BuildNbQuery();
                u.Send(q, q.Length);
                IPEndPoint ep = null;
                byte[] r = u.Receive(ref ep);
                return ParseNbResponse(r, enc, out workgroup);
            }
        } catch { return null; }
    }

    static bool RunningFromRemovable() {
        try {
            string root = Path.GetPathRoot(Application.ExecutablePath);
            // UNC paths, or paths with no root, are never treated as removable.
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\")) return false;
            DriveInfo d = new DriveInfo(root);
            return d.DriveType == DriveType.Removable;
        } catch { return false; }
    }

    static bool CanWriteExeFolder() {
        try {
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            // Probes writability by creating and deleting a randomly named file next to the
            // executable.
            string f = Path.Combine(dir, ".sm_w_" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(f, "x"); File.Delete(f);
            return true;
        } catch { return false; }
    }

    /// <summary>
    /// Null when the executable's folder cannot be determined.
    /// </summary>
    static string LicFilePath { get { try { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ShareMedic.lic"); } catch { return null; } } }

    static string MachineCode() {
        string id = null;
        // Falls back to the machine name when MachineGuid is missing or not a string.
        try { id = GetReg(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid") as string; } catch { }
        if (string.IsNullOrEmpty(id)) id = Environment.MachineName;
        string b = Lic.Base32(P256.Sha(Encoding.UTF8.GetBytes("ShareMedic|" + id)), 10);
        // Splits the first 16 characters of the encoded hash into four groups of four joined by
        // hyphens.
        return b.Substring(0, 4) + "-" + b.Substring(4, 4) + "-" + b.Substring(8, 4) + "-" + b.Substring(12, 4);
    }

    static string UsbCodeLine() {
        string info;
        string code = UsbCodeForExe(out info);
        // Empty when the launch drive gave no code.
        return code == null ? string.Empty : UsbId.Pretty(code);
    }

    static List<UsbDriveRow> ListUsbDrives() {
        List<UsbDriveRow> rows = new List<UsbDriveRow>();
        try {
            foreach (DriveInfo d in DriveInfo.GetDrives()) {
                try {
                    // Only ready removable and fixed drives are considered.
                    if (!d.IsReady || (d.DriveType != DriveType.Removable && d.DriveType != DriveType.Fixed)) continue;
                    string serial, label, reason;
                    bool isUsb = UsbId.TryRead(d.RootDirectory.FullName, out serial, out label, out reason);
                    if (!isUsb && d.DriveType == DriveType.Fixed) continue;   // USB 로 읽히지 않는 고정 디스크는 목록에서 뺀다
                    string name = string.Empty;
                    try { name = d.VolumeLabel; } catch { }
                    if (string.IsNullOrEmpty(name)) name = label ?? string.Empty;
                    rows.Add(new UsbDriveRow {
                        Drive = d.Name.TrimEnd('\\'), Label = name, Size = UsbTool.SizeText(d.TotalSize),
                        Code = isUsb ? UsbId.Pretty(UsbId.Code(serial)) : null, Reason = isUsb ? string.Empty : reason });
                } catch { }
            }
        } catch { }
        return rows;
    }

    void ShowUsbPicker() {
        // The enumerator itself is passed, not a list of drives. The first callback opens the
        // purchase page for a code, and the second copies the code, ignoring clipboard errors.
        using (UsbPickDialog pick = new UsbPickDialog(ListUsbDrives, delegate(string code) {
            OpenSite(UsbTool.BuyPath(code, "usb"), true);
        }, delegate(string code) { try { Clipboard.SetText(code); } catch { } })) {
            pick.ShowDialog(this);
        }
    }

    /// <summary>이 프로그램이 실행된 드라이브의 USB 코드 (한 번만 읽어 둔다)</summary>
    public static string UsbCodeForExe(out string info) {
        // usbCodeDone is set before reading, so a failed read is not retried, and later calls
        // return the cached result.
        if (!usbCodeDone) {
            usbCodeDone = true; usbCodeCache = null;
            try {
                string root = Path.GetPathRoot(Application.ExecutablePath) ?? string.Empty;
                string serial, label, reason;
                // On success, info holds the volume label; on failure, it holds the reason or
                // exception message.
                if (UsbId.TryRead(root, out serial, out label, out reason)) { usbCodeCache = UsbId.Code(serial); usbInfoCache = label; }
                else usbInfoCache = reason;
            } catch (Exception ex) { usbInfoCache = ex.Message; }
        }
        info = usbInfoCache ?? string.Empty;
        return usbCodeCache;
    }
}
