/*
 * Runs this form's share tools: a check of this PC's share login conditions, setting passwords on
 * accounts found to have none, and exporting the last share's access details as a .bat file, an
 * access code or plain text. It also runs the easy-connect path: probe port 445, try logging in to
 * IPC$ with candidate accounts, then either save the working credentials and open the share in
 * Explorer, or explain the failure and ask for credentials up to three times. The last created
 * share (lastShare) is the single source for every export. The last login test is kept in lastTest
 * and lastAnonRc/lastAnonHost. All status-panel output goes through SetStatus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

partial class MainForm : Form
{
    #region 공유 접속 진단

    // 이 PC(공유 제공 PC)의 접속 조건 진단
    void ToolShareDiag()
    {
        // lastDiagAt limits runs to one every 120 seconds. For example, a run at 10:00:00 followed
        // by a retry at 10:01:30 gives 90 s < 120, so the retry is refused.
        if ((DateTime.Now - lastDiagAt).TotalSeconds < 120)
        {
            MessageBox.Show("계정 보호를 위해 진단은 2분에 한 번만 실행할 수 있습니다. 잠시 후 다시 시도하세요.", "ShareMedic");
            return;
        }
        if (MessageBox.Show("이 PC의 공유 접속 조건을 점검합니다.\n\n"
            + "• 계정별로 '빈 비밀번호' 시험 로그인을 1회 시도해 비밀번호 유무를 확인합니다. (보안 로그에 로그인 실패 기록이 남을 수 있습니다)\n"
            + "• 계정이나 설정은 바꾸지 않습니다.\n\n진행할까요?",
            "공유 접속 진단", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // The timestamp is set only after the user confirms, so cancelling the prompt does not
        // start the 120-second wait. It is set before the work runs, so even a failed run counts.
        lastDiagAt = DateTime.Now;
        // Both delegates capture data. It stays null unless CollectDiag assigns it, and
        // ShowDiagDialog simply returns on null.
        DiagData data = null;
        RunWork(delegate
        {
            Log("──── 공유 접속 진단 ────", Color.Navy);
            data = CollectDiag();
            Log("  진단 완료 - 결과 창을 확인하세요.", Color.ForestGreen);
        }, delegate { ShowDiagDialog(data); });
    }

    void ShowDiagDialog(DiagData d)
    {
        // A null result means nothing was collected, so no dialog is shown.
        if (d == null) return;
        string report = DiagLogic.BuildReport(d);
        List<string> blank = DiagLogic.BlankAccounts(d);
        // The extra button's text and action are both null when no blank-password account was
        // found, so the button appears only when there is something to fix.
        using (var dlg = new TextDialog("공유 접속 진단 (이 PC)", 800, 700, null,
                   blank.Count > 0 ? "비밀번호 없는 계정에 비밀번호 설정..." : null,
                   blank.Count > 0 ? delegate { SetPasswordFlow(blank); } : (Action)null))
        {
            // 창을 띄운 뒤 색칠(보이지 않을 때 칠하면 색이 누락됨).
            dlg.Shown += delegate { RenderGuideText(dlg.Box, report); };
            // The dialog is modal and owned by this form. The using block disposes it once it
            // closes.
            dlg.ShowDialog(this);
        }
    }

    // 비밀번호 없는 계정에 비밀번호 설정 (확인 창 후 설정)
    void SetPasswordFlow(List<string> blank)
    {
        // The dialog is offered only the blank-password accounts and the current user name.
        using (var f = new SetPasswordDialog(blank, Environment.UserName))
        {
            if (f.ShowDialog(this) != DialogResult.OK) return;
            // Convert.ToString turns a null selection into an empty string rather than throwing.
            string acct = Convert.ToString(f.CboAcct.SelectedItem);
            string pw = f.TxtPw.Text;
            // This is a case-insensitive match against the logged-in user. It adds an extra
            // warning, because setting that account's password changes this PC's Windows login.
            bool isSelf = string.Equals(acct, Environment.UserName, StringComparison.OrdinalIgnoreCase);
            // The second button (No) is the default, so pressing Enter does not set a password.
            if (MessageBox.Show("'" + acct + "' 계정의 비밀번호를 설정합니다.\n\n"
                + (isSelf ? "※ 지금 로그인한 계정입니다. 이 PC의 Windows 로그인 비밀번호가 바뀝니다.\n\n" : "")
                + "계속할까요?", "비밀번호 설정", MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            // Only a return code of 0 counts as success. Every other value goes to the failure
            // branch.
            int rc = Native.SetUserPassword(acct, pw);
            if (rc == 0)
            {
                Log("✔ '" + acct + "' 계정에 비밀번호를 설정했습니다. [공유 접속 진단 (이 PC)]로 다시 확인하세요.", Color.ForestGreen);
                MessageBox.Show("비밀번호를 설정했습니다.\n\n다른 PC가 '" + acct + "' 이름으로 접속할 때는 이 비밀번호를 쓰게 됩니다.", "완료");
            }
            else
            {
                // Code 2245 gets a password-policy explanation. All other codes are described by
                // SmbCodeText.
                string why = rc == 2245
                    ? "Windows 암호 정책(최소 길이/복잡도)에 맞지 않습니다. 더 길고 복잡한 비밀번호를 쓰세요."
                    : SmbCodeText(rc);
                Log("✖ 비밀번호 설정 실패 (코드 " + rc + "): " + why, Color.Red);
                MessageBox.Show("비밀번호를 설정하지 못했습니다.\n\n" + why, "실패");
            }
        }
    }

    // 이 PC의 접속 정보가 담긴 .bat 파일 저장 (접속하는 PC는 ShareMedic 없이 더블클릭만으로 접속)
    void SaveAccessBat()
    {
        // Account is null for shares not made in password mode. Such shares cannot get an access
        // file, because there is no account to put in it.
        if (lastShare == null) { MessageBox.Show("먼저 [공유 폴더 만들기]로 공유를 만드세요.", "ShareMedic"); return; }
        if (lastShare.Account == null) { MessageBox.Show("접속 파일은 '비밀번호로 접속' 방식으로 만든 공유에서만 만들 수 있습니다.", "ShareMedic"); return; }
        // ProGate is checked only after the share itself has been validated.
        if (!ProGate("접속 파일 저장")) return;

        bool include = chkIncludePw.Checked;
        // A password containing a double quote is never embedded. The file silently falls back to
        // prompting for the password, and the user is not asked.
        if (include && lastShare.Password != null && lastShare.Password.Contains("\""))
        {
            MessageBox.Show("비밀번호에 큰따옴표(\")가 들어 있어 접속 파일에 포함할 수 없습니다. 실행할 때 비밀번호를 묻는 파일로 만듭니다.", "접속 파일");
            include = false;
        }
        // With three buttons and No as the default, Yes embeds the password, No switches to a file
        // that prompts, and Cancel aborts before any file dialog opens.
        if (include)
        {
            var r = MessageBox.Show("접속 파일에 비밀번호가 그대로 들어갑니다. 파일이 유출되면 누구나 이 공유에 접속할 수 있습니다.\n\n"
                + "[예] 비밀번호를 포함\n[아니요] 실행할 때 비밀번호를 묻는 파일로 만들기\n[취소] 중단",
                "접속 파일", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (r == DialogResult.Cancel) return;
            include = (r == DialogResult.Yes);
        }

        // Every character that is invalid in a file name becomes '_'. For example, a share named
        // "A/B" gives "ShareMedic_접속_A_B.bat".
        string safeName = new string(lastShare.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        var sfd = new SaveFileDialog { Filter = "접속 파일 (*.bat)|*.bat", FileName = "ShareMedic_접속_" + safeName + ".bat", Title = "접속 파일 저장" };
        using (sfd)
        {
            if (sfd.ShowDialog(this) != DialogResult.OK) return;
            // The IP is preferred. The machine name is used only when no IP was recorded.
            string host = lastShare.Ip.Length > 0 ? lastShare.Ip : lastShare.Machine;
            string bat = DiagLogic.BuildAccessBat(host, lastShare.Machine, lastShare.Name, lastShare.Account, include ? lastShare.Password : null);
            // CRLF is first collapsed to LF, then every LF is expanded to CRLF. Text that already
            // had CRLF therefore ends up with CRLF, not CR CR LF.
            bat = bat.Replace("\r\n", "\n").Replace("\n", "\r\n");
            try
            {
                // The file is written with the Oem encoding. The round-trip check below detects
                // characters that this encoding could not represent.
                File.WriteAllText(sfd.FileName, bat, Oem);
                Log("접속 파일을 저장했습니다: " + sfd.FileName + (include ? "  (비밀번호 포함 - 안전하게 전달하세요)" : "  (실행할 때 비밀번호를 묻습니다)"), Color.SteelBlue);
                // OEM 코드 페이지로 표현되지 않는 글자가 있으면 경고
                if (Oem.GetString(Oem.GetBytes(bat)) != bat)
                    Log("  ※ 공유 이름에 이 PC의 기본 문자 집합에서 표현할 수 없는 글자가 있어 일부가 바뀔 수 있습니다.", Color.DarkOrange);
                // Any write failure is caught below and logged only. The user gets no dialog in
                // that case.
                MessageBox.Show("저장했습니다.\n\n이 파일을 접속할 PC로 보내서 더블클릭하면 공유 폴더가 열립니다.\n(접속하는 PC에는 ShareMedic이 없어도 됩니다)", "접속 파일");
            }
            catch (Exception ex) { Log("접속 파일 저장 실패: " + ex.Message, Color.Red); }
        }
    }

    #endregion

    #region 쉬운 연결하기

    // 중앙 패널 상태 표시 (UI 스레드에서 자동 호출)
    void SetStatus(string text, Color c, bool clear = false)
    {
        Ui(delegate
        {
            if (clear) rtStatus.Clear();
            // The caret is moved to the end with an empty selection, so the colour applies only to
            // the text appended next.
            rtStatus.SelectionStart = rtStatus.TextLength;
            rtStatus.SelectionLength = 0;
            rtStatus.SelectionColor = c;
            rtStatus.AppendText(text + "\n");
            rtStatus.ScrollToCaret();
        });
    }

    // NTSTATUS/오류를 쉬운 말 + 해결법으로 번역 (SetStatus로 중앙 패널에 표시할 줄 묶음)
    List<KeyValuePair<string, Color>> ExplainRc(int rc, string detail, bool hadUser)
    {
        // The result is an ordered list of (text, colour) lines: the problem in Firebrick,
        // remedies in DimGray, and context notes in Black. The caller prints each line through
        // SetStatus.
        var lines = new List<KeyValuePair<string, Color>>();
        Action<string, Color> add = delegate(string t, Color c) { lines.Add(new KeyValuePair<string, Color>(t, c)); };
        Color bad = Color.Firebrick, fix = Color.DimGray;
        switch (rc)
        {
            case 1327: // ERROR_ACCOUNT_RESTRICTION - 접근 토큰이 비밀번호 없는 계정으로 판정됨
                add("✖ 계정 제한(1327): 접속에 쓰인 계정이 '비밀번호 없는 계정'으로 처리되어 막혔습니다.", bad);
                add("   → 탐색기는 입력창을 띄우기 전에 '접속하는 PC의 로그인 계정'으로 먼저 자동 로그인합니다. "
                  + "공유 제공 PC에 같은 이름의 비밀번호 없는 계정이 있으면 이 오류가 납니다. (공유 계정에 비밀번호를 줘도 같습니다)", fix);
                add("   → 계정 칸에 공유 전용 계정(상대PC이름\\ShareUser)과 비밀번호를 입력하고 [연결하기]를 누르세요. (계정을 먼저 저장합니다)", fix);
                add("   → 공유 제공 PC에서 [공유 접속 진단 (이 PC)]를 실행하면 원인 계정을 알려주고 비밀번호를 설정할 수 있습니다.", fix);
                break;
            case 1326: // 사용자 이름 또는 암호 틀림
            case 86:   // 암호 틀림
                add("✖ 계정 또는 비밀번호가 맞지 않습니다.", bad);
                // hadUser false means the trial used this PC's current Windows account. A
                // rejection then proves the remote PC was reached, so it gets its own explanation
                // and next step.
                if (!hadUser) add("   ※ 계정 칸이 비어 있어 이 PC의 '현재 Windows 계정'으로 시도했고 거절되었습니다(상대 PC 가 그 계정을 받아 주지 않음). "
                    + "상대 PC에 연결할 수 있다는 뜻이라 네트워크 문제는 아닙니다. 상대가 비밀번호 방식으로 공유했다면 공유 계정이 필요하고, "
                    + "'Everyone(비밀번호 없음)'이라면 상대 PC 가 비밀번호 없는(게스트) 접속을 내주지 않은 것이니 상대 PC 의 [비밀번호 없는 공유 복구]를 확인하세요.",
                    Color.Black);
                if (!hadUser) add("   → 계정 칸에 공유 PC의 공유 계정(예: ShareUser 또는 상대PC이름\\ShareUser)과 비밀번호를 입력하고 다시 [연결하기]를 누르세요.", Color.Black);
                add("   → 입력한 계정은 '공유를 만든 PC'의 공유 계정(예: ShareUser)이어야 합니다. 이 PC의 Windows 계정이 아닙니다.", fix);
                add("   → 공유 PC의 [최근 만든 공유]에서 계정을 확인하거나, 공유 PC에서 [접속 코드 복사]로 보낸 코드를 [접속 코드 붙여넣기]로 넣으면 자동으로 채워집니다.", fix);
                add("   → 비밀번호는 대소문자까지 확인하세요. 상대 PC에 그 계정이 없으면 상대 PC에서 [공유 폴더 만들기]를 먼저 실행하세요.", fix);
                break;
            case 5:    // 액세스 거부
            case 1272: // 로그온이 거부됨
                add("✖ 인증이 필요합니다 (비밀번호 없는 게스트 접속은 Windows가 차단).", bad);
                add(hadUser
                    ? "   → 입력한 계정으로도 거부됐습니다. 상대 PC에서 [공유 폴더 만들기]로 만든 계정/비밀번호인지 확인하세요."
                    : "   → 계정과 비밀번호를 입력하고 다시 [연결하기]를 누르세요. 상대 PC에 계정이 없으면 상대 PC에서 [공유 폴더 만들기](비밀번호 방식)를 먼저 실행하세요.", fix);
                break;
            // All of these account-state and policy codes share one message, with the specific
            // text from SmbCodeText.
            case 1328: case 1329: case 1330: case 1331: case 1385: case 1909: // 계정 상태/정책 오류
                add("✖ 계정 상태/정책 때문에 로그인할 수 없습니다: " + SmbCodeText(rc), bad);
                add("   → 상대 PC에서 해당 계정(사용 설정, 잠금, 만료)과 보안 정책을 확인하세요. ShareMedic으로 만든 전용 계정을 쓰는 것이 가장 쉽습니다.", fix);
                break;
            case 1219:
                add("✖ 같은 PC에 다른 계정으로 이미 연결되어 있습니다.", bad);
                add("   → [고급 설정 > 도구] > [저장된 연결/자격 증명 정리] 후 다시 시도하세요.", fix);
                break;
            case 67:
                add("✖ 상대 PC에는 닿았지만 '이름'(공유)을 찾지 못합니다. (0x80070043)", bad);
                add("   ※ 가장 흔한 원인: 공유 이름 없이 PC 주소(\\\\192.168.0.x)만 열었거나, 입력한 공유 이름이 상대 PC에 없는 경우입니다. "
                  + "[공유 이름] 칸에 정확한 이름을 넣어 보세요.", Color.Black);
                add("   → 상대 PC에서 공유를 만들었는지 확인하세요. [상대 PC 설정 안내]에 필요한 설정이 나옵니다.", fix);
                add("   → 이 PC 문제일 수도 있습니다: [문제 해결]의 0x80070043 안내 > [이 PC의 연결 설정 복구 적용]", fix);
                break;
            case 53:
            case 1231:
                add("✖ 상대 PC에 접속할 수 없습니다. (0x80070035)", bad);
                add("   → 상대 PC가 켜져 있는지, 같은 공유기인지, 상대 PC의 방화벽·공용 네트워크 설정을 확인하세요.", fix);
                break;
            case 1203:
                add("✖ 이 PC의 네트워크 공급자(Workstation) 설정에 문제가 있습니다.", bad);
                add("   → [문제 해결]의 0x80070043 안내 > [이 PC의 연결 설정 복구 적용] 후 재부팅하세요.", fix);
                break;
            case 1208: // 세분 사유가 ERROR_EXTENDED_ERROR 안에 숨은 경우
                // For 1208, the real reason is parsed out of the detail text. The describing line
                // is added only when extraction succeeds, and the guest-sign class gets
                // account-name advice instead of the blank-password hint.
                var mapped = NtText.Extract(detail);
                string reason = mapped.HasValue ? NtText.Describe(mapped.Value) : null;
                add("✖ 상세 원인이 따로 있는 오류입니다: " + (string.IsNullOrEmpty(detail) ? "(상세 정보 없음)" : detail), bad);
                if (reason != null) add("   → " + reason, fix);
                if (mapped.HasValue && NtText.IsGuestSignClass(mapped.Value))
                {
                    add("   → 먼저 계정 이름을 확인하세요: 입력한 계정이 상대 PC에 없으면 '게스트'로 처리되어 이 오류가 납니다. "
                      + "공유 PC의 [최근 만든 공유]에서 계정을 확인하거나 [접속 코드 붙여넣기]를 쓰세요.", fix);
                    add("   → 계정이 맞는데도 같으면 [윈도우 업데이트 후 공유가 안 될 때 → 자동 복구]를 실행하세요.", fix);
                }
                else add("   → 흔한 원인은 비밀번호 없는 계정으로 접속하는 것입니다. 비밀번호 있는 계정을 입력해 다시 시도하세요.", fix);
                break;
            // Unlisted codes fall back to SmbCodeText and point to the detailed check.
            default:
                add("✖ " + SmbCodeText(rc), bad);
                add("   → [연결 점검(상세)]를 눌러 자세한 진단을 확인하세요.", fix);
                break;
        }
        return lines;
    }

    // 일상 경로: 쉬운 연결하기 (접속 시험 → 자격 증명 저장 → 탐색기로 열기)
    void ConnectEasy(string target, string user, string pass, string share, string machine)
    {
        // Easy connect always starts with zero rejections counted.
        ConnectEasyCore(target, user, pass, share, machine, 0);
    }

    // attempt = 이미 거절받은 횟수. 1326/86(계정·암호 거절)이면 원인에 맞는 안내 후 보관함 창을 띄우고 다시 시도한다.
    void ConnectEasyCore(string target, string user, string pass, string share, string machine, int attempt)
    {
        // host is everything before the first backslash. For example, target "PC1\Docs\" with an
        // empty share gives host "PC1" and share "Docs" once the trailing backslashes are trimmed.
        string host = target.Split(new[] { '\\' })[0];
        if (share.Length == 0 && target.IndexOf('\\') >= 0)
            share = target.Substring(target.IndexOf('\\') + 1).Trim(new[] { '\\' });   // 붙여넣은 \\PC\공유 경로에서 공유 이름
        Log("──── 연결하기: " + host + (share.Length > 0 ? "\\" + share : "") + " ────", Color.Navy);
        // The panel is cleared so each connection attempt starts with a fresh status.
        SetStatus("연결 중... " + host, Color.DimGray, true);

        // 1) 공유 포트 도달 확인
        if (!TcpOpen(host, 445, 3000))
        {
            // host 는 IP(혹은 입력한 이름). machine 은 이름 해석 PC. 주소가 바뀌었는지 자동 확인.
            string moved = FindMovedHost(host, machine);
            // A moved-host redirect happens only on the first pass and only when FindMovedHost
            // returns a non-empty address. The call then restarts at the new address with attempt
            // 0.
            if (moved.Length > 0 && attempt == 0)
            {
                Log("  ※ " + host + " 에서는 응답이 없지만, PC 이름 " + machine + " 은 지금 " + moved + " 에서 응답합니다. 상대 PC 의 IP 주소가 바뀐 것입니다 → 새 주소로 연결합니다.", Color.DarkOrange);
                // Failures while forgetting the old address are ignored, so cleanup cannot block
                // the reconnect.
                try { ForgetRecent(host, share); } catch { }                       // 옛 주소의 최근 기록 정리
                ConnectEasyCore(moved + (share.Length > 0 ? "\\" + share : ""), user, pass, share, machine, 0);
                return;
            }
            // An unreachable port is recorded as rc 53 with P445 false, the same code ExplainRc
            // treats as "cannot reach the PC".
            lastTest = new TestSummary { Host = host, Rc = 53, P445 = false };
            SetStatus("✖ 상대 PC의 공유 포트(445)에 연결할 수 없습니다.", Color.Firebrick, true);
            SetStatus("   상대 PC가 꺼져 있거나, 같은 공유기가 아니거나, 상대 PC의 공유가 꺼져 있습니다 (방화벽·Server 서비스·공용 네트워크).", Color.Firebrick);
            // The changed-IP hint is added only when the target was typed as an IP address.
            if (HostMove.IsIp(host)) SetStatus("   ※ 예전에 접속하던 주소라면 상대 PC 의 IP 가 바뀌었을 수 있습니다. 상대 PC 에서 IP 를 확인하거나, 목록에서 PC 를 다시 검색하세요. (오류 0x80070035 가 바로가기에서 나올 때 가장 흔한 원인입니다)", Color.DarkOrange);
            SetStatus("   → [상대 PC 설정 안내]를 확인하거나, 상대 PC에서 ShareMedic [공유 폴더 만들기]를 실행하세요.", Color.DimGray);
            return;
        }
        // 2) 접속 시험: 계정을 입력했으면 그 계정으로, 아니면 이 PC의 '현재 Windows 계정'으로 시도한다.
        var candidates = new List<string>();
        // The candidate order is the qualified name first, then the name as typed if qualifying
        // changed it. When Qualify returns the same string, only one candidate is tried.
        if (user.Length > 0)
        {
            string qualified = AccountName.Qualify(user, machine);          // 이름만이면 입력한 PC 기준으로 한정
            candidates.Add(qualified);                                       // 1) 한정한 계정을 먼저
            if (!string.Equals(qualified, user, StringComparison.Ordinal)) candidates.Add(user);
            if (pass.Length == 0) SetStatus("※ 비밀번호가 비어 있습니다. 비밀번호 없는 계정은 Windows가 네트워크 접속을 막습니다.", Color.DarkOrange);
            // 주의: 계정을 입력했으면 현재 Windows 계정(빈 자격 증명)은 시도하지 않는다.
        }
        else candidates.Add("");  // 계정 미입력 → 현재 Windows 계정으로 시도
        // The login test targets the host's IPC$, not the share itself, so it checks
        // authentication even when the share name is wrong or missing.
        string unc = "\\\\" + host + "\\IPC$";
        string detail = ""; string usedUser = "";
        int rc = -1;
        foreach (var cand in candidates)
        {
            // Any existing connection to this IPC$ is dropped first, so each candidate is tested
            // on its own.
            Native.Disconnect(unc);
            rc = Native.Connect(unc, cand.Length > 0 ? cand : null, cand.Length > 0 ? pass : null, out detail);
            Log("  접속 시험 (" + (cand.Length > 0 ? "계정 " + cand : "현재 Windows 계정") + "): " + WithDetail(rc, detail), rc == 0 ? Color.ForestGreen : Color.Firebrick);
            usedUser = cand;
            if (rc == 0) break;
            // The loop moves to the next candidate only for authentication-type errors, 1208 or 5.
            // Any other code ends the loop, leaving rc as that last result.
            if (!RepairLogic.AuthProblem(rc) && rc != 1208 && rc != 5) break;  // 계정 문제가 아니면 다른 계정으로 시도해도 소용없음
        }
        // A successful trial session is closed at once. Only the stored credentials remain for
        // Explorer to use.
        if (rc == 0) Native.Disconnect(unc);   // 시험 접속은 바로 끊는다
        lastTest = new TestSummary { Host = host, Rc = rc, Detail = detail, P445 = true, HadUser = (user.Length > 0) };
        // Tests made without an account are also kept as a classified code together with their
        // host.
        if (user.Length == 0) { lastAnonRc = NtText.ClassifyInt(rc, detail); lastAnonHost = host; }

        if (rc == 0)
        {
            // Credentials are saved only when an explicit account worked. A success with the
            // current Windows account stores nothing.
            string got = usedUser;
            // 3) 접속 자격 증명 저장 (주소 / 계정의 PC 이름 / PC 이름별)
            if (got.Length > 0)
            {
                // The credential is stored for the host address, for the account's PC prefix
                // (unless it is "." or equals the host), and for the machine name if it differs.
                // This lets later access by IP or by name find it.
                StoreCred(host, got, pass);
                int slash = got.IndexOf('\\');
                if (slash > 0)
                {
                    string dom = got.Substring(0, slash);
                    if (dom != "." && !dom.Equals(host, StringComparison.OrdinalIgnoreCase)) StoreCred(dom, got, pass);
                }
                if (!string.IsNullOrEmpty(machine) && !machine.Equals(host, StringComparison.OrdinalIgnoreCase)) StoreCred(machine, got, pass);
                Log("  접속 계정 저장: 완료 (" + got + ")", Color.ForestGreen);
            }
            // 4) 최근 연결 기록
            string pinHint = "\\\\" + host + (share.Length > 0 ? "\\" + share : "");
            Log("  접속 시험 성공 → 탐색기를 엽니다.", Color.ForestGreen);
            // The recent-connection record keeps the account as the user typed it, not the
            // candidate that succeeded.
            RememberConnection(host, share, user, machine);
            SetStatus("✔ 연결되었습니다. 탐색기에서 " + pinHint + " 를 엽니다.", Color.ForestGreen, true);
            if (share.Length == 0)
                SetStatus("   폴더가 보이지 않으면 '공유 이름'을 입력하고 다시 연결하세요: " + pinHint + "\\공유이름", Color.DimGray);
            // 5) 탐색기로 열기 + 안내
            OpenShareAndOffer(host, share, machine);
            return;
        }

        // 실패 → 쉬운 말로 원인 + 해결법(오류 코드는 각 줄 안에)
        Log("  접속 시험 실패: " + WithDetail(rc, detail), Color.Firebrick);
        // Clearing first means the failure explanation replaces the "connecting" lines instead of
        // following them.
        SetStatus("", Color.Black, true);   // 상태 창을 비운다
        if (user.Length > 0)
            SetStatus("시도한 계정: " + string.Join("  /  ", candidates), Color.DimGray);
        var explained = ExplainRc(rc, detail, (user.Length > 0));
        foreach (var kv in explained) SetStatus(kv.Key, kv.Value);
        // 계정/비밀번호가 거절된 것으로 보이면(1326 등) 바로 로그인 입력 창을 띄운다.
        uint cls = NtText.Classify((uint)rc, detail);
        // Prompting is decided from the class, whether an account was given, the rejections so far
        // and a limit of 3.
        if (CredLogic.ShouldPrompt(cls, user.Length > 0, attempt, 3))
        {
            string msg = (user.Length == 0)
                ? ConnectAdvice.FirstPrompt(host, Environment.UserName)
                : "입력한 계정/비밀번호가 거절되었습니다 (오류 " + rc + ").\n계정 이름(PC이름\\계정)과 비밀번호를 다시 확인해 입력하세요.\n(상대 PC가 'Everyone' 방식으로 공유했다면 이 계정은 없습니다)";
            Log("  → 로그인 정보 입력 창을 엽니다 (" + (attempt + 1) + "/3)", Color.SteelBlue);
            // A null result means the user cancelled. Otherwise Key is the account and Value the
            // password.
            var cred = AskCredentials(host, machine, msg, attempt + 1, 3);
            if (cred != null)
            {
                FillAccountField(cred.Value.Key);   // 입력한 계정으로 계정 칸을 채운다
                // The retry keeps the original target and raises attempt by one, so the prompt
                // count shown advances each time.
                ConnectEasyCore(target, cred.Value.Key, cred.Value.Value, share, machine, attempt + 1);
                return;
            }
            Log("  로그인 정보 입력을 취소했습니다.", Color.DimGray);
            // "client" means the remote PC accepted a guest login but this PC refused it, so only
            // local advice is shown.
            if (PeerText.WhoActs((int)cls) == "client")
            {
                Log("  ※ 원인 정리: 상대 PC 는 비밀번호 없는(게스트) 접속을 받아 주었지만 이 PC 가 막고 있습니다 (오류 " + NtText.RcLabel((int)cls) + "). 상대 PC 는 바꾸지 않아도 됩니다.", Color.DarkOrange);
                Log("    방법: 이 PC 에서 접속하기 화면의 [자동 복구 (이 PC)] 또는 [고급 설정 > 도구 > 비밀번호 없는 공유 복구] > '접속한다' 역할.", Color.DarkOrange);
                ShowFailAdvice(ConnectAdvice.AfterFailuresClient(), host, share, (int)cls);
            }
            else
            {
                string advice = ConnectAdvice.AfterFailures(machine);
                Log("  ※ 원인 정리: 계정 없이 접속했을 때 거절되면(1326 등) 상대 PC 가 비밀번호 없는(게스트) 접속을 내주지 않는 것입니다. " + HostGuestGuide.OneLine(), Color.DarkOrange);
                Log("    방법: 공유하는 PC 에서 ShareMedic [고급 설정 > 도구 > 비밀번호 없는 공유 복구] > '이 PC 가 공유를 제공한다' > [게스트 접속 허용 (한 번에)]. (대안: 상대 PC 에서 '비밀번호로 접속(공유 전용 계정)' 방식으로 다시 공유)", Color.DarkOrange);
                ShowFailAdvice(advice, host, share, rc);
            }
        }
        else if (attempt >= 3 && CredLogic.NeedsCredentials(cls))
        {
            string advice = PeerText.WhoActs((int)cls) == "client" ? ConnectAdvice.AfterFailuresClient() : ConnectAdvice.AfterFailures(machine);
            Log("  ※ 3번 시도했지만 거절되었습니다. 원인 정리를 확인하세요.", Color.DarkOrange);
            ShowFailAdvice(advice, host, share, rc);
        }

        // 모순 진단: 'bind' 점검 결과와 접속 결과가 어긋나면 안내한다.
        try
        {
            // If a "bind" item is registered, its check is re-run. A missing item gives null, and
            // the note then relies on rc alone.
            var bindC = itemById.ContainsKey("bind") ? itemById["bind"].Check() : null;
            bool? bindOk = bindC == null ? (bool?)null : bindC.Ok;
            // A non-null note means the bind check and the connect result disagree. Any exception
            // in this block is swallowed, so the note can never change the connect outcome.
            string bNote = BindLogic.ContradictionNote(bindOk, (uint)rc);
            if (bNote != null)
            {
                SetStatus("", Color.Black);
                SetStatus(bNote, Color.DarkOrange);
                Log("  " + bNote, Color.DarkOrange);
            }
        }
        catch { }
    }

    #endregion

    #region 접속

    // 접속 정보(주소/계정/비밀번호)를 접속 코드로 클립보드에 복사해 전달하는 기능
    void CopyShareCode()
    {
        // Codes are built from lastShare only, so a share must have been created in this session's
        // state first.
        if (lastShare == null) { MessageBox.Show("먼저 [공유 폴더 만들기]로 공유를 만드세요.", "ShareMedic"); return; }
        if (!ProGate("접속 코드 복사")) return;
        var s = lastShare;
        // The IP is preferred, with the machine name used when no IP was recorded.
        string ip = s.Ip.Length > 0 ? s.Ip : s.Machine;
        // The password goes into the code only for password-mode shares, only with the checkbox
        // ticked, and only when a password is known.
        bool includePw = (s.Account != null && chkIncludePw.Checked && s.Password != null);
        // A share with no account is encoded with an empty account string.
        string code = ShareCode.Encode(ip, s.Machine, s.Name, s.Account ?? "", includePw ? s.Password : null);
        var t = new StringBuilder();
        t.AppendLine("[ShareMedic 접속 코드]");
        t.AppendLine(code);
        t.AppendLine();
        t.AppendLine("사용법: 접속하는 PC의 ShareMedic → [접속하기] → [접속 코드 붙여넣기] → [연결하기]");
        if (s.Account != null && !includePw) t.AppendLine("※ 비밀번호는 코드에 포함되지 않았습니다. 접속하는 PC에서 따로 입력하세요.");
        t.AppendLine("(ShareMedic이 없으면 탐색기 주소창에 \\\\" + ip + "\\" + s.Name + " 을 입력하고, 사용자 이름 "
            + (s.Account != null ? s.Machine + "\\" + s.Account : "(공유 PC의 계정)") + " 와 비밀번호를 입력하세요.)");
        // lastClipCode is updated only after the clipboard write succeeds.
        try { Clipboard.SetText(t.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n")); Log("접속 코드를 클립보드에 복사했습니다. 메신저로 붙여넣어 보내세요." + ((s.Account != null && !includePw) ? " (비밀번호는 포함하지 않았습니다)" : (includePw ? " (비밀번호 포함 - 안전하게 전달하세요)" : "")), Color.SteelBlue); lastClipCode = code; }
        catch (Exception ex) { Log("복사 실패: " + ex.Message, Color.Red); }
    }

    // 접속 코드(SMC1-...)를 풀어 접속 칸을 채운다 (복사로 온 메시지도 자동 인식).
    // 자동으로 읽은 직후에는 quiet=true (코드가 아닌 클립보드는 조용히 무시).
    bool ImportShareCode(string text, bool quiet)
    {
        ShareCodeInfo info;
        // Decoding failure is reported only when quiet is false. Automatic clipboard reads fail
        // silently.
        if (!ShareCode.Decode(text, out info)) { if (!quiet) MessageBox.Show("접속 코드를 찾지 못했습니다. 'SMC1-' 로 시작하는 코드가 전부 복사되었는지 확인하세요.", "ShareMedic"); return false; }
        // The target field gets the IP, or the machine name when the code has no IP. pickedIp and
        // pickedMachine are set to match.
        txtTarget.Text = info.Ip.Length > 0 ? info.Ip : info.Machine;
        txtShare.Text = info.Share;
        pickedIp = txtTarget.Text; pickedMachine = info.Machine;
        lblPick.Text = "접속 코드: " + info.Machine + (info.Share.Length > 0 ? "  ·  공유 '" + info.Share + "'" : "");
        // The user field becomes Machine\Account, just Account when there is no machine name, or
        // stays empty when the code has no account.
        txtUser.Text = (info.Account.Length > 0) ? ((info.Machine.Length > 0 ? info.Machine + "\\" : "") + info.Account) : "";
        // A code without a password leaves the field empty and moves focus there, so the user can
        // type it before connecting.
        txtPass.Text = info.Password ?? "";
        SetStatus(info.Password != null ? "✔ 접속 코드를 불러왔습니다. [연결하기]를 누르세요." : "✔ 접속 코드를 불러왔습니다. 비밀번호를 입력하고 [연결하기]를 누르세요.", Color.ForestGreen, true);
        if (info.Password == null) txtPass.Focus();
        return true;
    }

    #endregion

    #region 공유폴더만

    // 마지막 공유의 접속 주소/계정을 사람이 읽을 형태로 표시
    void UpdateShareInfo()
    {
        // With no share yet, the label points to the share list instead of showing an address.
        if (lastShare == null) { lblShareInfo.Text = "아직 만든 공유가 없습니다.  ① 에서 만들면 접속 정보가 나옵니다.\r\n예전에 만든 공유는 ④ [내 공유 목록 / IP 보기]로 확인하세요."; return; }
        var s = lastShare;
        // The address uses the IP when known, otherwise the machine name, followed by the share
        // name.
        string addr = @"\\" + (s.Ip.Length > 0 ? s.Ip : s.Machine) + "\\" + s.Name;
        lblShareInfo.Text = "주소: " + addr + "\n"
            + (s.Account != null ? "사용자: " + s.Machine + "\\" + s.Account + "\n비밀번호: 만들 때 입력한 값"
                                 : "계정: 이 PC에 있는 계정 (비밀번호 필요)");
        // The connection guide is refreshed every time the share info changes.
        RefreshHowToConnect();
    }

    // 마지막 공유의 접속 정보를 클립보드로 복사 → 메신저에 붙여넣어 전달
    void CopyShareInfo()
    {
        if (lastShare == null) { MessageBox.Show("먼저 [공유 폴더 만들기]로 공유를 만드세요.", "ShareMedic"); return; }
        // ProGate is checked after confirming that a share exists, matching the other export
        // actions.
        if (!ProGate("접속 정보 복사")) return;
        var s = lastShare;
        var t = new StringBuilder();
        t.AppendLine("[ShareMedic 공유 접속 정보]");
        // Both the IP form and the machine-name form of the address are listed, so either one can
        // be used.
        t.AppendLine("주소: " + @"\\" + (s.Ip.Length > 0 ? s.Ip : s.Machine) + "\\" + s.Name + "   (또는 \\\\" + s.Machine + "\\" + s.Name + ")");
        if (s.Account != null)
        {
            t.AppendLine("사용자 이름: " + s.Machine + "\\" + s.Account);
            // The password is written out only when the checkbox is ticked. Otherwise the text
            // says it will be sent separately.
            t.AppendLine("비밀번호: " + (chkIncludePw.Checked ? s.Password : "(별도로 알려드립니다)"));
        }
        else
        {
            t.AppendLine("접속 계정: 이 PC에 있는 계정(비밀번호가 있는 계정)으로 로그인");
        }
        t.AppendLine("");
        t.AppendLine("접속 방법: 접속하는 PC에서 ShareMedic를 실행 → [접속하기] → 상대 PC 칸에 IP 입력, 계정/비밀번호 입력 → [연결하기]");
        t.AppendLine("또는 탐색기 주소창에 위 주소를 입력하고 사용자 이름/비밀번호를 입력하세요.");
        try { Clipboard.SetText(t.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n")); Log("공유 접속 정보를 클립보드에 복사했습니다. 메신저 등에 붙여넣어 보내세요." + (s.Account != null && !chkIncludePw.Checked ? " (비밀번호는 포함하지 않았습니다)" : ""), Color.SteelBlue); }
        catch (Exception ex) { Log("복사 실패: " + ex.Message, Color.Red); }
    }

    #endregion

}
