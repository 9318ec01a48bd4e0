/*
 * Creates a folder share and reports on it. WinShareHost carries out each host step: account, NTFS
 * grant, net share, local connect, and read and write probes. It runs system tools or native
 * calls, logs each outcome in color and returns a code or flag. ChangeLog keeps a UTF-8 journal of
 * setting changes with before and after values, plus a per-thread session that can be rolled back
 * and then reconciled with that journal. RepairActions holds the checks and fixes for SMB client
 * settings, services, SMB1 features, network reset and system file repair. FinishShare turns the
 * collected steps and to-do items into the final log block and result popup, adding guest and
 * blank-password findings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Text;
using System.ServiceProcess;
using System.Windows.Forms;

partial class MainForm : Form
{
    private static List<string> lastRangeReport = new List<string>();

    // 변경 기록(changes.log). 읽기-수정-쓰기는 한 잠금 안에서 한다.
    private static class ChangeLog
    {
        // 조치를 실행하는 스레드별 세션.
        [ThreadStatic] private static Undo.Session current;

        /// <summary>
        /// Recomputed on each read under the all-users application data folder, so every user on
        /// the machine shares the same journal file.
        /// </summary>
        public static string FilePath
        {
            get
            {
                string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ShareMedic");
                return Path.Combine(baseDir, "changes.log");
            }
        }

        /// <summary>
        /// A missing file and any read or parse failure both give an empty list, so callers never
        /// get null or an exception from here.
        /// </summary>
        public static List<Undo.Entry> Load()
        {
            lock (Lock)
            {
                try
                {
                    if (!File.Exists(FilePath)) return new List<Undo.Entry>();
                    return Undo.Load(File.ReadAllText(FilePath, Encoding.UTF8));
                }
                catch
                {
                    // 파일을 읽지 못하면 빈 기록으로 시작한다.
                    return new List<Undo.Entry>();
                }
            }
        }

        /// <summary>
        /// The directory is created first because it may not exist on first use. All write errors
        /// are swallowed.
        /// </summary>
        public static void Save(List<Undo.Entry> entries)
        {
            lock (Lock)
            {
                try
                {
                    string dir = Path.GetDirectoryName(FilePath);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    // An empty list deletes the file instead of writing an empty one, so a fully
                    // undone journal leaves no file behind.
                    if (entries.Count == 0)
                    {
                        if (File.Exists(FilePath)) File.Delete(FilePath);
                        return;
                    }
                    File.WriteAllText(FilePath, Undo.Serialize(entries), Encoding.UTF8);
                }
                catch
                {
                    // 쓰지 못했어도 조치 자체는 끝났다.
                }
            }
        }

        // 변경 전 값을 곧바로 기록에 더한다. 이 프로세스 안의 동시 쓰기는 잠금으로 막는다. 실행 중인 별도 ShareMedic 인스턴스와의 동시 쓰기까지는 막지 않는다(단일 인스턴스가 일반적).
        public static void Note(string kind, string target, string before, string after)
        {
            // 세션이 있으면 세션에도 기록한다.
            Undo.Session mine = CurrentSession;
            if (mine != null)
            {
                try { mine.Record(kind, target, before, after); }
                catch { /* 세션 기록 실패는 조치를 막지 않는다 - 저널에는 남아 있다 */ }
            }
            // The session is recorded first, and its failure is swallowed, so it cannot stop the
            // journal update. The journal update loads the whole list, lets Undo.Record add the
            // entry and saves it back, all under one lock.
            lock (Lock)
            {
                List<Undo.Entry> entries = Load();
                Undo.Record(entries, kind, target, before, after);
                Save(entries);
            }
        }

        public static Undo.Session CurrentSession { get { return current; } }
        /// <summary>
        /// BeginSession replaces any session already on this thread without ending it. EndSession
        /// only clears the thread's reference; it neither rolls back nor writes anything.
        /// </summary>
        public static Undo.Session BeginSession() { current = new Undo.Session(); return current; }
        public static void EndSession() { current = null; }

        // 세션을 되돌린 뒤 저널을 그 결과에 맞춘다.
        public static List<Undo.Outcome> RollbackSession(Undo.Session s, Func<Undo.Entry, string> read, Action<Undo.Entry, string> write)
        {
            // A null or empty session returns an empty outcome list and leaves the journal
            // untouched.
            if (s == null || s.Count == 0) return new List<Undo.Outcome>();
            // The rollback runs outside the lock, through the caller's read and write delegates.
            // Only the journal adjustment to the outcomes is locked.
            List<Undo.Outcome> outcomes = s.Rollback(read, write);
            lock (Lock)
            {
                List<Undo.Entry> entries = Load();
                s.ReconcileJournal(entries, outcomes);
                Save(entries);
            }
            return outcomes;
        }

        /// <summary>
        /// As a static field initializer, it is set before first use even though it is declared
        /// last.
        /// </summary>
        private static readonly object Lock = new object();
    }

    /// <summary>
    /// Exit code and text returned by RunProc; the callers shown here read only Code.
    /// </summary>
    private class ProcResult
    {
        public int Code;
        public string Output;
    }

    private class NetRange
    {
        public uint First;
        public uint Last;
        public int Prefix;
        public string Text;
        public bool Narrowed;
        public string Note = "";
        public string Adapter = "";
    }

    /// <summary>
    /// Apply is the action run for the step; Activates and Reboot are flags carried alongside it.
    /// </summary>
    private class RepairStep
    {
        public string Id;
        public string Title;
        public string Risk;
        public Action Apply;
        public bool Activates;
        public bool Reboot;
    }

    private class GuestAcct
    {
        public bool Disabled;
        public string Name = "";
    }

    /// <summary>
    /// Host side of share creation behind IShareHost. It keeps the folder, account and password it
    /// was built with, plus the net.exe path and resolved group names. ConnectLocal stores remote
    /// and CanWriteShare disconnects it afterwards, so the write check is expected to follow the
    /// connect test. ShareCreated becomes true only when CreateShare succeeds.
    /// </summary>
    private class WinShareHost : IShareHost
    {
        /// <summary>
        /// The three flags are OR-ed together in EnsureUser and applied in one SetUserFlags call.
        /// </summary>
        private const uint UF_SCRIPT = 0x0001;
        private const uint UF_NORMAL_ACCOUNT = 0x0200;
        private const uint UF_DONT_EXPIRE_PASSWD = 0x10000;

        private readonly MainForm form;
        private readonly string folder;
        private readonly string acct;
        private readonly string pw;
        private string net;
        private string admins;
        private string usersGrp;
        private string everyone;
        private string remote;
        public bool ShareCreated;

        public WinShareHost(MainForm form, string folder, string acct, string pw)
        {
            this.form = form;
            this.folder = folder;
            this.acct = acct;
            this.pw = pw;
            net = Path.Combine(form.Sys32, "net.exe");
            // Built-in groups are looked up by SID so the names used in net share grants match the
            // system's language. When a lookup returns null, the English name is used.
            admins = MainForm.AccountOf("S-1-5-32-544") ?? "Administrators";
            usersGrp = MainForm.AccountOf("S-1-5-32-545") ?? "Users";
            everyone = MainForm.AccountOf("S-1-1-0") ?? "Everyone";
        }

        public void Log(string t, bool e)
        {
            // Errors get a cross mark in red; everything else is black. All lines are indented two
            // spaces under the step header.
            form.Log("  " + (e ? "✖ " : "") + t, e ? Color.Red : Color.Black);
        }

        public bool IsAdmin()
        {
            return Program.IsAdmin;
        }

        public bool ServerServiceRunning()
        {
            bool timedOut;
            string error;
            // Guard reads the status with an 8000 ms limit and false as the fallback. A timeout
            // and a thrown read both log the same warning.
            bool running = ShareLogic.Guard<bool>(() =>
            {
                using (var sc = new ServiceController("LanmanServer"))
                    return sc.Status == ServiceControllerStatus.Running;
            }, 8000, false, out timedOut, out error);
            if (timedOut || error != null)
            {
                form.Log("  ⚠ Server 서비스 상태를 확인하지 못했습니다: " + (error ?? "응답 없음") + " → 서비스 관리자(services.msc)에서 'Server'가 실행 중인지 확인하세요.", Color.DarkOrange);
            }
            return running;
        }

        public void FixRequiredSettings()
        {
            form.RunRequiredShareSettings();
        }

        public bool DriveReady(string p)
        {
            // Any exception while querying the drive counts as ready, so only a drive that answers
            // not-ready fails this check.
            try { return new DriveInfo(Path.GetPathRoot(p)).IsReady; }
            catch { return true; }
        }

        public bool IsNetworkDrive(string p)
        {
            try
            {
                string root = Path.GetPathRoot(p);
                // UNC roots are excluded, so only a drive letter whose type is Network returns
                // true. Errors give false.
                return !string.IsNullOrEmpty(root) && !root.StartsWith("\\\\") && new DriveInfo(root).DriveType == DriveType.Network;
            }
            catch { return false; }
        }

        public bool IsRemovable(string p)
        {
            try
            {
                string root = Path.GetPathRoot(p);
                if (string.IsNullOrEmpty(root) || root.StartsWith("\\\\")) return false;
                DriveType type = new DriveInfo(root).DriveType;
                // Optical drives are counted together with Removable drives.
                return type == DriveType.Removable || type == DriveType.CDRom;
            }
            catch { return false; }
        }

        public bool FolderExists(string p)
        {
            return Directory.Exists(p);
        }

        public int EnsureUser(string a, string p, out bool created)
        {
            // Created reports whether a new account was made or an existing one had its password
            // changed. A nonzero code stops here: 2245 is reported as a password policy mismatch,
            // 5 as missing admin rights, and other codes go through SmbCodeText.
            int code = Native.EnsureLocalUser(a, p, out created);
            if (code != 0)
            {
                form.Log("  ✖ 계정 생성/변경 실패 (코드 " + code + "): "
                    + (code == 2245 ? "비밀번호가 Windows 암호 정책(최소 길이/복잡도)에 맞지 않습니다. 더 길고 복잡한 비밀번호로 다시 시도하세요."
                        : code == 5 ? "관리자 권한이 필요합니다." : MainForm.SmbCodeText(code)), Color.Red);
                return code;
            }
            form.Log(created ? "  ✔ 계정 생성 완료 (비밀번호 만료 없음)" : "  ✔ 기존 계정의 비밀번호 변경 완료", Color.ForestGreen);
            // The results of net user, the Users group add and SetUserFlags do not change the
            // return value. Once the account exists, the method returns 0 even if flagCode is
            // nonzero, which is only shown in the log.
            form.RunProcEx(net, "user " + MainForm.Q(a) + " /active:yes /expires:never /passwordreq:yes /logonpasswordchg:no", true);
            int flagCode = Native.SetUserFlags(a, UF_SCRIPT | UF_NORMAL_ACCOUNT | UF_DONT_EXPIRE_PASSWD);
            form.Log("  ✔ 계정 상태 확인: 사용함 · 만료 없음 · 다음 로그인 때 비밀번호 변경 없음" + (flagCode == 0 ? "" : " (플래그 설정 코드 " + flagCode + ")"), Color.ForestGreen);
            form.RunProcEx(net, "localgroup " + MainForm.Q(usersGrp) + " " + MainForm.Q(a) + " /add", true);
            form.HideAccountAndFixGuestModel(a);
            return 0;
        }

        public int GrantFolder(string p, string who, bool write)
        {
            // A name starting with "*" is passed unquoted and logged as Everyone; other names are
            // quoted.
            string shown = who.StartsWith("*") ? "Everyone" : who;
            form.Log("  폴더 권한 설정 (" + shown + " " + (write ? "수정" : "읽기") + ") - " + p, Color.Black);
            // (OI)(CI) makes the grant inherit to files and subfolders. The right is M when write
            // is true, otherwise RX, giving arguments like path /grant who:(OI)(CI)M.
            string args = MainForm.Q(p) + " /grant " + (who.StartsWith("*") ? who : MainForm.Q(who)) + ":(OI)(CI)" + (write ? "M" : "RX");
            string output;
            DateTime started = DateTime.Now;
            int code;
            try
            {
                // The callback logs elapsed seconds while icacls is still running. A failure to
                // start returns -1.
                code = ShareLogic.RunWithPatience(Path.Combine(form.Sys32, "icacls.exe"), args, form.Oem, 30, 5, sec =>
                {
                    form.Log("    …권한을 하위 파일까지 적용하는 중입니다 (" + sec + "초 경과). 파일이 많으면 오래 걸립니다.", Color.DimGray);
                }, out output);
            }
            catch (Exception ex)
            {
                form.Log("  ✖ icacls 를 실행하지 못했습니다: " + ex.Message, Color.Red);
                return -1;
            }
            double seconds = (DateTime.Now - started).TotalSeconds;
            // Callers here treat 259 as the wait having run out. The method returns at once
            // without the output tail, and the log says icacls continues in the background.
            if (code == 259)
            {
                form.Log("  ⚠ 권한 적용이 30초 넘게 끝나지 않아 기다리지 않고 다음 단계로 넘어갑니다. 권한 적용은 백그라운드에서 계속됩니다.", Color.DarkOrange);
                return code;
            }
            form.LogTailEx(output, 4);
            // A nonzero exit is only a warning, because the share can still be made; users may
            // then be denied by NTFS after connecting.
            if (code != 0)
                form.Log("  ⚠ NTFS 권한 설정에 실패했습니다 (코드 " + code + "). 공유 권한만 적용되어 접속 후 '액세스 거부'가 날 수 있습니다.", Color.DarkOrange);
            else
                form.Log("  ✔ 폴더 권한 적용 완료 (" + seconds.ToString("0.#") + "초)", Color.ForestGreen);
            return code;
        }

        public bool ShareExists(string n)
        {
            string output;
            // Any nonzero exit, including the 259 wait-out, counts as the share not existing.
            int code = ShareLogic.RunWithPatience(Path.Combine(form.Sys32, "net.exe"), "share " + MainForm.Q(n), form.Oem, 15, 15, null, out output);
            if (code == 259)
            {
                form.Log("  ⚠ 'net share' 응답이 없어 공유 존재 여부를 확인하지 못했습니다.", Color.DarkOrange);
                return false;
            }
            return code == 0;
        }

        public string SharePath(string n)
        {
            string output;
            int code = ShareLogic.RunWithPatience(Path.Combine(form.Sys32, "net.exe"), "share " + MainForm.Q(n), form.Oem, 15, 15, null, out output);
            // Null on any failure; otherwise the path ShareLogic.ParseSharePath extracts from the
            // net share output.
            return code == 0 ? ShareLogic.ParseSharePath(output) : null;
        }

        public int DeleteShare(string n)
        {
            form.Log("  기존 공유 '" + n + "' 교체 (실패하면 원래대로 복원합니다)", Color.Black);
            string output;
            // Returns the raw net share code. Putting the old share back after a later failure is
            // done through RestoreShare by the caller.
            int code = ShareLogic.RunWithPatience(net, "share " + MainForm.Q(n) + " /delete /y", form.Oem, 30, 30, null, out output);
            if (code == 259)
                form.Log("  ⚠ 기존 공유 삭제가 30초 넘게 응답하지 않았습니다.", Color.DarkOrange);
            return code;
        }

        public int CreateShare(string n, string p, string a, bool write, out string output)
        {
            string right = write ? "CHANGE" : "READ";
            // With an account, that account gets CHANGE or READ and Administrators gets FULL; with
            // a null account, only Everyone is granted. For example, write true and account share
            // give /GRANT:share,CHANGE and /GRANT:Administrators,FULL.
            string grants = a != null
                ? " \"/GRANT:" + a + "," + right + "\" \"/GRANT:" + admins + ",FULL\""
                : " \"/GRANT:" + everyone + "," + right + "\"";
            string text;
            int code = ShareLogic.RunWithPatience(net, "share " + MainForm.Q(n) + "=" + MainForm.Q(p) + grants + " /REMARK:\"ShareMedic\"", form.Oem, 30, 30, null, out text);
            output = text;
            if (code == 259)
            {
                form.Log("  ✖ 'net share' 가 30초 넘게 응답하지 않았습니다. (Server 서비스나 보안 프로그램이 막고 있을 수 있습니다)", Color.Red);
                return code;
            }
            form.LogTailEx(text, 4);
            // ShareCreated is set only on exit 0. Failures are explained by ExplainShareError,
            // falling back to pointing at the output when it returns an empty string.
            if (code == 0)
            {
                ShareCreated = true;
                form.Log("  ✔ 공유 생성 완료: \\\\" + Environment.MachineName + "\\" + n, Color.ForestGreen);
            }
            else
            {
                string why = ShareLogic.ExplainShareError(code, text);
                form.Log("  ✖ 공유 생성 실패" + (why.Length > 0 ? ": " + why : " - 위 메시지를 확인하세요."), Color.Red);
            }
            return code;
        }

        public int RestoreShare(string n, string p)
        {
            string output;
            // Recreates share n on path p granting only Everyone read access, and returns the net
            // share code.
            return ShareLogic.RunWithPatience(net, "share " + MainForm.Q(n) + "=" + MainForm.Q(p) + " \"/GRANT:" + everyone + ",READ\"", form.Oem, 30, 30, null, out output);
        }

        public bool Port445Open()
        {
            // Probes TCP 445 on loopback with a 2500 ms limit.
            return MainForm.TcpOpen("127.0.0.1", 445, 2500);
        }

        public int ConnectLocal(string n, string a, string p)
        {
            // remote is kept so CanWriteShare can disconnect this connection later. The account is
            // prefixed with the machine name so the local account is the one tried.
            remote = "\\\\127.0.0.1\\" + n;
            string detail = null;
            bool timedOut;
            string error;
            // -2 is Guard's fallback value. On timeout the method instead returns 1231, after
            // logging that the share itself was created. detail carries the native error text for
            // WithDetail.
            int code = ShareLogic.Guard<int>(() =>
            {
                string d;
                int r = Native.Connect(remote, Environment.MachineName + "\\" + a, p, out d);
                detail = d;
                return r;
            }, 25000, -2, out timedOut, out error);
            if (timedOut)
            {
                form.Log("  ⚠ 이 PC 에서 자기 공유로의 접속 시험이 25초 넘게 응답하지 않아 중단했습니다. (공유 자체는 만들어졌습니다. 다른 PC 에서 접속해 확인하세요)", Color.DarkOrange);
                return 1231;
            }
            if (code == 0)
                form.Log("  ✔ 검증 성공: 계정/비밀번호로 공유에 접속됩니다.", Color.ForestGreen);
            else
                form.Log("  ✖ 검증 실패: " + MainForm.WithDetail(code, detail), Color.Red);
            return code;
        }

        public bool CanListShare(string n)
        {
            string path = "\\\\127.0.0.1\\" + n;
            bool timedOut;
            string error;
            // The listing itself is discarded: reaching return true only means enumeration did not
            // throw, and any exception text ends up in error.
            bool ok = ShareLogic.Guard<bool>(() =>
            {
                Directory.GetFileSystemEntries(path);
                return true;
            }, 15000, false, out timedOut, out error);
            if (timedOut)
                form.Log("  ⚠ 이 PC 에서 공유 폴더 열기가 15초 넘게 응답하지 않아 기다리지 않았습니다. 다른 PC 에서 접속해 확인하세요.", Color.DarkOrange);
            else if (ok)
                form.Log("  ✔ 공유 폴더 목록을 읽을 수 있습니다.", Color.ForestGreen);
            else
                form.Log("  ⚠ 공유 폴더를 열지 못했습니다: " + (error ?? "알 수 없음"), Color.DarkOrange);
            return ok;
        }

        public bool CanWriteShare(string n)
        {
            string folderUnc = "\\\\127.0.0.1\\" + n;
            WriteProbe.Result probe = null;
            bool timedOut;
            string error;
            bool ok = ShareLogic.Guard<bool>(() =>
            {
                // A file that was written but not deleted only logs a warning. A failed write is
                // thrown as IOException so its detail reaches error through Guard.
                probe = WriteProbe.Run(folderUnc, WriteProbe.RandomSuffix, WriteProbe.CreateNewFile, p => File.Delete(p), 4);
                if (probe.Detail.Length > 0 && probe.CanWrite && !probe.Deleted)
                    form.Log("  ⚠ " + probe.Detail, Color.DarkOrange);
                if (!probe.CanWrite)
                    throw new IOException(probe.Detail.Length > 0 ? probe.Detail : "쓰기 실패");
                return true;
            }, 15000, false, out timedOut, out error);
            if (timedOut)
                form.Log("  ⚠ 공유 폴더 쓰기 시험이 15초 넘게 응답하지 않아 기다리지 않았습니다.", Color.DarkOrange);
            else if (ok)
                form.Log("  ✔ 공유 폴더에 파일을 쓸 수 있습니다.", Color.ForestGreen);
            else
                form.Log("  ✖ 접속은 되지만 폴더에 쓰지 못했습니다: " + (error ?? "알 수 없음"), Color.Red);
            // Disconnect runs whatever the write result was, but only if ConnectLocal set remote.
            // Its errors are ignored.
            try
            {
                if (remote != null) Native.Disconnect(remote);
            }
            catch { }
            return ok;
        }
    }

    private sealed partial class RepairActions
    {
        /// <summary>
        /// These fields have no initializers, so they must be set before any action runs. Every
        /// method reports through form.
        /// </summary>
        internal string dism;
        internal string netsh;
        internal string ipconfig;
        internal MainForm form;

        internal void InstallSmb1()
        {
            form.Log("  SMB 1.0 기능 설치 중... (1~2분 소요)");
            // Exit codes 0 and 3010 are both accepted. Any other code is logged, but the method
            // still continues and sets needReboot.
            ProcResult result = form.RunProc(dism, "/Online /Enable-Feature /FeatureName:SMB1Protocol /FeatureName:SMB1Protocol-Client /FeatureName:SMB1Protocol-Server /All /NoRestart", false, 1200);
            if (result.Code != 0 && result.Code != 3010)
                form.Log("  SMB1 설치 오류 코드: " + result.Code, Color.Red);
            // Disables the SMB1 deprecation feature; the result is not checked.
            form.RunProc(dism, "/Online /Disable-Feature /FeatureName:SMB1Protocol-Deprecation /NoRestart", true, 600);
            // SmbDirect is enabled only when GetFeatures lists it; otherwise the step is logged as
            // skipped for this edition.
            if (MainForm.GetFeatures().ContainsKey("SmbDirect"))
            {
                form.Log("  SMB 다이렉트 활성화 중...");
                form.RunProc(dism, "/Online /Enable-Feature /FeatureName:SmbDirect /All /NoRestart", false, 1200);
            }
            else
            {
                form.Log("  SMB 다이렉트: 이 에디션에는 없는 기능 (건너뜀)", Color.DarkOrange);
            }
            form.needReboot = true;
        }

        internal CheckResult CheckClientSigning()
        {
            // Both the policy key and the service key are read. EditionPolicy combines them with
            // build and edition, and the check passes only when signing is not required.
            int? policy = MainForm.GetRegInt(RegWksPolicy, "RequireSecuritySignature");
            int? service = MainForm.GetRegInt(RegWks, "RequireSecuritySignature");
            bool required = EditionPolicy.ClientSigningRequired(form.Build, form.EditionId(), policy, service);
            string description = EditionPolicy.DescribeClient(form.Build, form.EditionId(), policy, service);
            if (!required)
                return new CheckResult(true, "사용 안 함 · " + description);
            return new CheckResult(false, "서명 필수 → 조치 필요 · " + description);
        }

        internal void FixClientSigning()
        {
            // Writes 0 to both locations so neither keeps signing required, then calls
            // ActivateSmbClient.
            MainForm.SetDword(RegWksPolicy, "RequireSecuritySignature", 0);
            MainForm.SetDword(RegWks, "RequireSecuritySignature", 0);
            form.Log("  클라이언트 SMB 서명 요구 해제 값을 정책 위치와 서비스 위치에 모두 저장했습니다.", Color.ForestGreen);
            form.ActivateSmbClient(false, true);
        }

        internal CheckResult CheckInsecureGuest()
        {
            int? policy = MainForm.GetRegInt(RegWksPolicy, "AllowInsecureGuestAuth");
            int? service = MainForm.GetRegInt(RegWks, "AllowInsecureGuestAuth");
            string state = EditionPolicy.GuestState(form.Build, form.EditionId(), policy, service);
            // An unknown state gives a null result, meaning undetermined rather than pass or fail.
            if (state == "unknown")
                return new CheckResult((bool?)null, EditionPolicy.DescribeGuest(form.Build, form.EditionId(), policy, service));
            return new CheckResult(state == "allowed", EditionPolicy.DescribeGuest(form.Build, form.EditionId(), policy, service));
        }

        internal void FixInsecureGuest()
        {
            // Same pattern as FixClientSigning, but writes 1 to both locations.
            MainForm.SetDword(RegWksPolicy, "AllowInsecureGuestAuth", 1);
            MainForm.SetDword(RegWks, "AllowInsecureGuestAuth", 1);
            form.Log("  보안되지 않은 게스트 로그온 허용 값을 저장했습니다.", Color.ForestGreen);
            form.ActivateSmbClient(true, false);
        }

        internal CheckResult CheckClientServices()
        {
            // CheckServices and FixServices receive the same four names, so the check and the fix
            // cover the same set.
            return form.CheckServices(new[] { "LanmanWorkstation", "lmhosts", "fdPHost", "FDResPub" });
        }

        internal void FixClientServices()
        {
            form.FixServices(new[] { "LanmanWorkstation", "lmhosts", "fdPHost", "FDResPub" });
        }

        internal CheckResult CheckWebClient()
        {
            return form.CheckServices(new[] { "WebClient" });
        }

        internal void FixWebClient()
        {
            form.FixServices(new[] { "WebClient" });
        }

        internal void StartSystemRepair()
        {
            // /k keeps the console open. The & chain runs DISM restorehealth, then sfc /scannow,
            // then echoes a closing line. Both tool paths are quoted.
            string args = "/k title 시스템 복구 - 완료될 때까지 창을 닫지 마세요 & echo [1/2] DISM 복구 중... & \""
                + dism + "\" /online /cleanup-image /restorehealth & echo. & echo [2/2] SFC 검사 중... & \""
                + Path.Combine(form.Sys32, "sfc.exe") + "\" /scannow & echo. & echo ===== 완료: 이 창을 닫고 재부팅하세요 =====";
            // UseShellExecute opens a separate window. The Process is stored on form.repairProc
            // and not waited on, so this returns immediately.
            form.repairProc = Process.Start(new ProcessStartInfo(Path.Combine(form.Sys32, "cmd.exe"), args) { UseShellExecute = true });
            form.Log("  시스템 복구를 별도 창에서 시작했습니다 (10~30분 소요). 복구가 끝나 창을 닫은 뒤에 재부팅하세요.", Color.SteelBlue);
        }

        internal void ResetNetwork()
        {
            // Resets winsock and the IPv4 and IPv6 stacks, flushes DNS and reloads the NetBIOS
            // name cache, in that order. needReboot is set regardless of exit codes.
            form.RunProc(netsh, "winsock reset", false, 180);
            form.RunProc(netsh, "int ip reset", false, 180);
            form.RunProc(netsh, "int ipv6 reset", true, 180);
            form.RunProc(ipconfig, "/flushdns", false, 180);
            form.RunProc(Path.Combine(form.Sys32, "nbtstat.exe"), "-R", true, 180);
            form.needReboot = true;
            form.Log("  네트워크 초기화 완료 (재부팅 필요)", Color.ForestGreen);
        }
    }

    /// <summary>
    /// verdict is compared against "success", "partial" and "failed". notes go only to the log,
    /// while findings also go to the popup. Guest and blank-password checks run only when the
    /// verdict is not failed.
    /// </summary>
    private void FinishShare(string verdict, List<ShareLogic.Step> steps, List<string> todo,
        string name, string acct, string pw, bool usePw, bool portOk)
    {
        Log("", Color.Black);
        var findings = new List<string>();            // 공통 팝업의 상세/조언에 쓰는 산출물 문장.
        // 로그에 남길 줄과 그 색.
        var notes = new List<KeyValuePair<string, Color>>();
        // 게스트 접속 시험 결과. 시험하지 못했으면 unknown.
        string guestState = "unknown";

        if (verdict != "failed")
        {
            // 계정 점검은 실패가 아닐 때만 한다.
            try {
                // Account data is collected fresh for this report, and BlockedBlankAccounts picks
                // the accounts that the blank-password warning lists.
                var diag = new DiagData();
                CollectAccounts(diag);
                List<string> blanked = DiagLogic.BlockedBlankAccounts(diag);

                // The guest probe runs only for a share without password; a null probe error
                // leaves guestState unknown.
                if (!usePw)
                {
                    int? probeError = LocalGuestProbe();
                    // offered adds only a green note. refused adds a warning, a guide line and a
                    // finding; these then skip the first EveryoneNote line.
                    guestState = probeError.HasValue ? GuestProbe.Interpret(probeError.Value) : "unknown";
                    if (guestState == "offered")
                    {
                        notes.Add(new System.Collections.Generic.KeyValuePair<string, System.Drawing.Color>(
                            "  ✔ 이 PC 가 계정이 없는 PC 에게 게스트 접속을 내주는 것을 직접 시험으로 확인했습니다(통과).",
                            Color.ForestGreen));
                    }
                    else if (guestState == "refused")
                    {
                        notes.Add(new System.Collections.Generic.KeyValuePair<string, System.Drawing.Color>(
                            "  ⚠ 이 PC 에서 직접 시험한 결과, 계정이 없는 PC 는 이 PC 에 비밀번호 없이 접속할 수 없습니다(오류 " + probeError.Value + ").",
                            Color.DarkOrange));
                        notes.Add(new System.Collections.Generic.KeyValuePair<string, System.Drawing.Color>(
                            "    " + HostGuestGuide.OneLine() + " (결과 창의 [게스트 접속 허용 (한 번에)] 버튼)",
                            Color.DarkOrange));
                        findings.Add("이 PC 에서 직접 시험한 결과, 계정이 없는 PC 는 이 PC 에 비밀번호 없이 접속할 수 없습니다(오류 " + probeError.Value + "). 아래 [게스트 접속 허용 (한 번에)] 버튼을 누르세요(Guest 계정 켜기 등을 하고 시험으로 확인하며, 통과하지 않으면 자동으로 되돌립니다). 같은 이름·같은 비밀번호의 계정이 있는 PC 는 이 설정 없이도 접속됩니다.");
                    }
                    else if (!diag.GuestEnabled)
                    {
                        // 시험으로 판정하지 못했을 때는 Guest 계정 상태로 안내한다.
                        notes.Add(new System.Collections.Generic.KeyValuePair<string, System.Drawing.Color>(
                            "  ⚠ 이 PC 의 Guest 계정이 꺼져 있습니다. 계정이 없는 PC 는 비밀번호 없이 접속할 수 없습니다(오류 1326). (직접 시험은 판정하지 못했습니다)",
                            Color.DarkOrange));
                        notes.Add(new System.Collections.Generic.KeyValuePair<string, System.Drawing.Color>(
                            "    " + HostGuestGuide.OneLine() + " (결과 창의 [게스트 접속 허용 (한 번에)] 버튼)",
                            Color.DarkOrange));
                        findings.Add("이 PC 의 Guest 계정이 꺼져 있어 계정이 없는 PC 는 비밀번호 없이 접속할 수 없습니다(오류 1326). 아래 [게스트 접속 허용 (한 번에)] 버튼을 누르세요. 같은 이름·같은 비밀번호의 계정이 있는 PC 는 이 설정 없이도 접속됩니다.");
                    }
                }

                // BlankAccountRule weighs the listed accounts against LimitBlankPasswordUse, which
                // may be null when unreadable.
                if (BlankAccountRule.NeedsWarning(blanked, GetRegInt("SYSTEM\\CurrentControlSet\\Control\\Lsa", "LimitBlankPasswordUse")))
                {
                    notes.Add(new System.Collections.Generic.KeyValuePair<string, System.Drawing.Color>(
                        "  ⚠ 이 PC에 비밀번호 없는 계정이 있습니다: " + string.Join(", ", blanked), Color.DarkOrange));
                    notes.Add(new System.Collections.Generic.KeyValuePair<string, System.Drawing.Color>(
                        "    다른 PC가 같은 이름의 계정으로 자동 접속하면 '계정 제한(1327)' 오류가 납니다 (공유 계정에 비밀번호를 줘도 같습니다).", Color.DarkOrange));
                    notes.Add(new System.Collections.Generic.KeyValuePair<string, System.Drawing.Color>(
                        "    해결: [접속 파일(.bat)]을 쓰거나, [공유 접속 진단 (이 PC)]에서 비밀번호를 설정하세요.", Color.DarkOrange));
                    findings.Add("이 PC에 비밀번호 없는 계정이 있습니다: " + string.Join(", ", blanked)
                        + ". 다른 PC가 같은 이름의 계정으로 자동 접속하면 '계정 제한(1327)' 오류가 납니다. "
                        + "[공유 접속 진단 (이 PC)]에서 비밀번호를 설정하거나 [접속 파일(.bat)]을 쓰세요.");
                }
            } catch { /* 점검은 안내용이라 실패해도 결과를 막지 않는다 */ }
        }

        // For example, success with no findings is green, success with one finding is orange,
        // partial is orange and failed is red.
        Color c = verdict == "success" ? (findings.Count > 0 ? Color.DarkOrange : Color.ForestGreen)
            : verdict == "partial" ? Color.DarkOrange : Color.Red;
        Log("═══ 공유 만들기 결과 ═══", c);
        Log(ShareLogic.SummaryWithExtras(verdict, true, portOk, findings.Count), c);
        foreach (var s in steps)
        {
            // Each step gets a check mark, a cross for a critical failure, or a warning sign for a
            // non-critical one.
            Log("  " + (s.Ok ? "✔ " : s.Critical ? "✖ " : "⚠ ") + s.Name + (s.Detail.Length > 0 ? " - " + s.Detail : ""),
                s.Ok ? Color.ForestGreen : s.Critical ? Color.Red : Color.DarkOrange);
        }
        if (todo.Count > 0)
        {
            Log("  ▼ 확인할 것", Color.Navy);
            // Items are numbered from 1.
            for (int i = 0; i < todo.Count; i++) Log("    " + (i + 1) + ") " + todo[i], Color.DarkOrange);
        }
        if (verdict == "failed")
        {
            // The failed path shows the popup with empty findings and skips the address and guest
            // lines.
            ShowShareResult(verdict, steps, todo, new List<string>(), name, acct, usePw, portOk);
            return;
        }

        List<string> ips = LocalIps();
        // Only the first local IP is shown; a placeholder is used when none is found.
        string ip = ips.Count > 0 ? ips[0] : "(IP 확인 필요)";
        Log("  ─ 다른 PC에서 접속하는 방법 ─", Color.Navy);
        Log("    주소: \\\\" + ip + "\\" + name + "   (또는 \\\\" + Environment.MachineName + "\\" + name + ")", Color.SteelBlue);
        if (usePw)
        {
            // autoPwPending only changes how the password is described; this method never logs pw
            // itself.
            Log("    사용자 이름: " + Environment.MachineName + "\\" + acct + "     비밀번호: " + (autoPwPending ? "자동 생성 (접속 코드에 담았습니다. 로그에는 남기지 않습니다)" : "방금 입력한 비밀번호"), Color.SteelBlue);
            Log("    (상대 PC의 ShareMedic [접속하기]에서 위 정보를 넣고 [연결하기]를 누르면 한 번에 연결됩니다)", Color.SteelBlue);
            Log("    ShareMedic이 없는 PC에는 [공유하기]의 [접속 파일(.bat)]을 만들어 보내세요. 더블클릭만 하면 열립니다.", Color.SteelBlue);
            Log("    ※ 접속하는 PC의 탐색기는 기본으로 그 PC의 로그인 계정을 먼저 씁니다. 그 계정에 비밀번호가 없으면 '계정 제한' 오류가 나므로,", Color.SteelBlue);
            Log("       접속하는 PC의 ShareMedic [접속하기]에서 위 계정/비밀번호를 입력하고 [연결하기]를 누르면 계정을 먼저 저장한 뒤 엽니다.", Color.SteelBlue);
        }
        else
        {
            // 게스트 안내는 EveryoneNote.Lines(빌드별)에서 가져온다.
            string[] everyoneLines = EveryoneNote.Lines(Build);
            // 게스트 시험 결과가 있으면 첫 줄은 건너뛴다.
            int first = (guestState == "unknown") ? 0 : 1;
            // For example, a refused guestState starts at index 1, and the notes below carry the
            // test result in place of the skipped line.
            for (int i = first; i < everyoneLines.Length; i++)
                Log("    " + everyoneLines[i], Color.DarkOrange);
        }
        // Notes are logged after the access instructions, so guest and blank-password warnings
        // follow them.
        foreach (var n in notes)
            Log(n.Key, n.Value);

        // 공통 결과 팝업.
        ShowShareResult(verdict, steps, todo, findings, name, acct, usePw, portOk);
    }
}
