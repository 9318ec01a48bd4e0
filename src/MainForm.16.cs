using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Principal;
using System.ServiceProcess;

internal partial class MainForm : Form
{
    private const string RegWks = @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters";
    private const string RegSrv = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";
    private const string RegWksPolicy = @"SOFTWARE\Policies\Microsoft\Windows\LanmanWorkstation";
    private const string RegPrint = @"SYSTEM\CurrentControlSet\Control\Print";
    private const string RegPnP = @"SOFTWARE\Policies\Microsoft\Windows NT\Printers\PointAndPrint";
    private const string RegInet = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    private readonly string Sys32, Root;
    private readonly Encoding Oem;
    private readonly string WorkDir;
    private readonly int Build;

    private volatile bool busy, needReboot, backupDone;
    private Process repairProc;
    private System.Windows.Forms.Timer repairTimer;

    private Dictionary<string, FixItem> itemById = new Dictionary<string, FixItem>();
    private Dictionary<string, ListViewItem> lvItems = new Dictionary<string, ListViewItem>();
    private Dictionary<string, string[]> presets;
    private List<FixItem> items;
    private ListView[] lists = new ListView[3];
    private RichTextBox logBox;
    private TextBox txtTarget, txtUser, txtPass, txtShare;
    // v3.7.2: 좌측 내비게이션 + 우측 페이지(4뷰) 박스 레이아웃
    private Panel navBar;
    private Panel[] pages = new Panel[4];
    private Button[] navBtns = new Button[4];
    private Label lblPageTitle, lblPageSub;
    private int curPage = -1;
    private TabControl tabAdv;
    private Action refreshSymHook;
    private RadioButton rbByIp, rbByName;
    private ListView lvHosts;
    private Label lblPick, lblScan, lblShareInfo;
    private RichTextBox rtStatus;
    private CheckBox chkIncludePw;
    private ShareInfo lastShare;
    private TestSummary lastTest;
    private List<HostInfo> scanHosts = new List<HostInfo>();

    private LicenseInfo lic = new LicenseInfo();
    private string licNote = string.Empty;
    private bool isPro;                            // 유효한 유료 라이선스 = true
    private Label lblEdition;                      // 에디션 표시
    private Button bLic;                           // 라이선스/업그레이드
    private string pickedIp = string.Empty;
    private string pickedMachine = string.Empty;
    private string lastClipCode = string.Empty;
    private const string LicRegKey = @"SOFTWARE\ShareMedic";

    private static string usbCodeCache, usbInfoCache;
    private static bool usbCodeDone;
    private List<Button> buttons = new List<Button>();
    private Font fNormal = Theme.Normal, fBold = Theme.Bold;
    private string repairReport = string.Empty;
    private DateTime lastDiagAt = DateTime.MinValue;

    private const int SW = 184; // v3.7.7: 작업 버튼 한 줄 고정

    public MainForm()
    {
        Root = Environment.GetEnvironmentVariable("SystemRoot");
        Sys32 = (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
              ? Path.Combine(Root, "Sysnative") : Environment.SystemDirectory;
        try { Oem = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
        catch { Oem = Encoding.Default; }
        WorkDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "ShareMedic_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        int.TryParse(Convert.ToString(GetReg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber")), out Build);

        DefineItems();
        foreach (var it in items) itemById[it.Id] = it;
        presets = new Dictionary<string, string[]>
        {
            { "base",   new[] { "svc4", "provider", "bind", "netbios", "adapters" } },
            { "compat", new[] { "sign", "guest" } },
            { "legacy", new[] { "smb1", "sign", "guest" } },
            { "inet",   new[] { "ipreset", "adapters", "proxy" } },
            { "p11b",   new[] { "rpcpriv", "spooler" } },
            { "p709",   new[] { "pnp", "defprn", "spooler" } },
            { "pbcb",   new[] { "pnp", "spooler" } },
        };

        LoadLicense();
        BuildUi();
        PlaceOnActiveScreen();

        Shown += delegate
        {
            TopMost = true; Activate(); TopMost = false;
            Log("ShareMedic v4.0.4  |  gallabex.com  (https://gallabex.com)", Color.SteelBlue);
            Log("프로그램 시작 - 현재 설정을 진단합니다.", Color.Navy);
            RunWork(DoDiagnose, null);
        };
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            if (busy) { e.Cancel = true; MessageBox.Show("작업이 진행 중입니다. 완료 후 닫아주세요.", "ShareMedic"); return; }
            if (backupDone) { try { File.WriteAllText(Path.Combine(WorkDir, "log.txt"), logBox.Text, Encoding.UTF8); } catch { } }
        };
    }

    #region helpers
    private static RegistryKey HKLM { get { return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default); } }
    private static RegistryKey HKCU { get { return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default); } }

    private static object GetReg(string sub, string name)
    {
        using (RegistryKey k = HKLM)
        using (RegistryKey s = k.OpenSubKey(sub))
            return s == null ? null : s.GetValue(name);
    }
    private static int? GetRegInt(string sub, string name)
    {
        object o = GetReg(sub, name); if (o == null) return null;
        try { return Convert.ToInt32(o); } catch { return null; }
    }
    // 사용자 구성 값은 HKCU에서 별도 조회
    private static int? GetUserRegInt(string sub, string name)
    {
        using (RegistryKey k = HKCU)
        using (RegistryKey s = k.OpenSubKey(sub))
        {
            if (s == null) return null;
            object o = s.GetValue(name); if (o == null) return null;
            try { return Convert.ToInt32(o); } catch { return null; }
        }
    }
    private static void SetDword(string sub, string name, int value)
    {
        using (RegistryKey k = HKLM)
        using (RegistryKey s = k.CreateSubKey(sub)) s.SetValue(name, value, RegistryValueKind.DWord);
    }
    private static void SetUserDword(string sub, string name, int value)
    {
        using (RegistryKey k = HKCU)
        using (RegistryKey s = k.CreateSubKey(sub)) s.SetValue(name, value, RegistryValueKind.DWord);
    }

    // 리플렉션으로 COM 개체의 속성/메서드에 접근
    private static object Prop(object o, string n) { return o.GetType().InvokeMember(n, BindingFlags.GetProperty, null, o, null); }
    private static void SetProp(object o, string n, object v) { o.GetType().InvokeMember(n, BindingFlags.SetProperty, null, o, new[] { v }); }
    private static object Call(object o, string n, params object[] a) { return o.GetType().InvokeMember(n, BindingFlags.InvokeMethod, null, o, a); }

    private static string Q(string s) { if (s.EndsWith("\\")) s += "\\"; return "\"" + s + "\""; }

    private void Log(string text, Color color)
    {
        if (logBox.InvokeRequired) { logBox.Invoke((Action)(() => Log(text, color))); return; }
        logBox.SelectionStart = logBox.TextLength; logBox.SelectionLength = 0;
        logBox.SelectionColor = color;
        logBox.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text + "\r\n");
        logBox.ScrollToCaret();
    }
    private void Log(string text) { Log(text, Color.Black); }
    private void Ui(Action a) { if (InvokeRequired) Invoke((Action)a); else a(); }

    private ProcResult RunProc(string file, string args, bool quiet = false, int timeoutSec = 180)
    {
        var psi = new ProcessStartInfo(file, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Oem, StandardErrorEncoding = Oem
        };
        var sb = new StringBuilder();
        int code = -1;
        bool timedOut = false;
        using (var p = new Process())
        {
            p.StartInfo = psi;
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
            p.Start();
            try { p.StandardInput.Close(); } catch { }
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            if (!p.WaitForExit(timeoutSec * 1000))
            {
                timedOut = true;
                try { p.Kill(); } catch { }
                try { p.WaitForExit(3000); } catch { }
            }
            else p.WaitForExit();
            try { code = p.ExitCode; } catch { }
        }
        string output;
        lock (sb) { output = sb.ToString(); }
        if (!quiet) LogTail(output, 6);
        if (timedOut) Log("    (" + Path.GetFileName(file) + " 응답이 " + timeoutSec + "초 넘게 없어 중단했습니다)", Color.DarkOrange);
        return new ProcResult { Code = code, Output = output };
    }

    private void LogTail(string outp, int n)
    {
        var lines = outp.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split(new[] { '\r' }).Last().Trim())
            .Where(l => l.Length > 0 && !Regex.IsMatch(l, @"^\[=*\s*[\d\.]+%")).ToList();
        foreach (string l in lines.Skip(Math.Max(0, lines.Count - n))) Log("    " + l, Color.DimGray);
    }

    // 관리자로 실행돼도 탐색기(일반 권한)에서는 필요: 파일로 받아서 읽기
    private string RunUnelevated(string[] commands, int timeoutSec)
    {
        string id = Guid.NewGuid().ToString("N");
        string temp = Path.GetTempPath(), bat = Path.Combine(temp, "ShareMedic_" + id + ".bat");
        string outF = Path.Combine(temp, "ShareMedic_" + id + ".out");
        string doneF = Path.Combine(temp, "ShareMedic_" + id + ".done");
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            foreach (string c in commands) sb.AppendLine(c + " >> \"" + outF + "\" 2>&1");
            sb.AppendLine("echo.>\"" + doneF + "\"");
            sb.AppendLine("exit");
            File.WriteAllText(bat, sb.ToString(), Oem);
            Process.Start(new ProcessStartInfo(Path.Combine(Root, "explorer.exe"), "\"" + bat + "\"") { UseShellExecute = false });
            var sw = Stopwatch.StartNew();
            while (!File.Exists(doneF) && sw.Elapsed.TotalSeconds < timeoutSec) Thread.Sleep(200);
            if (File.Exists(doneF))
            {
                Thread.Sleep(150);
                return File.Exists(outF) ? File.ReadAllText(outF, Oem) : string.Empty;
            }
        }
        catch { }
        finally { try { File.Delete(bat); } catch { } try { File.Delete(doneF); } catch { } }

        Log("  일반 권한 실행에 실패하여 관리자 권한으로 대신 실행합니다 (탐색기에 바로 안 보일 수 있음).", Color.DarkOrange);
        var sb2 = new StringBuilder();
        foreach (string c in commands) sb2.AppendLine(RunProc(Path.Combine(Sys32, "cmd.exe"), "/c " + c, true, 180).Output);
        try { File.Delete(outF); } catch { }
        return sb2.ToString();
    }

    private void RunWork(Action work, Action after)
    {
        SetBusy(true);
        var t = new Thread(() =>
        {
            try { work(); }
            catch (Exception ex) { Log("오류: " + ex.Message, Color.Red); }
            finally
            {
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        SetBusy(false);
                        if (after != null) after();
                    }));
                }
                catch { }
            }
        });
        t.SetApartmentState(ApartmentState.STA);
        t.IsBackground = true;
        t.Start();
    }

    private void SetBusy(bool on)
    {
        busy = on;
        foreach (Button b in buttons) b.Enabled = !on;
        Cursor = on ? Cursors.WaitCursor : Cursors.Default;
    }
    #endregion

    #region actions
    private void Backup()
    {
        if (backupDone) return;
        Directory.CreateDirectory(WorkDir);
        var exports = new Dictionary<string, string>
        {
            { @"LanmanWorkstation.reg",        @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters" },
            { @"LanmanServer.reg",             @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters" },
            { @"Policy_LanmanWorkstation.reg", @"HKLM\SOFTWARE\Policies\Microsoft\Windows\LanmanWorkstation" },
            { @"Print.reg",                    @"HKLM\SYSTEM\CurrentControlSet\Control\Print" },
            { @"Policy_Printers.reg",          @"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\Printers" },
            { @"InternetSettings_HKCU.reg",    @"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings" },
        };
        foreach (var kv in exports)
            RunProc(Path.Combine(Sys32, "reg.exe"), "export \"" + kv.Value + "\" \"" + Path.Combine(WorkDir, kv.Key) + "\" /y", true);
        backupDone = true;
        Log("레지스트리 백업 완료: " + WorkDir, Color.SteelBlue);
    }

    private static void SetRegString(string sub, string name, string value, bool expand = false)
    {
        using (RegistryKey k = HKLM)
        using (RegistryKey s = k.CreateSubKey(sub))
            s.SetValue(name, value, expand ? RegistryValueKind.ExpandString : RegistryValueKind.String);
    }

    private static string AccountOf(string sid) // SID -> 계정명
    {
        try
        {
            string full = new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
            int p = full.LastIndexOf('\\');
            return p >= 0 ? full.Substring(p + 1) : full;
        }
        catch { return null; }
    }

    private static bool ServiceRunning(string name)
    {
        try { using (var sc = new ServiceController(name)) return sc.Status == ServiceControllerStatus.Running; }
        catch { return false; }
    }

    // v2.9: 활성 물리 네트워크 어댑터 목록
    private static List<NetworkInterface> PhysicalUpAdapters()
    {
        var list = new List<NetworkInterface>();
        foreach (var a in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (a.OperationalStatus != OperationalStatus.Up) continue;
            if (a.NetworkInterfaceType != NetworkInterfaceType.Ethernet &&
                a.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 &&
                a.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet &&
                a.NetworkInterfaceType != NetworkInterfaceType.FastEthernetT &&
                a.NetworkInterfaceType != NetworkInterfaceType.FastEthernetFx) continue;
            string d = (a.Description ?? string.Empty).ToLowerInvariant();
            if (d.Contains("virtual") || d.Contains("vmware") || d.Contains("hyper-v") || d.Contains("bluetooth")
                || d.Contains("tap-") || d.Contains("vethernet") || d.Contains("loopback") || d.Contains("wan miniport")) continue;
            list.Add(a);
        }
        return list;
    }

    private static string SmbCodeText(int rc)
    {
        switch (rc)
        {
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
            default:
                string m = string.Empty;
                try { m = new Win32Exception(rc).Message; } catch { }
                return m + " (" + rc + ")";
        }
    }

    // 서버에 도달은 했으나 계정/권한/연결 정리 문제로 실패한 코드도 도달로 봅니다.
    private static bool SmbReached(int rc)
    {
        return rc == 0 || rc == 5 || rc == 86 || rc == 1326 || rc == 1272 || rc == 1219 ||
               rc == 1327 || rc == 1328 || rc == 1329 || rc == 1330 || rc == 1331 ||
               rc == 1385 || rc == 1909;
    }

    private static string WithDetail(int rc, string detail)
    {
        return SmbCodeText(rc) + (string.IsNullOrEmpty(detail) ? string.Empty : "  / 상세: " + detail);
    }

    private static uint ToU(IPAddress a)
    {
        byte[] b = a.GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    private static IPAddress FromU(uint u)
    {
        return new IPAddress(new[] { (byte)(u >> 24), (byte)(u >> 16), (byte)(u >> 8), (byte)u });
    }

    private static bool RangeOf(IPAddress ip, IPAddress mask, out uint first, out uint last, out int prefix)
    {
        first = last = 0; prefix = 0;
        uint u = ToU(ip), m = ToU(mask);
        int bits = 0;
        for (int k = 0; k < 32; k++) if ((m & (1u << k)) != 0) bits++;
        if (bits < 24) { m = 0xFFFFFF00; bits = 24; }
        if (bits >= 31) return false;
        uint sa = u & m;
        first = sa + 1;
        last = (sa | ~m) - 1;
        prefix = bits;
        return true;
    }
    #endregion
}
