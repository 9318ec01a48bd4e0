/*
 * Defines the modal dialogs the app uses to collect input: reviewing and sending an error report,
 * entering a share account, a password, a pasted token or access code, picking saved credentials
 * to delete, mapping a network drive, and choosing an update action. Each class derives from
 * DlgBase and places its controls at fixed pixel positions in the constructor. Results are exposed
 * through public fields or read-only properties, which the caller reads after the dialog closes.
 * Input checks run in FormClosing handlers, and only when the dialog is closing with OK; they set
 * e.Cancel to keep the form open, so Cancel and the title-bar close are never blocked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

// ---------------- 다이얼로그 ----------------

internal class ReportDialog : DlgBase
{
    /// <summary>
    /// The controls are public read-only fields. Only BtnClose and ChkAgree get handlers in this
    /// class, so sending, saving, masking and the pending queue depend on whoever holds the dialog
    /// reading or subscribing to these fields.
    /// </summary>
    public readonly RichTextBox Preview = new RichTextBox();
    public readonly TextBox TxtContact = new TextBox();
    public readonly TextBox TxtNote = new TextBox();
    public readonly CheckBox ChkMask = new CheckBox();
    public readonly CheckBox ChkAgree = new CheckBox();
    public readonly Button BtnSend = new Button();
    public readonly Button BtnSave = new Button();
    public readonly Button BtnPending = new Button();
    public readonly Button BtnClose = new Button();
    public readonly Label LblStatus = new Label();
    /// <summary>
    /// pendingCount sets both the caption and the availability of BtnPending. For example, 3 gives
    /// an enabled button whose caption contains 3, while 0 or a negative number disables it.
    /// </summary>
    public ReportDialog(int pendingCount) : base("오류 보고서 보내기", 820, 650)
    {
        Controls.Add(new Label { Text = "아래 내용이 개발자에게 전달됩니다. 라이선스 키, 접속 코드, 비밀번호 형태는 자동으로 가려졌습니다. 내용을 확인한 뒤 보내세요.", Location = new Point(12, 10), Size = new Size(790, 36), Font = Theme.Normal });
        Preview.Location = new Point(12, 48); Preview.Size = new Size(790, 360); Preview.ReadOnly = true;
        // Preview is read-only and monospaced, so the report text is shown exactly as supplied and
        // cannot be edited in the box before sending.
        Preview.BackColor = Color.White; Preview.BorderStyle = BorderStyle.FixedSingle; Preview.Font = new Font("Consolas", 9f);
        Preview.WordWrap = true; Controls.Add(Preview);
        Controls.Add(new Label { Text = "연락처(선택)", Location = new Point(12, 420), AutoSize = true });
        TxtContact.Location = new Point(100, 416); TxtContact.Size = new Size(300, 24); Controls.Add(TxtContact);
        Controls.Add(new Label { Text = "메모(선택)", Location = new Point(416, 420), AutoSize = true });
        TxtNote.Location = new Point(490, 416); TxtNote.Size = new Size(312, 24); Controls.Add(TxtNote);
        // ChkMask starts checked, but this class never reads it; any replacement of the user name
        // happens outside this class.
        ChkMask.Text = "Windows 사용자 이름을 '사용자'로 바꿔서 보내기 (권장)"; ChkMask.Checked = true;
        ChkMask.Location = new Point(12, 450); ChkMask.Size = new Size(500, 22); Controls.Add(ChkMask);
        ChkAgree.Text = "위 내용을 확인했고, 개발자에게 보내는 데 동의합니다.";
        ChkAgree.Location = new Point(12, 476); ChkAgree.Size = new Size(500, 22); Controls.Add(ChkAgree);
        LblStatus.Location = new Point(12, 504); LblStatus.Size = new Size(790, 44); LblStatus.Font = Theme.Normal; Controls.Add(LblStatus);
        BtnSend.Text = "온라인으로 보내기"; BtnSend.Location = new Point(12, 560); BtnSend.Size = new Size(170, 38);
        BtnSend.Font = new Font(Font, FontStyle.Bold); BtnSend.BackColor = Color.FromArgb(225, 245, 225);
        BtnSave.Text = "파일로 저장(보관)"; BtnSave.Location = new Point(190, 560); BtnSave.Size = new Size(160, 38);
        BtnPending.Text = "보관된 " + pendingCount + "건 보내기"; BtnPending.Location = new Point(358, 560); BtnPending.Size = new Size(170, 38);
        BtnPending.Enabled = pendingCount > 0;
        BtnClose.Text = "닫기"; BtnClose.Location = new Point(702, 560); BtnClose.Size = new Size(100, 38);
        Controls.Add(BtnSend); Controls.Add(BtnSave); Controls.Add(BtnPending); Controls.Add(BtnClose);
        BtnClose.Click += delegate { Close(); };
        // Send follows the agreement box both ways, so unchecking it disables the button again.
        ChkAgree.CheckedChanged += delegate { BtnSend.Enabled = ChkAgree.Checked; };
        // This line is needed because ChkAgree starts unchecked and CheckedChanged does not fire
        // during construction; without it, Send would be clickable before agreement.
        BtnSend.Enabled = false;
    }
}

internal class CredentialDialog : DlgBase
{
    private readonly TextBox txtUser = new TextBox();
    private readonly TextBox txtPass = new TextBox { UseSystemPasswordChar = true };
    /// <summary>
    /// attempt and max only appear as the attempt-of-max label; this dialog neither counts nor
    /// limits attempts.
    /// </summary>
    public CredentialDialog(string host, string machine, string defaultUser, string reason, int attempt, int max)
        : base("상대 PC 로그인 정보", 520, 400)
    {
        string target = (machine != null && machine.Length > 0) ? (machine + " (" + host + ")") : host;
        Controls.Add(new Label { Text = reason, Location = new Point(14, 12), Size = new Size(490, 140), Font = Theme.Normal });
        Controls.Add(new Label { Text = "계정", Location = new Point(14, 160), AutoSize = true });
        txtUser.Location = new Point(84, 156); txtUser.Size = new Size(420, 24); txtUser.Text = defaultUser;
        Controls.Add(txtUser);
        Controls.Add(new Label { Text = "비밀번호", Location = new Point(14, 194), AutoSize = true });
        txtPass.Location = new Point(84, 190); txtPass.Size = new Size(420, 24);
        Controls.Add(txtPass);
        Controls.Add(new Label
        {
            Text = "※ 이 PC의 Windows 계정이 아니라, " + target + " 에서 [공유 폴더 만들기] '비밀번호로 접속' 방식으로 만든 공유 계정입니다.\n" +
                   "※ 'Everyone(비밀번호 없음)'으로 공유한 PC에는 계정이 없습니다. 이때는 [취소]를 누르세요. 계정 없이 접속되려면 그 PC가 비밀번호 없는(게스트) 접속을 받아야 하며, 그 PC의 ShareMedic [고급 설정 > 도구 > 비밀번호 없는 공유 복구]에서 확인합니다. 이 PC는 바꾸지 않아도 됩니다.\n" +
                   "※ 계정을 모르면 그 PC의 ShareMedic [접속 코드 복사] → 이 PC의 [접속 코드 붙여넣기]를 쓰세요.",
            Location = new Point(14, 224), Size = new Size(490, 110), Font = Theme.Small, ForeColor = Theme.Muted
        });
        Button ok = MakeButton("연결", 300, 340, 100, DialogResult.OK);
        Button cancel = MakeButton("취소", 408, 340, 96, DialogResult.Cancel);
        Controls.Add(new Label { Text = "시도 " + attempt + " / " + max, Location = new Point(14, 346), AutoSize = true, ForeColor = Theme.Muted });
        AcceptButton = ok; CancelButton = cancel;
        // The account box may already hold defaultUser, so focus goes straight to the password
        // box.
        Shown += delegate { txtPass.Focus(); };
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            // Cancel, Escape and the title-bar close skip these checks; only an OK close is
            // validated.
            if (DialogResult != DialogResult.OK) return;
            // User is trimmed, so an account made only of spaces counts as empty and keeps the
            // dialog open.
            if (User.Length == 0)
            {
                MessageBox.Show("계정 이름을 입력하세요.", "입력 확인");
                e.Cancel = true; return;
            }
            // Password is not trimmed, so a password of spaces is returned as typed and does not
            // trigger this prompt.
            if (Password.Length == 0)
            {
                // The prompt defaults to No. Any answer except Yes cancels the close and returns
                // the user to the form, while Yes lets an empty password through.
                if (MessageBox.Show(
                        "비밀번호 없이 연결을 시도합니다.\n\n" +
                        "비밀번호가 없는 계정은 Windows가 네트워크 접속을 막는 것이 기본입니다(오류 1327). 상대 PC에서 '빈 암호 계정의 네트워크 로그인 허용'을 켠 경우에만 접속됩니다.\n\n" +
                        "계속할까요?", "비밀번호가 비어 있습니다",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    e.Cancel = true;
            }
        };
    }
    public string User { get { return txtUser.Text.Trim(); } }
    public string Password { get { return txtPass.Text; } }
}

internal class PasswordDialog : DlgBase
{
    /// <summary>
    /// No closing check is attached, so OK can return an empty password.
    /// </summary>
    private readonly TextBox txt = new TextBox { UseSystemPasswordChar = true };
    public PasswordDialog(string title, string info) : base(title, 460, 190)
    {
        Controls.Add(new Label { Text = info, Location = new Point(14, 14), Size = new Size(430, 70), Font = Theme.Normal });
        txt.Location = new Point(14, 92); txt.Size = new Size(430, 26); Controls.Add(txt);
        Button ok = MakeButton("연결", 236, 134, 100, DialogResult.OK);
        Button cancel = MakeButton("취소", 344, 134, 100, DialogResult.Cancel);
        AcceptButton = ok; CancelButton = cancel;
        Shown += delegate { txt.Focus(); };
    }
    public string Password { get { return txt.Text; } }
}

internal class TokenDialog : DlgBase
{
    private readonly TextBox txt = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9f) };
    public TokenDialog(string info) : base("증표 직접 입력", 560, 360)
    {
        Controls.Add(new Label { Text = info, Location = new Point(14, 12), Size = new Size(530, 140), Font = Theme.Normal });
        txt.Location = new Point(14, 158); txt.Size = new Size(530, 120);
        Controls.Add(txt);
        Button ok = MakeButton("적용", 340, 300, 100, DialogResult.OK);
        Button cancel = MakeButton("취소", 448, 300, 96, DialogResult.Cancel);
        AcceptButton = ok; CancelButton = cancel;
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            // Token is trimmed before the test, so whitespace or newlines around a pasted token
            // are accepted. Any text before the prefix fails, and the test is case-sensitive, so
            // "sma1-" is rejected.
            if (DialogResult == DialogResult.OK && !Token.StartsWith("SMA1-"))
            {
                MessageBox.Show("증표는 SMA1- 로 시작하는 글입니다. 처음부터 끝까지 붙여넣으세요.", "입력 확인");
                e.Cancel = true;
            }
        };
    }
    public string Token { get { return txt.Text.Trim(); } }
}

internal class UpdateDialog : DlgBase
{
    /// <summary>install / manual / later / skip — 호출부가 읽습니다.</summary>
    public string Choice = "later";
    /// <summary>
    /// Each button closes the dialog through its DialogResult and sets Choice in its Click handler,
    /// so Choice rather than DialogResult carries the answer. Closing from the title bar runs no
    /// Click handler and leaves the initial "later".
    /// </summary>
    public UpdateDialog(string body, bool canInstall) : base("업데이트", 600, 360)
    {
        Controls.Add(new Label { Text = body, Location = new Point(16, 14), Size = new Size(568, 240), Font = Theme.Normal });
        // bx is the running left edge, advanced by each button's width plus 8. With canInstall the
        // buttons sit at 16, 144, 292 and 390; without it the web button starts at 16 and the
        // others follow at 164 and 262.
        int bx = 16;
        Button inst = null;
        if (canInstall)
        {
            inst = MakeButton("지금 설치", bx, 292, 120, DialogResult.Yes);
            inst.Click += delegate { Choice = "install"; };
            bx += 128;
        }
        Button web = MakeButton("직접 받기 (웹)", bx, 292, 140, DialogResult.Retry);
        web.Click += delegate { Choice = "manual"; };
        bx += 148;
        Button later = MakeButton("나중에", bx, 292, 90, DialogResult.No);
        later.Click += delegate { Choice = "later"; };
        bx += 98;
        Button skip = MakeButton("이 버전 건너뛰기", bx, 292, 130, DialogResult.Cancel);
        skip.Click += delegate { Choice = "skip"; };
        // Enter performs a click on the AcceptButton, so Choice becomes whatever that button sets.
        // Escape clicks the later button.
        AcceptButton = canInstall ? inst : web;
        CancelButton = later;
    }
}

internal class PasteCodeDialog : DlgBase
{
    /// <summary>
    /// Box is public and its raw text is left for the caller; no code here searches for or checks
    /// the code the label describes.
    /// </summary>
    public TextBox Box = new TextBox();
    public PasteCodeDialog() : base("접속 코드 붙여넣기", 520, 250)
    {
        Controls.Add(new Label { Text = "공유를 만든 PC에서 받은 접속 코드(SMC1- 로 시작)를 붙여넣으세요.\n메신저 문구 전체를 붙여넣어도 코드를 자동으로 찾습니다.", Location = new Point(14, 12), Size = new Size(490, 40) });
        Box.Location = new Point(14, 58); Box.Size = new Size(492, 120); Box.Multiline = true; Box.ScrollBars = ScrollBars.Vertical;
        Controls.Add(Box);
        Button ok = MakeButton("불러오기", 296, 200, 120, DialogResult.OK);
        Button cancel = MakeButton("취소", 424, 200, 82, DialogResult.Cancel);
        AcceptButton = ok; CancelButton = cancel;
    }
}

internal class CredDialog : DlgBase
{
    /// <summary>
    /// Creds keeps the passed list in its order, and List item i is built from Creds[i]. Selected
    /// depends on neither list being reordered, added to or shortened after construction.
    /// </summary>
    public System.Collections.Generic.List<CredInfo> Creds;
    public CheckedListBox List = new CheckedListBox();
    public CheckBox ChkNet = new CheckBox();
    public CredDialog(System.Collections.Generic.List<CredInfo> creds) : base("저장된 연결 / 자격 증명 정리", 660, 440)
    {
        Creds = creds;
        Controls.Add(new Label { Text = "삭제할 항목을 체크하세요. 기본으로 네트워크 공유용 '도메인 암호' 항목만 체크되어 있습니다.\n※ 삭제 후 해당 공유에 다시 접속하면 계정/비밀번호를 새로 입력하게 됩니다.", Location = new Point(12, 10), Size = new Size(636, 38) });
        List.Location = new Point(12, 54); List.Size = new Size(636, 280);
        List.CheckOnClick = true;
        List.HorizontalScrollbar = true;
        foreach (CredInfo c in creds)
        {
            // An entry starts checked only if its type is 2 or 4, which TypeName labels as domain
            // password kinds, and its target matches none of IsSystemTarget's prefixes. A null
            // target counts as a system target and stays unchecked.
            bool checkByDefault = (c.Type == 2 || c.Type == 4) && !IsSystemTarget(c.Target);
            // A null or empty user is shown as "-".
            List.Items.Add(string.Format("[{0}]  {1}   (사용자: {2})", TypeName(c.Type), c.Target,
                string.IsNullOrEmpty(c.User) ? "-" : c.User), checkByDefault);
        }
        Controls.Add(List);
        ChkNet.Text = "현재 연결된 네트워크 드라이브/공유 연결도 모두 해제  (오류 1219 \"다중 연결\" 해결)";
        // ChkNet starts checked; this dialog only exposes its state and acts on nothing itself.
        ChkNet.Checked = true; ChkNet.Location = new Point(14, 342); ChkNet.Size = new Size(630, 24); Controls.Add(ChkNet);
        Controls.Add(new Label { Text = "저장된 항목 " + creds.Count + "개 발견", Location = new Point(14, 372), AutoSize = true, ForeColor = Color.Gray });
        Button ok = MakeButton("선택 항목 정리", 400, 398, 140, DialogResult.OK);
        Button cancel = MakeButton("취소", 548, 398, 100, DialogResult.Cancel);
        AcceptButton = ok; CancelButton = cancel;
    }
    /// <summary>
    /// Codes outside 1 to 4 fall through to the number itself, so 7 becomes "유형7".
    /// </summary>
    private static string TypeName(uint t)
    {
        switch (t)
        {
            case 1: return "일반";
            case 2: return "도메인 암호";
            case 3: return "도메인 인증서";
            case 4: return "도메인 표시 암호";
            default: return "유형" + t;
        }
    }
    private static bool IsSystemTarget(string t)
    {
        if (t == null) return true;
        // Lowercasing with the invariant culture makes the prefix tests ignore case. A match only
        // means the item is not checked by default; the user can still check it.
        string s = t.ToLowerInvariant();
        // Microsoft 계정/앱/브라우저/OneDrive 등 — 공유와 무관
        return s.StartsWith("microsoftaccount") || s.StartsWith("windowslive") || s.StartsWith("virtualapp")
            || s.StartsWith("sso_pop") || s.StartsWith("termsrv/") || s.StartsWith("onedrive")
            || s.StartsWith("adobe") || s.StartsWith("msteams");
    }
    /// <summary>
    /// Maps each checked index back to Creds in ascending index order. If nothing is checked, the
    /// result is an empty list rather than null.
    /// </summary>
    public System.Collections.Generic.List<CredInfo> Selected()
    {
        System.Collections.Generic.List<CredInfo> r = new System.Collections.Generic.List<CredInfo>();
        foreach (int i in List.CheckedIndices) r.Add(Creds[i]);
        return r;
    }
}

internal class DriveDialog : DlgBase
{
    public TextBox TxtPath = new TextBox();
    public TextBox TxtUser = new TextBox();
    public TextBox TxtPass = new TextBox();
    public ComboBox CboLetter = new ComboBox();
    public CheckBox ChkPersist = new CheckBox();
    public DriveDialog(List<string> letters) : base("네트워크 드라이브 연결", 520, 300)
    {
        Controls.Add(new Label { Text = "네트워크 경로  (예: \\\\192.168.0.10\\공유폴더  또는 \\\\192.168.0.10)", Location = new Point(14, 14), AutoSize = true });
        TxtPath.Location = new Point(14, 36); TxtPath.Size = new Size(490, 24); Controls.Add(TxtPath);
        Controls.Add(new Label { Text = "드라이브 문자", Location = new Point(14, 74), AutoSize = true });
        CboLetter.Location = new Point(110, 70); CboLetter.Size = new Size(70, 24); CboLetter.DropDownWidth = 200;
        CboLetter.DropDownStyle = ComboBoxStyle.DropDownList;
        CboLetter.Items.Add("(연결 안 함 - 계정만 저장)");
        foreach (string l in letters) CboLetter.Items.Add(l);
        // Index 0 is the "save account only, don't connect" entry, and the first real letter is
        // preselected whenever one exists. With letters "Z:" and "Y:" there are three items and
        // "Z:" is chosen; with an empty list, only index 0 remains.
        CboLetter.SelectedIndex = CboLetter.Items.Count > 1 ? 1 : 0;
        Controls.Add(CboLetter);
        ChkPersist.Text = "Windows 시작 시 자동으로 다시 연결"; ChkPersist.Checked = true;
        ChkPersist.Location = new Point(200, 70); ChkPersist.Size = new Size(300, 24); Controls.Add(ChkPersist);
        Controls.Add(new Label { Text = "계정 (필요한 경우만 입력 · 예: 상대PC이름\\사용자)", Location = new Point(14, 110), AutoSize = true });
        TxtUser.Location = new Point(14, 132); TxtUser.Size = new Size(490, 24); Controls.Add(TxtUser);
        Controls.Add(new Label { Text = "비밀번호", Location = new Point(14, 166), AutoSize = true });
        TxtPass.Location = new Point(14, 188); TxtPass.Size = new Size(490, 24); TxtPass.UseSystemPasswordChar = true;
        Controls.Add(TxtPass);
        Button ok = MakeButton("연결", 300, 252, 100, DialogResult.OK);
        Button cancel = MakeButton("취소", 408, 252, 96, DialogResult.Cancel);
        AcceptButton = ok; CancelButton = cancel;
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            if (DialogResult != DialogResult.OK) return;
            // Path already trims spaces and trailing backslashes, so \\srv\share\ is checked as
            // \\srv\share, and \\srv\ as \\srv.
            string p = Path.Trim(), msg = null;
            string[] parts = p.TrimStart('\\').Split('\\');
            bool onlySave = CboLetter.SelectedIndex == 0;
            // Checks run in order and the first failure wins: UNC prefix and server name; then a
            // share name when mapping a letter; then an account when only saving; then forbidden
            // path characters; then double quotes in the account or password.
            if (!p.StartsWith("\\\\") || parts[0].Length == 0) msg = "경로는 \\\\서버 또는 \\\\서버\\공유이름 형식이어야 합니다.";
            else if (!onlySave && (parts.Length < 2 || parts[1].Length == 0)) msg = "드라이브로 연결하려면 \\\\서버\\공유이름 형식이어야 합니다.";
            else if (onlySave && TxtUser.Text.Trim().Length == 0) msg = "계정만 저장하려면 계정(예: 상대PC이름\\사용자)을 입력하세요.";
            else if (p.IndexOfAny(new char[] { '"', '<', '>', '|', '%', '&', '^' }) >= 0) msg = "경로에 사용할 수 없는 문자가 있습니다.";
            else if (TxtUser.Text.Contains("\"") || TxtPass.Text.Contains("\"")) msg = "계정/비밀번호에 큰따옴표(\")는 사용할 수 없습니다.";
            if (msg != null) { MessageBox.Show(msg, "입력 확인"); e.Cancel = true; }
        };
    }
    /// <summary>
    /// Both the caller and the FormClosing checks use this trimmed value, not TxtPath.Text
    /// directly.
    /// </summary>
    public string Path { get { return TxtPath.Text.Trim().TrimEnd('\\'); } }
}
