/*
 * Holds the form's shared state and sets up its startup context: the system folder, the OEM
 * encoding, a timestamped desktop work folder and the OS build number, followed by the fix items
 * and named presets. Construction then loads the license, builds the UI and places the window.
 * When the form is first shown, a diagnosis runs through RunWork. Closing is refused while busy,
 * and the log is saved once a backup exists. Registry helpers read and write HKLM or HKCU. RangeOf
 * turns an address and mask into a scan range.
 */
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

    /// <summary>
    /// Volatile so flags set by background work are seen by the UI thread without locks. busy
    /// blocks closing in FormClosing. backupDone decides whether the log is written to WorkDir on
    /// close.
    /// </summary>
    private volatile bool busy, needReboot, backupDone;
    private Process repairProc;
    private System.Windows.Forms.Timer repairTimer;

    /// <summary>
    /// Filled in the constructor from items. If two items share an Id, the later one replaces the
    /// earlier.
    /// </summary>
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

    // 화면 상태: 작업 번호, 스캔, 요청 받기, 최근 진단·보고서, 횟수권·온라인 확인
    private Label lblHow;
    private Button bConnect, bRecent, bRescan, bAbort;
    private TabPage tp0, tp1, tp2;
    private MainView view;
    private int workSeq;
    private DateTime workStarted;
    private List<uint> scanMissed = new List<uint>();
    private string scanGw;
    private PeerHost peerHost;
    private string peerCode = string.Empty;
    private DateTime peerUntil;
    private System.Windows.Forms.Timer peerTimer;
    private volatile bool peerNoticeOpen;
    private int? lastAnonRc;
    private string lastAnonHost = string.Empty;
    private List<string> lastBindEvidence = new List<string>();
    private string lastCompatReportText, lastKeyDetail;
    private SmbProbe.Result lastProbe;
    private DateTime? lastSid6167;
    private bool ticketMode;
    private TicketLogic.Decision ticketDec;
    private string ticketUsb;
    private string onlineState = string.Empty;
    private long onlineOkAt;
    private string smbApplyPlan, pendingShareAction;
    private bool autoPwPending;
    private const string OnlineBlockValue = "OnlineBlock", OnlineOkValue = "OnlineOk";   // LicRegKey 아래 값 이름
    private const string RecentKey = @"Software\ShareMedic";                             // HKCU 최근 접속·선택 기억
    private string ipconfig { get { return Path.Combine(Sys32, "ipconfig.exe"); } }
    private string netsh { get { return Path.Combine(Sys32, "netsh.exe"); } }

    private const int SW = 184; // v3.7.7: 작업 버튼 한 줄 고정

    public MainForm()
    {
        Root = Environment.GetEnvironmentVariable("SystemRoot");
        // A 32-bit process on 64-bit Windows is redirected from System32 to SysWOW64, so Sysnative
        // is used to reach the native tools that ipconfig and netsh point to.
        Sys32 = (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
              ? Path.Combine(Root, "Sysnative") : Environment.SystemDirectory;
        // If the current culture's OEM code page cannot be loaded, the process default encoding is
        // used instead.
        try { Oem = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
        catch { Oem = Encoding.Default; }
        // The folder name is built from the start time down to the second, so two starts within
        // the same second share one folder.
        WorkDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "ShareMedic_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        // If the value is missing, Convert.ToString(null) gives an empty string. TryParse then
        // fails and Build stays 0.
        int.TryParse(Convert.ToString(GetReg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber")), out Build);

        // DefineItems must set items before the loop below reads it.
        DefineItems();
        foreach (var it in items) itemById[it.Id] = it;
        // Each preset name maps to a fixed list of item Ids. An Id may appear in several presets;
        // for example, "spooler" is in all three printer presets.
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
            // Setting TopMost and then clearing it brings the window to the front without leaving
            // it pinned above other windows.
            TopMost = true; Activate(); TopMost = false;
            Log("ShareMedic v4.0.4  |  gallabex.com  (https://gallabex.com)", Color.SteelBlue);
            Log("프로그램 시작 - 현재 설정을 진단합니다.", Color.Navy);
            RunWork(DoDiagnose, null);
        };
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            // Cancelling the close keeps a running job from being cut off midway.
            if (busy) { e.Cancel = true; MessageBox.Show("작업이 진행 중입니다. 완료 후 닫아주세요.", "ShareMedic"); return; }
            // A failure to write the log is ignored so that closing still completes.
            if (backupDone) { try { File.WriteAllText(Path.Combine(WorkDir, "log.txt"), logBox.Text, Encoding.UTF8); } catch { } }
        };
    }

    #region helpers
    /// <summary>
    /// Each access opens a new base key that the caller must dispose. On 64-bit Windows the 64-bit
    /// view is used, so a 32-bit process does not read the WOW6432Node copies.
    /// </summary>
    private static RegistryKey HKLM { get { return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default); } }
    private static RegistryKey HKCU { get { return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default); } }

    /// <summary>
    /// Returns null when either the subkey or the value is missing.
    /// </summary>
    private static object GetReg(string sub, string name)
    {
        using (RegistryKey k = HKLM)
        using (RegistryKey s = k.OpenSubKey(sub))
            return s == null ? null : s.GetValue(name);
    }
    /// <summary>
    /// A value that cannot be converted, such as non-numeric text, gives null rather than an
    /// exception.
    /// </summary>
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
    /// <summary>
    /// The old value is read before the write so that NoteReg gets the hive label, the previous
    /// value, whether it was non-DWORD, and the new value. CreateSubKey creates any missing subkeys
    /// along the path.
    /// </summary>
    private static void SetDword(string sub, string name, int value)
    {
        bool wasString; object old = OldValue(HKLM, sub, name, out wasString);
        using (RegistryKey k = HKLM)
        using (RegistryKey s = k.CreateSubKey(sub)) s.SetValue(name, value, RegistryValueKind.DWord);
        NoteReg("HKLM", sub, name, old, wasString, value, false);
    }
    private static void SetUserDword(string sub, string name, int value)
    {
        bool wasString; object old = OldValue(HKCU, sub, name, out wasString);
        using (RegistryKey k = HKCU)
        using (RegistryKey s = k.CreateSubKey(sub)) s.SetValue(name, value, RegistryValueKind.DWord);
        NoteReg("HKCU", sub, name, old, wasString, value, false);
    }
    // 바꾸기 전 값 (되돌리기 기록용). 없으면 null.
    private static object OldValue(RegistryKey root, string sub, string name, out bool isText)
    {
        isText = false;
        // The passed root key is disposed here, so callers must hand in a fresh key such as HKLM
        // or HKCU, not one they keep using.
        using (root)
        using (RegistryKey s = root.OpenSubKey(sub))
        {
            object o = s == null ? null : s.GetValue(name);
            // isText is true for any kind other than DWORD, including QWord and binary values.
            if (o != null) isText = s.GetValueKind(name) != RegistryValueKind.DWord;
            return o;
        }
    }

    #endregion

    #region actions

    private static bool RangeOf(IPAddress ip, IPAddress mask, out uint first, out uint last, out int prefix)
    {
        first = last = 0; prefix = 0;
        uint u = ToUInt(ip), m = ToUInt(mask);
        int bits = 0;
        // Only the set bits are counted, so a mask whose ones are not contiguous is treated as if
        // they were.
        for (int k = 0; k < 32; k++) if ((m & (1u << k)) != 0) bits++;
        if (bits < 24) { m = 0xFFFFFF00; bits = 24; }
        if (bits >= 31) return false;
        uint network = u & m;
        first = network + 1;
        // ~m sets the host bits, giving the broadcast address. Subtracting one excludes it from
        // the range.
        last = (network | ~m) - 1;
        prefix = bits;
        return true;
    }
    #endregion
}
