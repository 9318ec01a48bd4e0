using System;
using System.Collections.Generic;

/// <summary>
/// 공유 폴더 만들기의 실행 순서. 화면과 분리되어 IShareHost 를 통해 실제 작업을 한다.
/// </summary>
internal class ShareRunner
{
    public class Result
    {
        public string Verdict;
        public bool PortOk;
        public List<ShareLogic.Step> Steps = new List<ShareLogic.Step>();
        public List<string> Todo = new List<string>();
        /// <summary>
        /// Stays empty unless an existing share was deleted and creation then failed. In that case
        /// it is "restored" or "restore-failed".
        /// </summary>
        public string OldRestored = ""; // 생성 실패 뒤 기존 공유 복구 결과
    }

    public ShareRunner() { }

    /// <summary>공유 폴더를 만들고 접속을 시험한다.</summary>
    public static Result Run(IShareHost h, string folder, string name, bool write, bool setup, bool usePw, string acct, string pw, ShareLogic.StepTrace trace = null)
    {
        // Tracing is optional. These wrappers turn every begin and end into a no-op when trace is
        // null.
        Action<string> beg = s => { if (trace != null) trace.Begin(s); };
        Action<string> end = s => { if (trace != null) trace.End(s); };
        var r = new Result();
        List<ShareLogic.Step> steps = r.Steps;
        List<string> todo = r.Todo;

        // 0. 사전 점검
        beg("사전 점검");
        string nameErr = ShareLogic.CheckShareName(name);
        // Pre-check failures return before any system change. These returns skip end, so the trace
        // shows the check as started but never finished.
        if (nameErr != null) { h.Log(nameErr, true); steps.Add(new ShareLogic.Step("공유 이름", false, true, nameErr)); r.Verdict = ShareLogic.Failed; return r; }
        // isUnc is taken from the leading backslashes. The host answers the drive and existence
        // questions.
        string fe = ShareLogic.CheckFolderPath(folder, folder != null && folder.StartsWith(@"\\"), h.IsNetworkDrive(folder), h.IsRemovable(folder), h.FolderExists(folder));
        if (fe != null) { h.Log(fe, true); steps.Add(new ShareLogic.Step("폴더", false, true, fe)); r.Verdict = ShareLogic.Failed; return r; }
        if (!h.DriveReady(folder)) { h.Log("드라이브를 사용할 수 없습니다.", true); steps.Add(new ShareLogic.Step("드라이브", false, true, "준비되지 않음")); r.Verdict = ShareLogic.Failed; return r; }
        // Admin rights are checked after the cheap input checks and before any stage that changes
        // the system.
        if (!h.IsAdmin()) { h.Log("관리자 권한이 필요합니다.", true); steps.Add(new ShareLogic.Step("관리자 권한", false, true, "없음")); r.Verdict = ShareLogic.Failed; return r; }
        end("통과");

        // 1. 필수 설정(서비스/방화벽/네트워크)
        beg("필수 설정 (서비스/방화벽/네트워크)");
        // When setup is false, the stage is still traced as complete but nothing is changed.
        if (setup) h.FixRequiredSettings();
        end("완료");

        // 1-1. Server 서비스 확인
        beg("Server 서비스 확인");
        bool serverOk = h.ServerServiceRunning();
        end(serverOk ? "실행 중" : "꺼져 있음");
        steps.Add(new ShareLogic.Step("Server 서비스", serverOk, true, serverOk ? "실행 중" : "꺼져 있음"));
        // Without the Server service the run stops before any account, permission or share work.
        if (!serverOk) { todo.Add("Server 서비스를 시작하세요."); r.Verdict = ShareLogic.Failed; return r; }

        // 2. 공유 전용 계정(비밀번호 방식일 때만)
        if (usePw)
        {
            beg("공유 전용 계정 준비");
            bool created;
            // created tells whether the account is new or an existing one had its password reset.
            // Any nonzero code is fatal.
            int ec = h.EnsureUser(acct, pw, out created);
            end("코드 " + ec);
            if (ec != 0)
            {
                steps.Add(new ShareLogic.Step("계정", false, true, "코드 " + ec));
                r.Verdict = ShareLogic.Failed; return r;
            }
            steps.Add(new ShareLogic.Step("계정", true, true, created ? "새로 만듦" : "비밀번호 변경"));
        }

        // 3. 폴더 권한(NTFS). 비밀번호 방식이면 공유 전용 계정, 아니면 Everyone(S-1-1-0)에 권한을 준다.
        beg("폴더(NTFS) 권한 설정");
        // The NTFS grantee matches the share grant made below: the shared account in password
        // mode, Everyone otherwise.
        int gc = h.GrantFolder(folder, usePw ? acct : "*S-1-1-0", write);
        end("코드 " + gc);
        bool grantOk = gc == 0;
        // A grant still running past the host's wait is reported apart from a plain failure. Both
        // are non-critical, so the run continues and the verdict can be at most Partial.
        bool grantSlow = gc == ShareLogic.StillRunning;
        steps.Add(new ShareLogic.Step("폴더(NTFS) 권한", grantOk, false, grantOk ? "설정됨" : (grantSlow ? "백그라운드에서 적용 중 (파일이 많아 오래 걸림)" : "설정 실패")));
        if (grantSlow) todo.Add("폴더 권한이 파일이 많은 폴더라 백그라운드에서 계속 적용되고 있습니다. 몇 분 뒤 [공유 접속 진단]으로 확인하세요. 앞으로는 공유 전용 새 폴더(예: C:\\Share)를 쓰면 빠릅니다.");
        else if (!grantOk) todo.Add("폴더 속성 > 보안 탭에서 권한을 직접 주세요.");

        // 4. 기존 공유가 있으면 지우고 새로 만든다. 만들지 못하면 기존 공유를 복구한다.
        string restorePath = null;
        beg("기존 공유 확인");
        bool existing = h.ShareExists(name);
        end(existing ? "있음" : "없음");
        if (existing)
        {
            beg("기존 공유 삭제");
            // The old path is read before deletion, so the share can be recreated if the new one
            // fails.
            restorePath = h.SharePath(name);
            h.DeleteShare(name);
            end("완료");
        }

        beg("공유 생성 (net share)");
        string createOut;
        // The account is passed only in password mode.
        int cc = h.CreateShare(name, folder, usePw ? acct : null, write, out createOut);
        end("코드 " + cc);
        // Success needs both a zero code and the share being present afterwards. A zero exit with
        // no visible share still counts as a failure.
        bool shareCreated = cc == 0 && h.ShareExists(name);
        steps.Add(new ShareLogic.Step("공유 생성", shareCreated, true, shareCreated ? "만들어짐" : "실패"));
        if (!shareCreated)
        {
            string why = ShareLogic.ExplainShareError(cc, createOut);
            if (why.Length > 0) todo.Add(why);
            if (restorePath != null)
            {
                // Recreates the share under the same name at the old path. Only whether it
                // reappears is recorded.
                int rs = h.RestoreShare(name, restorePath);
                r.OldRestored = (rs == 0 && h.ShareExists(name)) ? "restored" : "restore-failed";
            }
            // The verdict is Failed even when the old share was restored.
            r.Verdict = ShareLogic.Failed; return r;
        }

        // 5. 포트/접속 시험
        beg("445 포트 확인");
        // A closed port is only a warning. The access tests still run afterwards.
        r.PortOk = h.Port445Open();
        end(r.PortOk ? "열림" : "닫힘");
        beg("접속 시험");
        steps.Add(new ShareLogic.Step("445 포트 수신", r.PortOk, false, r.PortOk ? "열려 있음" : "닫혀 있음"));
        if (!r.PortOk) todo.Add("445 포트가 닫혀 있습니다.");

        if (usePw)
        {
            // Connects with the shared account's credentials. A nonzero result is a Windows error
            // code that ExplainConnectFailure turns into text.
            int tc = h.ConnectLocal(name, acct, pw);
            bool connOk = tc == 0;
            if (connOk)
            {
                // A successful connect still fails the step if the share cannot be listed, or
                // cannot be written when write access was requested.
                connOk = h.CanListShare(name) && (!write || h.CanWriteShare(name));
                if (!connOk) todo.Add("접속은 되지만 폴더 접근이 막혔습니다. 폴더 권한을 확인하세요.");
            }
            else
            {
                string why = ShareLogic.ExplainConnectFailure((uint)tc, true);
                todo.Add(why.Length > 0 ? why : "접속 시험이 실패했습니다.");
            }
            steps.Add(new ShareLogic.Step("접속 시험(계정)", connOk, false, connOk ? "성공" : "실패"));
        }
        else
        {
            // 비밀번호 없이(Everyone) 방식은 공유가 열리는지만 확인한다.
            bool listed = h.CanListShare(name);
            steps.Add(new ShareLogic.Step("공유 열림 확인", listed, false, listed ? "열림" : "확인 못함"));
            if (!listed) todo.Add("다른 PC에서 접속해 보세요.");
        }
        end("완료");

        // Every step added after the checks above is non-critical or already passed, so this
        // verdict is only ever Success or Partial.
        r.Verdict = ShareLogic.Verdict(steps);
        return r;
    }
}
