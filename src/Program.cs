/*
 * Holds the fixed text for the share and connect tabs, the steps they describe and notes on empty
 * shares. It also declares IShareHost, the set of system operations a share routine works through:
 * logging, checks on admin rights, the server service and folders, account creation, folder
 * permissions, share creation and deletion, a port 445 check, and local connection, list and write
 * tests.
 */
using System.Net.Sockets;
using System.Windows.Forms;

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
