/*
 * Builds a WinForms dialog for creating a shared folder. It collects the folder, share name,
 * access level, optional setup checkbox, and either a dedicated account with a password or
 * Everyone access. Input is checked only when the form is closing with DialogResult.OK, and the
 * close is cancelled with a message box while any check fails. Callers read the results through
 * the trimmed and normalized properties at the end.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// 공유 폴더 대화상자: 폴더·이름·권한을 고르고, '공유 전용 계정+비밀번호'로 접속할지
// 계정 없이 Everyone에게 권한을 줄지를 묻습니다. 확인하면 DialogResult.OK.
internal class ShareDialog : DlgBase
{
    public TextBox TxtFolder = new TextBox();
    public TextBox TxtName = new TextBox();
    public TextBox TxtAcct = new TextBox();
    public TextBox TxtPw = new TextBox();
    public TextBox TxtPw2 = new TextBox();
    public ComboBox CboAccess = new ComboBox();
    public CheckBox ChkSetup = new CheckBox();
    public CheckBox ChkShow = new CheckBox();
    public RadioButton RbPw = new RadioButton();
    public RadioButton RbEveryone = new RadioButton();

    public ShareDialog()
        : base("공유 폴더 만들기", 580, 540)
    {
        Controls.Add(new Label { Text = "공유할 폴더", Location = new Point(14, 14), AutoSize = true });
        TxtFolder.Location = new Point(14, 36); TxtFolder.Size = new Size(450, 24); Controls.Add(TxtFolder);
        Button bf = new Button { Text = "찾아보기...", Location = new Point(472, 34), Size = new Size(92, 28) };
        bf.Click += (s, e) =>
        {
            using (FolderBrowserDialog fd = new FolderBrowserDialog { Description = "공유할 폴더를 선택하세요" })
                if (fd.ShowDialog(this) == DialogResult.OK)
                {
                    TxtFolder.Text = fd.SelectedPath;
                    // The name is filled only if empty. TrimEnd makes D:\Data\ give Data.
                    if (TxtName.Text.Trim().Length == 0) TxtName.Text = Path.GetFileName(fd.SelectedPath.TrimEnd('\\'));
                }
        };
        Controls.Add(bf);

        Controls.Add(new Label { Text = "공유 이름 (다른 PC에서 \\\\이PC\\공유이름 으로 접속)", Location = new Point(14, 76), AutoSize = true });
        TxtName.Location = new Point(14, 98); TxtName.Size = new Size(300, 24); Controls.Add(TxtName);

        Controls.Add(new Label { Text = "접속자 권한", Location = new Point(330, 76), AutoSize = true });
        CboAccess.Location = new Point(330, 98); CboAccess.Size = new Size(234, 24);
        CboAccess.DropDownStyle = ComboBoxStyle.DropDownList;
        CboAccess.Items.Add("읽기 + 쓰기 (수정 가능)");
        CboAccess.Items.Add("읽기 전용");
        // Index 0 is read+write, and the Write property relies on this order.
        CboAccess.SelectedIndex = 0;
        Controls.Add(CboAccess);

        GroupBox gb = new GroupBox { Text = "접속 방식", Location = new Point(14, 136), Size = new Size(550, 206) };
        Controls.Add(gb);
        RbPw.Text = "비밀번호로 접속 (권장): 공유 전용 계정을 만들고 그 계정에만 권한을 줍니다";
        RbPw.Checked = true;
        RbPw.Location = new Point(12, 22); RbPw.Size = new Size(526, 22); gb.Controls.Add(RbPw);
        gb.Controls.Add(new Label { Text = "계정 이름", Location = new Point(34, 56), AutoSize = true });
        TxtAcct.Location = new Point(140, 52); TxtAcct.Size = new Size(170, 24); TxtAcct.Text = "ShareUser"; gb.Controls.Add(TxtAcct);
        gb.Controls.Add(new Label { Text = "비밀번호", Location = new Point(34, 86), AutoSize = true });
        TxtPw.Location = new Point(140, 82); TxtPw.Size = new Size(170, 24); TxtPw.UseSystemPasswordChar = true; gb.Controls.Add(TxtPw);
        gb.Controls.Add(new Label { Text = "비밀번호 확인", Location = new Point(34, 116), AutoSize = true });
        TxtPw2.Location = new Point(140, 112); TxtPw2.Size = new Size(170, 24); TxtPw2.UseSystemPasswordChar = true; gb.Controls.Add(TxtPw2);
        ChkShow.Text = "비밀번호 표시";
        // Shows or masks both password boxes together.
        ChkShow.Location = new Point(326, 84); ChkShow.Size = new Size(160, 22); ChkShow.CheckedChanged += (s, e) => { TxtPw.UseSystemPasswordChar = !ChkShow.Checked; TxtPw2.UseSystemPasswordChar = !ChkShow.Checked; }; gb.Controls.Add(ChkShow);
        RbEveryone.Text = "계정 없이 Everyone에게 권한 부여 (접속하는 PC에서 이 PC에 있는 계정으로 로그인해야 접속됨)";
        RbEveryone.Location = new Point(12, 152); RbEveryone.Size = new Size(526, 44); gb.Controls.Add(RbEveryone);
        // Both radio buttons share the group box, so choosing Everyone unchecks RbPw, fires this
        // handler and disables the account inputs.
        RbPw.CheckedChanged += (s, e) => { bool b = RbPw.Checked; TxtAcct.Enabled = b; TxtPw.Enabled = b; TxtPw2.Enabled = b; ChkShow.Enabled = b; };

        ChkSetup.Text = "공유 제공 PC 필수 설정도 함께 적용 (Server 서비스, 방화벽, 개인 네트워크)";
        ChkSetup.Checked = true;
        ChkSetup.Location = new Point(14, 352); ChkSetup.Size = new Size(550, 24); Controls.Add(ChkSetup);
        Controls.Add(new Label
        {
            Text = "※ 접속하는 PC에서는 '이PC이름\\계정'과 비밀번호를 입력하면 바로 열립니다.\n" +
                   "※ 만든 계정은 Windows 로그인 화면에서 숨겨지며, 이 공유 전용으로만 쓰세요.\n" +
                   "※ 공유를 만든 뒤 이 PC에서 직접 접속 시험을 해서 결과를 알려 드립니다.\n" +
                   "※ Windows·Program Files·사용자 폴더 전체 등 시스템 폴더는 공유할 수 없습니다.",
            Location = new Point(14, 384), Size = new Size(550, 84), ForeColor = Color.DimGray
        });
        Button ok = MakeButton("공유 만들기", 332, 496, 120, DialogResult.OK);
        Button ca = MakeButton("취소", 460, 496, 104, DialogResult.Cancel);
        // Enter and Esc act on these two buttons.
        AcceptButton = ok; CancelButton = ca;

        FormClosing += (s, e) =>
        {
            // Cancel or closing the window skips validation entirely.
            if (DialogResult != DialogResult.OK) return;
            string err = null;
            // Checks run in order and only the first error is shown. The folder goes through the
            // normalized Folder property.
            if (!Directory.Exists(Folder)) err = "존재하는 폴더를 선택하세요.";
            else if (!Regex.IsMatch(ShareName, @"^[^\\/:*?""<>|\[\]+=;,%&^'$]{1,80}$"))
                err = "공유 이름이 올바르지 않습니다.\n(80자 이하, \\ / : * ? \" < > | [ ] + = ; , % & ^ ' $ 사용 불가)";
            else if (UsePassword)
            {
                // A letter followed by up to 19 letters, digits, underscores or hyphens. Reserved
                // names are compared case-insensitively.
                if (!Regex.IsMatch(Account, @"^[A-Za-z][A-Za-z0-9_\-]{0,19}$")) err = "계정 이름은 영문으로 시작하는 영문/숫자/_/- 20자 이내로 입력하세요. (예: ShareUser)";
                else if (new[] { "administrator", "guest", "defaultaccount", "wdagutilityaccount", "system", "everyone" }.Contains(Account.ToLowerInvariant())) err = "사용할 수 없는 계정 이름입니다.";
                else if (TxtPw.Text.Length < 4) err = "비밀번호는 4자 이상 입력하세요. (Windows 정책에 따라 더 길어야 할 수 있습니다)";
                else if (TxtPw.Text != TxtPw2.Text) err = "비밀번호 확인이 일치하지 않습니다.";
            }
            // Setting e.Cancel keeps the dialog open so the user can correct the input.
            if (err != null) { MessageBox.Show(err, "입력 확인"); e.Cancel = true; }
        };
    }

    /// <summary>
    /// If GetFullPath throws, the trimmed text is kept. A trailing backslash is removed only above
    /// 3 characters, so C:\ stays while D:\Data\ becomes D:\Data.
    /// </summary>
    public string Folder { get { string p = TxtFolder.Text.Trim(); try { if (p.Length > 0) p = Path.GetFullPath(p); } catch { } return p.Length > 3 ? p.TrimEnd('\\') : p; } }
    public string ShareName { get { return TxtName.Text.Trim(); } }
    public bool Write { get { return CboAccess.SelectedIndex == 0; } }
    public bool Setup { get { return ChkSetup.Checked; } }
    public bool UsePassword { get { return RbPw.Checked; } }
    public string Account { get { return TxtAcct.Text.Trim(); } }
    /// <summary>
    /// Returned untrimmed, matching the untrimmed length and confirmation checks.
    /// </summary>
    public string Password { get { return TxtPw.Text; } }
}
