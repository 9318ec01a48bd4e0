/*
 * Dialog that gathers settings for creating a shared folder: folder path, share name, read/write
 * or read-only access, whether to use a dedicated account with a typed or generated password or no
 * password, and whether to also apply setup. The constructor lays out controls and wires handlers
 * that keep the enabled states consistent. Input is checked in FormClosing only when the dialog
 * closes with OK. A failed check shows a message and cancels the close, so the dialog stays open.
 * Callers read the normalized results through the properties after ShowDialog returns OK.
 * DefaultPassword can preselect the access mode beforehand.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// 공유 폴더 만들기 대화상자: 폴더 선택, 공유 이름, (선택) 전용 계정 이름/비밀번호 지정.
/// </summary>
class ShareDialog : DlgBase
{
    /// <summary>
    /// The controls are public fields, but the properties at the end trim and normalize their
    /// values and are what the validation uses.
    /// </summary>
    public TextBox TxtFolder = new TextBox();
    public TextBox TxtName = new TextBox();
    public TextBox TxtAcct = new TextBox();
    public TextBox TxtPw = new TextBox();
    public TextBox TxtPw2 = new TextBox();
    public ComboBox CboAccess = new ComboBox();
    public CheckBox ChkSetup = new CheckBox();
    public CheckBox ChkShow = new CheckBox();
    public CheckBox ChkAuto = new CheckBox();
    public RadioButton RbPw = new RadioButton();
    public RadioButton RbEveryone = new RadioButton();

    public ShareDialog() : base("\uACF5\uC720 \uD3F4\uB354 \uB9CC\uB4E4\uAE30", 580, 540)
    {
        Controls.Add(new Label { Text = "\uACF5\uC720\uD560 \uD3F4\uB354", Location = new System.Drawing.Point(14, 14), AutoSize = true });
        TxtFolder.Location = new System.Drawing.Point(14, 36);
        TxtFolder.Size = new System.Drawing.Size(450, 24);
        Controls.Add(TxtFolder);
        Button bFolder = new Button { Text = "\uCC3E\uC544\uBCF4\uAE30...", Location = new System.Drawing.Point(472, 34), Size = new System.Drawing.Size(92, 28) };
        bFolder.Click += delegate
        {
            using (FolderBrowserDialog fd = new FolderBrowserDialog())
            {
                fd.Description = "\uACF5\uC720\uD560 \uD3F4\uB354\uB97C \uC120\uD0DD\uD558\uC138\uC694";
                if (fd.ShowDialog(this) == DialogResult.OK)
                {
                    TxtFolder.Text = fd.SelectedPath;
                    // The name is filled only while it is empty, so a name the user typed is never
                    // overwritten.
                    if (TxtName.Text.Trim().Length == 0)
                    {
                        // TrimEnd removes a trailing backslash, so "C:\Data\" yields "Data". For a
                        // drive root such as "D:\", GetFileName("D:") is empty and the name stays
                        // blank.
                        TxtName.Text = Path.GetFileName(fd.SelectedPath.TrimEnd('\\'));
                    }
                }
            }
        };
        Controls.Add(bFolder);

        Controls.Add(new Label { Text = "\uACF5\uC720 \uC774\uB984 (\uB2E4\uB978 PC\uC5D0\uC11C \\\\\uC774PC\\\uACF5\uC720\uC774\uB984 \uC73C\uB85C \uC811\uC18D)", Location = new System.Drawing.Point(14, 76), AutoSize = true });
        TxtName.Location = new System.Drawing.Point(14, 98);
        TxtName.Size = new System.Drawing.Size(300, 24);
        Controls.Add(TxtName);
        Controls.Add(new Label { Text = "\uC811\uC18D\uC790 \uAD8C\uD55C", Location = new System.Drawing.Point(330, 76), AutoSize = true });
        CboAccess.Location = new System.Drawing.Point(330, 98);
        CboAccess.Size = new System.Drawing.Size(234, 24);
        // DropDownList blocks free typing, so SelectedIndex is always 0 or 1, and Write treats 0
        // (the first item) as read+write.
        CboAccess.DropDownStyle = ComboBoxStyle.DropDownList;
        CboAccess.Items.Add("\uC77D\uAE30 + \uC4F0\uAE30 (\uC218\uC815 \uAC00\uB2A5)");
        CboAccess.Items.Add("\uC77D\uAE30 \uC804\uC6A9");
        CboAccess.SelectedIndex = 0;
        Controls.Add(CboAccess);

        GroupBox grp = new GroupBox { Text = "\uC811\uC18D \uBC29\uC2DD", Location = new System.Drawing.Point(14, 136), Size = new System.Drawing.Size(550, 206) };
        Controls.Add(grp);
        RbPw.Text = "\uBE44\uBC00\uBC88\uD638\uB85C \uC811\uC18D (\uAD8C\uC7A5): \uACF5\uC720 \uC804\uC6A9 \uACC4\uC815\uC744 \uB9CC\uB4E4\uACE0 \uADF8 \uACC4\uC815\uC5D0\uB9CC \uAD8C\uD55C\uC744 \uC90D\uB2C8\uB2E4";
        // RbPw and RbEveryone share grp as their container, so checking one clears the other.
        RbPw.Checked = true;
        RbPw.Location = new System.Drawing.Point(12, 22);
        RbPw.Size = new System.Drawing.Size(526, 22);
        grp.Controls.Add(RbPw);
        grp.Controls.Add(new Label { Text = "\uACC4\uC815 \uC774\uB984", Location = new System.Drawing.Point(34, 56), AutoSize = true });
        TxtAcct.Location = new System.Drawing.Point(140, 52);
        TxtAcct.Size = new System.Drawing.Size(170, 24);
        TxtAcct.Text = "ShareUser";
        grp.Controls.Add(TxtAcct);
        grp.Controls.Add(new Label { Text = "\uBE44\uBC00\uBC88\uD638", Location = new System.Drawing.Point(34, 86), AutoSize = true });
        TxtPw.Location = new System.Drawing.Point(140, 82);
        TxtPw.Size = new System.Drawing.Size(170, 24);
        TxtPw.UseSystemPasswordChar = true;
        grp.Controls.Add(TxtPw);
        grp.Controls.Add(new Label { Text = "\uBE44\uBC00\uBC88\uD638 \uD655\uC778", Location = new System.Drawing.Point(34, 116), AutoSize = true });
        TxtPw2.Location = new System.Drawing.Point(140, 112);
        TxtPw2.Size = new System.Drawing.Size(170, 24);
        TxtPw2.UseSystemPasswordChar = true;
        grp.Controls.Add(TxtPw2);
        ChkShow.Text = "\uBE44\uBC00\uBC88\uD638 \uD45C\uC2DC";
        ChkShow.Location = new System.Drawing.Point(326, 84);
        ChkShow.Size = new System.Drawing.Size(160, 22);
        // One checkbox toggles masking on both password boxes together.
        ChkShow.CheckedChanged += delegate
        {
            TxtPw.UseSystemPasswordChar = !ChkShow.Checked;
            TxtPw2.UseSystemPasswordChar = !ChkShow.Checked;
        };
        grp.Controls.Add(ChkShow);
        ChkAuto.Text = "\uBE44\uBC00\uBC88\uD638 \uC790\uB3D9 \uC0DD\uC131 (\uC785\uB825 \uBD88\uD544\uC694, \uC811\uC18D \uCF54\uB4DC\uC5D0 \uB2F4\uAE40)";
        ChkAuto.Checked = true;
        ChkAuto.Location = new System.Drawing.Point(326, 110);
        ChkAuto.Size = new System.Drawing.Size(212, 40);
        grp.Controls.Add(ChkAuto);
        // Password boxes and the show checkbox are editable only in password mode with
        // auto-generation off. The auto checkbox itself is enabled only in password mode. Example:
        // with RbEveryone selected, typing is false, so all of them are disabled.
        Action syncAuto = delegate
        {
            bool typing = RbPw.Checked && !ChkAuto.Checked;
            TxtPw.Enabled = TxtPw2.Enabled = ChkShow.Enabled = typing;
            ChkAuto.Enabled = RbPw.Checked;
        };
        // Turning auto-generation on or off recomputes which password controls are editable.
        ChkAuto.CheckedChanged += delegate { syncAuto(); };
        RbEveryone.Text = "\uBE44\uBC00\uBC88\uD638 \uC5C6\uC774(Everyone) - \uC8FC\uC758: \uC811\uC18D\uD558\uB294 PC\uC5D0 \uC774 PC\uC640 \uAC19\uC740 \uC774\uB984\u00B7\uAC19\uC740 \uBE44\uBC00\uBC88\uD638\uC758 \uACC4\uC815\uC774 \uC788\uC5B4\uC57C\uB9CC \uC811\uC18D\uB429\uB2C8\uB2E4. Windows 11 24H2 \uC774\uC0C1\uC740 \uC811\uC18D\uC774 \uC548 \uB418\uB294 \uACBD\uC6B0\uAC00 \uB9CE\uC2B5\uB2C8\uB2E4.";
        RbEveryone.Location = new System.Drawing.Point(12, 152);
        RbEveryone.Size = new System.Drawing.Size(526, 44);
        grp.Controls.Add(RbEveryone);
        // Only RbPw's event is hooked. Selecting RbEveryone unchecks RbPw and raises this same
        // event, so one handler covers both radio buttons.
        RbPw.CheckedChanged += delegate { TxtAcct.Enabled = RbPw.Checked; syncAuto(); };
        // Run once so the initial state matches the defaults, since the handlers fire only on
        // later changes.
        syncAuto();

        ChkSetup.Text = "\uACF5\uC720 \uC81C\uACF5 PC \uD544\uC218 \uC124\uC815\uB3C4 \uD568\uAED8 \uC801\uC6A9 (Server \uC11C\uBE44\uC2A4, \uBC29\uD654\uBCBD, \uAC1C\uC778 \uB124\uD2B8\uC6CC\uD06C)";
        ChkSetup.Checked = true;
        ChkSetup.Location = new System.Drawing.Point(14, 352);
        ChkSetup.Size = new System.Drawing.Size(550, 24);
        Controls.Add(ChkSetup);
        Controls.Add(new Label
        {
            Text = "\u203B \uC811\uC18D\uD558\uB294 PC\uC5D0\uC11C\uB294 '\uC774PC\uC774\uB984\\\uACC4\uC815'\uACFC \uBE44\uBC00\uBC88\uD638\uB97C \uC785\uB825\uD558\uBA74 \uBC14\uB85C \uC5F4\uB9BD\uB2C8\uB2E4.\n" +
                   "\u203B \uB9CC\uB4E0 \uACC4\uC815\uC740 Windows \uB85C\uADF8\uC778 \uD654\uBA74\uC5D0\uC11C \uC228\uACA8\uC9C0\uBA70, \uC774 \uACF5\uC720 \uC804\uC6A9\uC73C\uB85C\uB9CC \uC4F0\uC138\uC694.\n" +
                   "\u203B \uACF5\uC720\uB97C \uB9CC\uB4E0 \uB4A4 \uC774 PC\uC5D0\uC11C \uC9C1\uC811 \uC811\uC18D \uC2DC\uD5D8\uC744 \uD574\uC11C \uACB0\uACFC\uB97C \uC54C\uB824 \uB4DC\uB9BD\uB2C8\uB2E4.\n" +
                   "\u203B Windows\u00B7Program Files\u00B7\uC0AC\uC6A9\uC790 \uD3F4\uB354 \uC804\uCCB4 \uB4F1 \uC2DC\uC2A4\uD15C \uD3F4\uB354\uB294 \uACF5\uC720\uD560 \uC218 \uC5C6\uC2B5\uB2C8\uB2E4.",
            Location = new System.Drawing.Point(14, 384), Size = new System.Drawing.Size(550, 84), ForeColor = System.Drawing.Color.DimGray
        });

        Button bOk = MakeButton("\uACF5\uC720 \uB9CC\uB4E4\uAE30", 332, 496, 120, DialogResult.OK);
        Button bCancel = MakeButton("\uCDE8\uC18C", 460, 496, 104, DialogResult.Cancel);
        // Enter triggers OK and Esc triggers Cancel. Both close the dialog with the DialogResult
        // that MakeButton was given.
        AcceptButton = bOk; CancelButton = bCancel;

        // Captured by the closing handler so a password is generated only once. If validation
        // fails and the user presses OK again, the same generated password is kept.
        bool autoDone = false;
        FormClosing += delegate(object sender, FormClosingEventArgs e)
        {
            // Cancel and window-close skip all checks.
            if (DialogResult != DialogResult.OK) return;
            // The generated password is written into both boxes before the checks, so the length
            // and match checks see equal values.
            if (RbPw.Checked && ChkAuto.Checked && !autoDone)
            {
                string pw = AutoPw.Make(12);
                TxtPw.Text = pw; TxtPw2.Text = pw; autoDone = true;
            }
            string err = null;
            // Checks run in order and stop at the first failure. The folder check uses the
            // normalized Folder path. The share name must be 1–80 characters with none of the
            // listed symbols.
            if (!Directory.Exists(Folder))
            {
                err = "\uC874\uC7AC\uD558\uB294 \uD3F4\uB354\uB97C \uC120\uD0DD\uD558\uC138\uC694.";
            }
            else if (!System.Text.RegularExpressions.Regex.IsMatch(ShareName, @"^[^\\/:*?""<>|\[\]+=;,%&^'$]{1,80}$"))
            { err = "\uACF5\uC720 \uC774\uB984\uC774 \uC62C\uBC14\uB974\uC9C0 \uC54A\uC2B5\uB2C8\uB2E4.\n(80\uC790 \uC774\uD558, \\ / : * ? \" < > | [ ] + = ; , % & ^ ' $ \uC0AC\uC6A9 \uBD88\uAC00)"; }
            else if (UsePassword)
            {
                // The account name must start with a letter and be at most 20 characters long from
                // letters, digits, _ and -. "ShareUser" passes and "1user" fails. Reserved names
                // are then compared after ToLowerInvariant, so "Guest" is rejected. The password
                // must be at least 4 characters and match its confirmation.
                if (!System.Text.RegularExpressions.Regex.IsMatch(Account, @"^[A-Za-z][A-Za-z0-9_\-]{0,19}$"))
                { err = "\uACC4\uC815 \uC774\uB984\uC740 \uC601\uBB38\uC73C\uB85C \uC2DC\uC791\uD558\uB294 \uC601\uBB38/\uC22B\uC790/_/- 20\uC790 \uC774\uB0B4\uB85C \uC785\uB825\uD558\uC138\uC694. (\uC608: ShareUser)"; }
                else if (new string[] { "administrator", "guest", "defaultaccount", "wdagutilityaccount", "system", "everyone" }.Contains(Account.ToLowerInvariant()))
                { err = "\uC0AC\uC6A9\uD560 \uC218 \uC5C6\uB294 \uACC4\uC815 \uC774\uB984\uC785\uB2C8\uB2E4."; }
                else if (TxtPw.Text.Length < 4)
                { err = "\uBE44\uBC00\uBC88\uD638\uB294 4\uC790 \uC774\uC0C1 \uC785\uB825\uD558\uC138\uC694. (Windows \uC815\uCC45\uC5D0 \uB530\uB77C \uB354 \uAE38\uC5B4\uC57C \uD560 \uC218 \uC788\uC2B5\uB2C8\uB2E4)"; }
                else if (TxtPw.Text != TxtPw2.Text)
                { err = "\uBE44\uBC00\uBC88\uD638 \uD655\uC778\uC774 \uC77C\uCE58\uD558\uC9C0 \uC54A\uC2B5\uB2C8\uB2E4."; }
            }
            // Cancelling the close keeps the dialog open with the user's input intact.
            if (err != null) { MessageBox.Show(err, "\uC785\uB825 \uD655\uC778"); e.Cancel = true; }
        };
    }

    /// <summary>
    /// Relative paths are resolved with GetFullPath, and if that throws the trimmed text is kept. A
    /// trailing backslash is removed only when the path is longer than 3 characters, so "C:\Data\"
    /// becomes "C:\Data" while "C:\" stays as is.
    /// </summary>
    public string Folder { get { string s = TxtFolder.Text.Trim(); try { if (s.Length > 0) s = Path.GetFullPath(s); } catch { } return s.Length > 3 ? s.TrimEnd('\\') : s; } }
    public string ShareName { get { return TxtName.Text.Trim(); } }
    public bool Write { get { return CboAccess.SelectedIndex == 0; } }
    public bool Setup { get { return ChkSetup.Checked; } }
    public bool UsePassword { get { return RbPw.Checked; } }
    /// <summary>
    /// Write-only property. Setting it raises RbPw's CheckedChanged, which runs syncAuto.
    /// </summary>
    public bool DefaultPassword { set { if (value) RbPw.Checked = true; else RbEveryone.Checked = true; } }
    public string Account { get { return TxtAcct.Text.Trim(); } }
    /// <summary>
    /// Returned untrimmed, unlike Account. In auto mode it holds the generated value only after an
    /// OK close has passed the closing handler.
    /// </summary>
    public string Password { get { return TxtPw.Text; } }
    public bool AutoPassword { get { return RbPw.Checked && ChkAuto.Checked; } }
}
