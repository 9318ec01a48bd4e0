/*
 * Program starts the app: it relaunches itself as administrator when needed (ElevateLogic), shows
 * an error report for an unexpected exception, and holds the shop address setting and build facts.
 * The file also holds the fixed text for the share and connect tabs, the steps they describe and notes on empty
 * shares. It also declares IShareHost, the set of system operations a share routine works through:
 * logging, checks on admin rights, the server service and folders, account creation, folder
 * permissions, share creation and deletion, a port 445 check, and local connection, list and write
 * tests.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

internal static class Program {
    // 상점 주소(license_check.php, activate.php, report_upload.php 등의 기준). 시작할 때 한 번 환경 변수 SHAREMEDIC_SHOP 에서 읽는다.
    public static readonly string ShopUrl = (Environment.GetEnvironmentVariable("SHAREMEDIC_SHOP") ?? "https://gallabex.com").TrimEnd('/');
    public const int BuildNum = 20261123;   // 빌드 날짜 (UpdatesUntil 과 비교)

    public static bool IsAdmin {
        get {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }
    }

    // 오류 보고서의 머리말: 버전·빌드·Windows·권한, 예외가 있으면 그 내용.
    public static string BuildReportBase(Exception ex, string context) {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("[ShareMedic 오류 보고서] v4.0.52 (빌드 2026-11-23)");
        sb.AppendLine("[시각] " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine("[Windows] " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " (64비트)" : " (32비트)") + " · .NET " + Environment.Version);
        sb.AppendLine("[권한] " + (IsAdmin ? "관리자" : "일반 사용자"));
        if (ex != null) {
            sb.AppendLine("[오류] " + (context ?? "") + ": " + ex.GetType().Name + ": " + ex.Message);
            sb.AppendLine(ex.StackTrace);
        }
        return sb.ToString();
    }

    static void ShowCrash(Exception ex, string context) {
        string report = BuildReportBase(ex, context);
        try { Clipboard.SetText(report.Replace("\r\n", "\n").Replace("\n", "\r\n")); } catch { }
        MessageBox.Show("예상하지 못한 오류가 발생했습니다.\n\n" + (ex == null ? "" : ex.Message)
            + "\n\n오류 내용을 클립보드에 복사했습니다. [오류 보고서 보내기]나 메일로 알려 주세요.", "ShareMedic", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.ThreadException += (s, e) => ShowCrash(e.Exception, "UI 스레드");
        AppDomain.CurrentDomain.UnhandledException += (s, e) => ShowCrash(e.ExceptionObject as Exception, "처리되지 않은 예외");
        string what = ElevateLogic.Decide(IsAdmin, args);
        if (what == "run") { Application.Run(new MainForm()); return; }
        if (what == "stuck") { MessageBox.Show(ElevateLogic.Message("stuck", null), "ShareMedic", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        string exe = Application.ExecutablePath;
        while (true) {
            try {
                Process.Start(new ProcessStartInfo(exe, ElevateLogic.BuildArgs(args)) { UseShellExecute = true, Verb = "runas" });
                return;
            } catch (Win32Exception ex) {
                string kind = ElevateLogic.Classify(ex.NativeErrorCode);
                bool network = false, removable = false;
                try {
                    DriveInfo d = new DriveInfo(Path.GetPathRoot(exe));
                    network = d.DriveType == DriveType.Network; removable = d.DriveType == DriveType.Removable;
                } catch { }
                string msg = ElevateLogic.Message(kind, ElevateLogic.LocationKind(exe, network, removable));
                if (!ElevateLogic.CanRetry(kind)) { MessageBox.Show(msg, "ShareMedic", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                if (MessageBox.Show(msg, "ShareMedic", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry) return;
            }
        }
    }
}

// ---------- 진단·복구 단계 ----------

internal static class CaseText {
    public const string ShareNewTab = "새로 공유";
    public const string ShareOldTab = "기존 공유";
    public const string ShareNewSteps = "① [비밀번호로 공유 (권장)]로 폴더를 공유 → ② [접속 코드 복사]를 접속하는 PC 에 전달";
    /// <summary>
    /// The ① to ④ markers in these texts refer to the share tool's numbered buttons, so renaming
    /// those buttons means updating these strings too.
    /// </summary>
    public const string ShareOldSteps = "PC 교체·재설치로 공유가 사라졌다면 같은 폴더를 ① 로 다시 공유 → ② 전달.  공유가 그대로라면 ④ [내 공유 목록 / IP 보기]로 주소·공유 이름 확인";
    public const string ConnNewTab = "새 공유에 접속";
    public const string ConnOldTab = "기존 공유에 다시 접속";
    public const string ConnNewSteps = "① 공유 PC 에서 받은 [접속 코드 붙여넣기] → ② [연결하기].  코드가 없으면 [네트워크 PC 찾기]로 PC 를 고르고 공유 이름·계정·비밀번호 입력";
    public const string ConnOldSteps = "① [최근 접속 ▼]에서 고르기 (이 PC 를 포맷했다면 비어 있음) → ② 없으면 [네트워크 PC 찾기]로 공유 PC 를 고르고 공유 이름·계정·비밀번호 입력 → ③ [연결하기]";
    public const string Trouble = "안 될 때";
    public const string NoShareYet = "아직 만든 공유가 없습니다.  ① 에서 만들면 접속 정보가 나옵니다.\r\n예전에 만든 공유는 ④ [내 공유 목록 / IP 보기]로 확인하세요.";
    public const string MakeNote = "※ 다른 PC가 지금 쓰는 공유에는 쓰지 마세요.\r\n   PC 교체·재설치로 사라진 공유는 다시 만들어도 됩니다.";
}

/// <summary>
/// The operations the share steps need from the system, separated behind one interface. Several
/// members return int codes and pass back details through out parameters, such as whether an
/// account was created or the output of the create command.
/// </summary>
internal interface IShareHost {
    void Log(string text, bool error);
    bool IsAdmin();
    bool ServerServiceRunning();
    void FixRequiredSettings();
    bool DriveReady(string folder);
    bool IsNetworkDrive(string folder);
    bool IsRemovable(string folder);
    bool FolderExists(string folder);
    int EnsureUser(string acct, string pw, out bool created);
    int GrantFolder(string folder, string who, bool write);
    bool ShareExists(string name);
    string SharePath(string name);
    int DeleteShare(string name);
    int CreateShare(string name, string folder, string acct, bool write, out string output);
    int RestoreShare(string name, string path);
    bool Port445Open();
    int ConnectLocal(string name, string acct, string pw);
    bool CanListShare(string name);
    bool CanWriteShare(string name);
}
