/*
 * Holds the checks, error explanations and process helpers that ShareRunner and the form call
 * while sharing a folder. Input is checked first by CheckShareName, CheckFolderPath and
 * SlowOrRiskyFolder. Long work is wrapped by Guard or RunWithPatience so the caller never blocks
 * past a timeout, and RunWithPatience reports an unfinished process as StillRunning. Each stage
 * becomes a Step, Verdict folds the list into Success, Partial or Failed, and Summary or
 * SummaryWithExtras turns that verdict into the headline text. StepTrace appends timestamped begin
 * and end lines to one file and can be shared across threads under a single lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal static class ShareLogic
{
    /// <summary>
    /// ShareRunner treats a GrantFolder result equal to this value as "still applying in the
    /// background" rather than as a failure, so this sentinel has its own meaning apart from
    /// ordinary exit codes.
    /// </summary>
    public const int StillRunning = 259;

    /// <summary>
    /// Verdict returns these strings and they are stored in Result.Verdict. Summary switches on
    /// them, so any other string gets the failure text.
    /// </summary>
    public const string Success = "success";
    public const string Partial = "partial";
    public const string Failed = "failed";

    /// <summary>
    /// 실행 단계 추적기. 어떤 단계가 언제 시작해 몇 초 걸려 어떻게 끝났는지 파일에 기록한다.
    /// </summary>
    public class StepTrace
    {
        private readonly string path;
        /// <summary>
        /// lk guards current and started. It also serializes the file appends so that lines written
        /// from different threads don't interleave.
        /// </summary>
        private readonly object lk = new object();
        private DateTime started;
        /// <summary>
        /// Empty means no step is running. CurrentSeconds then reports 0, and End resets this back
        /// to empty.
        /// </summary>
        private string current = "";

        public StepTrace(string path) { this.path = path; }

        public string Current { get { lock (lk) { return current; } } }
        public double CurrentSeconds
        {
            // Lets another thread read how long the active step has run. The lock keeps current
            // and started consistent as a pair.
            get { lock (lk) { return current.Length == 0 ? 0 : (DateTime.Now - started).TotalSeconds; } }
        }

        private void Write(string line)
        {
            try
            {
                // Each line is the time, two spaces, then the text. The file is opened and closed
                // for every line, so lines already written stay on disk even if the run stops
                // midway.
                lock (lk) { File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + line + "\r\n", Encoding.UTF8); }
            }
            catch { /* 추적 파일을 쓸 수 없어도 동작은 계속 */ }
        }

        public void Begin(string step)
        {
            // Begin does not close a step that is already running. Calling it twice replaces the
            // name and restarts the clock, so the first step never gets an end line.
            lock (lk) { current = step; started = DateTime.Now; }
            Write("▶ 시작: " + step);
        }

        public void End(string result)
        {
            string s; double sec;
            // The name and elapsed time are captured under the lock before current is cleared. End
            // without a prior Begin logs an empty name and the time since DateTime.MinValue,
            // because started still holds its default.
            lock (lk) { s = current; sec = (DateTime.Now - started).TotalSeconds; current = ""; }
            Write("■ 끝: " + s + " (" + sec.ToString("0.0") + "초) " + result);
        }

        public void Note(string text)
        {
            Write("  · " + text);
        }
    }

    /// <summary>
    /// 호출을 별도 스레드에서 실행하고, 지정 시간 안에 끝나지 않으면 기다리지 않고 fallback 을 돌려준다.
    /// 예외가 나도 fallback 을 돌려주고 오류 메시지를 error 로 넘긴다.
    /// </summary>
    public static T Guard<T>(Func<T> call, int timeoutMs, T fallback, out bool timedOut, out string error)
    {
        // result starts as fallback, so every path that never assigns it returns the fallback.
        T result = fallback;
        string err = null;
        bool done = false;
        // The call runs on a fresh thread. An exception never escapes it: the message is kept in
        // err, and done is set in finally whether or not the call threw.
        Thread runner = new Thread(() => { try { result = call(); } catch (Exception ex) { err = ex.Message; } finally { done = true; } });
        // Background thread, so an abandoned call that still hangs cannot keep the process alive
        // on exit.
        runner.IsBackground = true;
        // The worker is always MTA, whatever the caller's apartment is (a Windows Forms UI thread
        // is STA).
        runner.SetApartmentState(ApartmentState.MTA);
        runner.Start();
        // Join returns false on timeout. The thread is abandoned, not aborted, and anything it
        // later writes to result or err is never read.
        if (!runner.Join(timeoutMs))
        {
            timedOut = true;
            // Integer division: 15000 ms reports 15 seconds, and any timeout under 1000 ms reports
            // 0.
            error = "응답이 " + (timeoutMs / 1000) + "초 넘게 없어 기다리지 않았습니다.";
            return fallback; // done 은 아직 거짓
        }
        timedOut = false;
        error = err;
        // When the call finishes in time and throws, the result is fallback with error set. A
        // clean return gives the call's value with error null.
        return (err != null || !done) ? fallback : result;
    }

    /// <summary>
    /// 외부 프로그램을 실행해 출력을 모으며, beatSec 마다 onBeat 를 호출한다.
    /// waitSec 안에 끝나지 않으면 StillRunning 을 돌려준다.
    /// </summary>
    public static int RunWithPatience(string file, string args, Encoding enc, int waitSec, int beatSec,
        Action<int> onBeat, out string output)
    {
        // Output is redirected so it can be collected, with no shell and no window. enc decodes
        // both streams, so it has to match the encoding the tool writes or Korean text comes out
        // garbled.
        var psi = new ProcessStartInfo(file, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = enc, StandardErrorEncoding = enc
        };
        var sb = new StringBuilder();
        var p = new Process { StartInfo = psi };
        // Stdout and stderr go into one buffer in arrival order. The lock is needed because the
        // two streams raise their events on different threads.
        DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
        p.OutputDataReceived += collect;
        p.ErrorDataReceived += collect;
        p.Start();
        // Closing stdin at once means a tool that stops to ask a question reads end-of-input
        // instead of waiting forever.
        try { p.StandardInput.Close(); } catch { }
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        int waited = 0;
        while (waited < waitSec)
        {
            // Waits in slices of beatSec (at least 1 s) and never past waitSec. Example: waitSec
            // 25 and beatSec 10 give slices of 10, 10 and 5, with onBeat(10) and onBeat(20) and no
            // beat at 25. If waitSec ≤ 0, the method returns StillRunning without waiting.
            int slice = Math.Min(Math.Max(1, beatSec), waitSec - waited);
            if (p.WaitForExit(slice * 1000))
            {
                p.WaitForExit(); // 비동기 출력을 모두 받은 뒤 반환
                // The exit code and the full output are read only after the second, unbounded
                // wait, so the two never come from a half-drained process.
                int code = p.ExitCode;
                lock (sb) output = sb.ToString();
                p.Dispose();
                return code;
            }
            waited += slice;
            if (onBeat != null && waited < waitSec)
            {
                // A callback that throws is swallowed, so progress reporting cannot end the wait
                // early.
                try { onBeat(waited); } catch { }
            }
        }
        // On timeout the process keeps running and output keeps arriving in sb, but the caller
        // gets only what was collected so far.
        lock (sb) output = sb.ToString();
        return StillRunning; // p 를 폐기하지 않음
    }

    /// <summary>
    /// Counts files plus subfolders under folder, depth-first with an explicit stack, and stops
    /// early once the count reaches limit or maxMs has passed. When tooMany is true, n is a lower
    /// bound, not a total.
    /// </summary>
    public static int CountEntries(string folder, int limit, int maxMs, out bool tooMany)
    {
        tooMany = false;
        int n = 0;
        var sw = Stopwatch.StartNew();
        var stack = new Stack<string>();
        stack.Push(folder);
        try
        {
            while (stack.Count > 0)
            {
                string d = stack.Pop();
                string[] files = new string[0], dirs = new string[0];
                // GetFiles runs before GetDirectories. If only the second call fails, the files
                // still count but the folder is not descended. If both fail, the folder adds 0.
                try { files = Directory.GetFiles(d); dirs = Directory.GetDirectories(d); }
                catch { /* 접근할 수 없는 폴더는 건너뜀 */ }
                n += files.Length + dirs.Length;
                // The check runs per folder, not per entry, so n can pass limit by one folder's
                // contents. Example: limit 1000, 990 counted so far, then a folder of 50 returns
                // 1040.
                if (n >= limit || sw.ElapsedMilliseconds > maxMs) { tooMany = true; return n; }
                foreach (string sub in dirs) stack.Push(sub);
            }
        }
        catch { }
        return n;
    }

    /// <summary>
    /// 공유하기에 좋지 않은 폴더인지 확인한다.
    /// OneDrive 동기화 폴더나 개인 파일이 들어 있는 사용자 폴더는
    /// 권한 적용이 매우 오래 걸리고 개인 파일이 함께 공유될 수 있어 경고 문구를 돌려준다.
    /// </summary>
    public static string SlowOrRiskyFolder(string folder, string userProfile, string oneDrive)
    {
        if (string.IsNullOrEmpty(folder)) return null;
        string f = folder.TrimEnd('\\').ToLowerInvariant();
        string up = (userProfile ?? "").TrimEnd('\\').ToLowerInvariant();
        // Any path containing a backslash followed by "onedrive" is flagged, even when no OneDrive
        // root is known.
        if (f.Contains("\\onedrive"))
            return "OneDrive 동기화 폴더입니다. 파일이 많고 클라우드와 동기화 중이라 권한 적용이 매우 오래 걸릴 수 있고, 개인 파일이 함께 공유될 수 있습니다.";
        // A known OneDrive root is matched by string prefix, so the root and everything under it
        // are flagged.
        if (!string.IsNullOrEmpty(oneDrive) && f.StartsWith(oneDrive.TrimEnd('\\').ToLowerInvariant()))
            return "OneDrive 동기화 폴더입니다. 파일이 많고 클라우드와 동기화 중이라 권한 적용이 매우 오래 걸릴 수 있고, 개인 파일이 함께 공유될 수 있습니다.";
        if (up.Length > 0)
        {
            foreach (string special in new[] { "desktop", "documents", "downloads", "pictures", "videos", "music",
                                               "바탕 화면", "문서", "다운로드", "사진", "동영상", "음악" })
            {
                // Only the profile's top-level special folders are flagged, with English or Korean
                // names. A subfolder such as Documents\Share passes.
                if (f == up + "\\" + special)
                    return "'" + special + "' 폴더는 개인 파일이 많이 들어 있어 권한 적용이 오래 걸리고, 개인 파일이 모두 공유됩니다. 공유 전용 새 폴더(예: C:\\Share)를 만들어 그 안에 필요한 파일만 넣는 것을 권합니다.";
            }
        }
        return null;
    }

    /// <summary>실행 단계 하나의 결과.</summary>
    public class Step
    {
        public string Name;
        public bool Ok;
        public bool Critical;      // 중요 항목(실패하면 전체 실패)
        public string Detail;
        /// <summary>
        /// A null detail is stored as an empty string, so callers can concatenate it without
        /// checks.
        /// </summary>
        public Step(string name, bool ok, bool critical, string detail)
        { Name = name; Ok = ok; Critical = critical; Detail = detail ?? ""; }
    }

    /// <summary>
    /// Any step with Ok false makes the verdict at least Partial. A failed Critical step makes it
    /// Failed. An empty list gives Success.
    /// </summary>
    public static string Verdict(IList<Step> steps)
    {
        bool anyFail = false, anyWarn = false;
        foreach (var s in steps)
        {
            if (!s.Ok) { anyWarn = true; if (s.Critical) anyFail = true; }
        }
        if (anyFail) return Failed;
        return anyWarn ? Partial : Success;
    }

    /// <summary>
    /// net share 출력에서 공유의 로컬 경로(예: C:\...)를 찾는다. 영어("Path")와 한국어("경로") 출력을 모두 읽는다.
    /// </summary>
    public static string ParseSharePath(string output)
    {
        if (string.IsNullOrEmpty(output)) return null;
        // Line endings are normalized so that both CRLF and LF output split cleanly into lines.
        string[] lines = output.Replace("\r", "").Split('\n');
        foreach (string line in lines)
        {
            string t = line.TrimEnd();
            foreach (string label in new[] { "Path", "경로" })
            {
                // The label must start the trimmed line, ignoring case, so a line that only
                // mentions the word later is skipped.
                int idx = t.TrimStart().IndexOf(label, StringComparison.OrdinalIgnoreCase);
                if (idx != 0) continue; // 항목 이름이 줄 맨 앞에 있어야 한다
                string rest = t.TrimStart().Substring(label.Length).Trim();
                // Only a drive-letter value is accepted. Example: "Path              C:\Share"
                // yields "C:\Share". Other values are skipped and the search goes on, and the
                // first match wins.
                if (rest.Length >= 3 && char.IsLetter(rest[0]) && rest[1] == ':' && rest[2] == '\\')
                    return rest;
            }
        }
        return null;
    }

    /// <summary>공유 이름 규칙 확인. 문제가 없으면 null.</summary>
    public static string CheckShareName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "공유 이름을 입력하세요.";
        // Rules run in a fixed order, and the message of the first rule that fails is returned.
        if (name != name.Trim()) return "공유 이름 앞뒤에 공백이 있습니다.";
        if (name.Length > 80) return "공유 이름은 80자 이하여야 합니다.";
        if (name.EndsWith(".")) return "공유 이름은 마침표(.)로 끝날 수 없습니다.";
        if (Regex.IsMatch(name, @"[\\/:*?""<>|\[\]+=;,%&^'$]"))
            return "공유 이름에 사용할 수 없는 문자가 있습니다. (\\ / : * ? \" < > | [ ] + = ; , % & ^ ' $)";
        string up = name.ToUpperInvariant();
        string[] reserved = { "CON", "PRN", "AUX", "NUL", "IPC", "ADMIN", "PRINT" };
        foreach (var r in reserved)
            if (up == r) return "'" + name + "' 는 Windows 예약 이름이라 공유 이름으로 쓸 수 없습니다.";
        // COM1–COM9 and LPT1–LPT9 are rejected. COM0 and COM10 pass.
        if (Regex.IsMatch(up, @"^(COM|LPT)[1-9]$"))
            return "'" + name + "' 는 Windows 예약 이름이라 공유 이름으로 쓸 수 없습니다.";
        // Runs on the uppercased name, so "d" is rejected too. A single digit passes.
        if (Regex.IsMatch(up, @"^[A-Z]$"))
            return "한 글자 영문 공유 이름은 드라이브 문자와 헷갈려 쓰지 않는 것이 좋습니다. 두 글자 이상으로 지으세요.";
        return null;
    }

    /// <summary>
    /// 12자를 넘는 공유 이름은 아주 오래된 장치에서 보이지 않을 수 있어 경고한다.
    /// </summary>
    public static string LegacyNameWarning(string name)
    {
        // Advisory only, kept apart from CheckShareName: a 12-character name gives null, and 13
        // characters gives the warning.
        if (name != null && name.Length > 12)
            return "공유 이름이 길어서(" + name.Length + "자) 아주 오래된 장치(Windows XP 등)에서는 보이지 않을 수 있습니다. 12자 이하를 권장합니다.";
        return null;
    }

    /// <summary>공유할 폴더 경로 확인. 문제가 없으면 null.</summary>
    public static string CheckFolderPath(string path, bool isUnc, bool isNetworkDrive, bool isRemovable, bool exists)
    {
        // Checks run in this order: blank, network path, network drive, missing. A removable disk
        // is never rejected here.
        if (string.IsNullOrWhiteSpace(path)) return "공유할 폴더를 선택하세요.";
        // The leading-backslash test is repeated, so a UNC path is rejected even when the caller's
        // isUnc flag is false.
        if (isUnc || path.StartsWith(@"\\")) return "네트워크 경로(\\\\...)는 공유할 수 없습니다. 이 PC의 폴더를 선택하세요.";
        if (isNetworkDrive) return "네트워크 드라이브의 폴더는 이 PC가 공유할 수 없습니다. 이 PC 내부 디스크의 폴더를 선택하세요.";
        if (!exists) return "폴더가 없습니다: " + path;
        return null;
    }

    /// <summary>
    /// 이동식 디스크(USB)는 공유 준비 자체는 허용하되, 디스크가 분리되면 공유가 사라진다는 주의 문구만
    /// 준비 결과에 붙이도록 별도로 제공합니다.
    /// </summary>
    public static string RemovableNote(bool isRemovable)
    {
        return isRemovable ? "※ 이동식 디스크(USB)의 폴더입니다. 디스크를 분리하면 공유가 끊기고, 다시 연결해도 공유를 다시 만들어야 할 수 있습니다." : null;
    }

    /// <summary>net share 오류 코드별 설명.</summary>
    public static string ExplainShareError(int code, string output)
    {
        // Matches either the exit code or text in the English or Korean output, so a number that
        // appears only in the text is still recognized. The first match wins, null output counts
        // as empty, and no match returns "", which ShareRunner skips.
        string o = (output ?? string.Empty).ToLowerInvariant();
        if (code == 5 || o.Contains("access is denied") || o.Contains("액세스가 거부"))
            return "관리자 권한이 필요합니다. 프로그램을 '관리자 권한으로 실행'하세요.";
        if (code == 2118 || o.Contains("2118"))
            return "같은 이름의 공유가 이미 있습니다. 다른 이름을 쓰거나 기존 공유를 지운 뒤 다시 시도하세요.";
        if (code == 2123 || o.Contains("2123"))
            return "공유 이름이 너무 길거나 올바르지 않습니다.";
        if (code == 2114 || o.Contains("2114") || o.Contains("server service"))
            return "Server 서비스가 꺼져 있습니다. [필수 설정]으로 Server 서비스를 시작한 뒤 다시 시도하세요.";
        if (code == 2310 || o.Contains("2310"))
            return "공유 이름이 올바르지 않습니다.";
        if (code == 3 || code == 123 || o.Contains("system cannot find the path") || o.Contains("지정된 경로를 찾을 수 없습니다") || o.Contains("2127"))
            return "폴더 경로를 찾을 수 없습니다. 폴더가 삭제되었거나 드라이브가 분리되었는지 확인하세요.";
        if (code == 2201 || o.Contains("2201"))
            return "이 PC의 Windows 버전에서는 공유할 수 없는 폴더입니다.";
        if (code == 1219 || o.Contains("1219"))
            return "같은 서버에 다른 계정으로 이미 연결되어 있습니다. 기존 연결을 끊은 뒤 다시 시도하세요.";
        return "";
    }

    /// <summary>
    /// 접속 오류 코드별 설명. 원인이 다른 오류(예: 1326 과 1272)를
    /// 같은 '계정 또는 비밀번호' 문제로 묶지 않도록 코드마다 따로 설명한다.
    /// </summary>
    public static string ExplainConnectFailure(uint code, bool usedPassword)
    {
        // usedPassword changes only the 1326 text. Unknown codes return "", and the caller
        // supplies its own fallback.
        switch (code)
        {
            case 1326: // ERROR_LOGON_FAILURE
                return usedPassword
                    ? "계정 이름 또는 비밀번호가 맞지 않습니다. 이 PC를 재부팅한 뒤 다시 확인하세요."
                    : "이 PC의 계정으로 로그인하지 못했습니다.";
            case 1327: // ERROR_ACCOUNT_RESTRICTION
                return "비밀번호가 없는 계정은 네트워크 접속이 제한됩니다. 계정에 비밀번호를 설정하세요.";
            case 1328: // ERROR_INVALID_LOGON_HOURS
                return "이 계정은 허용된 로그온 시간이 아닙니다. 계정의 로그온 시간 제한을 확인하세요.";
            case 1329: // ERROR_INVALID_WORKSTATION
                return "이 컴퓨터에서는 이 계정으로 로그온할 수 없도록 제한되어 있습니다. 계정의 '로그온 가능 컴퓨터' 설정을 확인하세요.";
            case 1330: // ERROR_PASSWORD_EXPIRED
                return "계정 비밀번호가 만료되었습니다. 비밀번호를 다시 설정하세요. (공유 계정은 만료 없음으로 만듭니다)";
            case 1331: // ERROR_ACCOUNT_DISABLED
                return "계정이 비활성화되어 있습니다. 계정을 '사용함'으로 바꾸세요.";
            case 64:   // ERROR_NETNAME_DELETED
                return "네트워크 연결이 끊겼습니다. 서비스와 네트워크 상태를 확인하고 다시 시도하세요.";
            case 5:    // ERROR_ACCESS_DENIED
                return "액세스가 거부되었습니다. 폴더(NTFS) 권한 또는 공유 권한을 확인하세요.";
            case 1385: // ERROR_LOGON_TYPE_NOT_GRANTED
                return "이 계정은 네트워크로 로그온할 수 없도록 정책이 막고 있습니다. '로컬 보안 정책 > 네트워크에서 이 컴퓨터 액세스' 설정을 확인하세요.";
            case 1225: // ERROR_CONNECTION_REFUSED
                return "이 PC의 445 포트로 접속하지 못했습니다. 방화벽 또는 Server 서비스를 확인하세요.";
            case 1909: // ERROR_ACCOUNT_LOCKED_OUT
                return "계정이 잠겨 있습니다. 잠시 뒤 다시 시도하거나 계정 잠금을 해제하세요.";
            case 86:   // ERROR_INVALID_PASSWORD
                return "비밀번호가 올바르지 않습니다. 다시 입력해 보세요.";
            case 1272: // 보안 정책이 게스트 접속을 막음
                return "보안 정책이 게스트 접속을 막고 있습니다. 비밀번호 방식(계정)으로 접속하세요.";
            case 1231: // ERROR_NETWORK_UNREACHABLE
                return "이 PC의 445 포트로 접속하지 못했습니다. 방화벽 또는 Server 서비스를 확인하세요.";
            case 1203: // ERROR_NO_NET_OR_BAD_PATH
                return "이 PC의 네트워크 공급자(Workstation 서비스)에 문제가 있습니다. Workstation 서비스를 시작하세요.";
            case 1219: // ERROR_SESSION_CREDENTIAL_CONFLICT
                return "같은 서버에 다른 계정으로 이미 연결되어 있습니다. 기존 연결을 끊은 뒤 다시 시도하세요.";
            // ShareRunner casts its int result to uint, so a negative code reaches this switch as
            // a large unsigned value like this one.
            case 3227320323: // 0xC05D0003
                return "SMB 서명 설정이 맞지 않습니다.";
            case 53:   // ERROR_BAD_NETPATH
            case 67:   // ERROR_BAD_NET_NAME
                return "공유 이름 또는 서버를 찾지 못했습니다. 공유가 만들어졌는지, Server 서비스가 켜져 있는지 확인하세요. IP 주소로 접속하던 중이라면 상대 PC 의 IP 가 바뀌었을 수 있습니다(공유기가 새 주소를 나눠 준 경우).";
            default:
                return "";
        }
    }

    /// <summary>결과 요약(처음 보는 사람을 위해 '다음에 할 일'까지 포함).</summary>
    public static string Summary(string verdict, bool setupTried, bool portOk)
    {
        // Anything other than Success or Partial, including null, gets the failure text.
        switch (verdict)
        {
            case Success:
                return "✔ 공유가 만들어졌고, 이 PC에서 직접 접속 시험도 성공했습니다. 다른 PC에서 아래 주소로 접속하세요.";
            case Partial:
                // The note about port 445 is added only for Partial.
                return "⚠ 공유는 만들어졌지만 접속 시험이 끝까지 확인되지 않았습니다. 아래 '확인할 것'을 먼저 해 보세요." + (portOk ? "" : " (이 PC가 445 포트를 열고 있지 않습니다)");
            default:
                return "✖ 공유를 만들지 못했습니다. 아래 원인을 먼저 해결하세요.";
        }
    }

    /// <summary>
    /// 공유는 만들어졌지만 다른 PC 에서 접속하려면 더 할 일이 있는 경우의 요약.
    /// extraCount 는 남은 할 일의 수입니다.
    /// </summary>
    public static string SummaryWithExtras(string verdict, bool setupTried, bool portOk, int extraCount)
    {
        // A Success that still has to-do items gets a warning headline instead. Example: 2 extras
        // reads "아래 2가지를 해야…". Every other case defers to Summary.
        if (verdict == Success && extraCount > 0)
            return "⚠ 공유는 만들어졌지만, 아래 " + extraCount + "가지를 해야 다른 PC 에서 접속됩니다.";
        return Summary(verdict, setupTried, portOk);
    }
}
