/*
 * Two small dialogs on DlgBase. TextDialog shows a long read-only text in Box, which the caller
 * fills (often from Shown, so colours are kept), with a copy button, an optional extra button that
 * runs the caller's action without closing, and a close button. SetPasswordDialog picks one
 * account from a list and takes a new password twice; the caller reads CboAcct and TxtPw after OK
 * and sets the password itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

internal class TextDialog : DlgBase
{
    /// <summary>
    /// Public so the caller can fill and colour it; the dialog itself never writes to it.
    /// </summary>
    public readonly RichTextBox Box = new RichTextBox();

    /// <summary>
    /// copyGate, when given, is asked on every copy click and a false answer copies nothing (for
    /// example a licence check). extraText and extra go together: with both the extra button is
    /// shown between copy and close, and its action runs with the dialog left open.
    /// </summary>
    public TextDialog(string title, int width, int height, Func<bool> copyGate = null, string extraText = null, Action extra = null)
        : base(title, width, height)
    {
        Box.Location = new Point(12, 12);
        Box.Size = new Size(width - 24, height - 70);
        Box.ReadOnly = true;
        Box.BackColor = Color.White;
        Box.BorderStyle = BorderStyle.FixedSingle;
        Box.Font = new Font("맑은 고딕", 9.5f);
        Controls.Add(Box);

        Button bCopy = new Button { Text = "복사", Location = new Point(12, height - 48), Size = new Size(100, 34) };
        bCopy.Click += delegate
        {
            if (copyGate != null && !copyGate()) return;
            // An empty box or a busy clipboard throws; nothing is copied and the dialog stays.
            try { Clipboard.SetText(Box.Text); bCopy.Text = "복사했습니다"; } catch { }
        };
        Controls.Add(bCopy);

        if (extraText != null && extra != null)
        {
            Button bExtra = new Button { Text = extraText, Location = new Point(120, height - 48), Size = new Size(280, 34) };
            bExtra.Click += delegate { extra(); };
            Controls.Add(bExtra);
        }

        Button bClose = MakeButton("닫기", width - 112, height - 48, 100, DialogResult.Cancel);
        CancelButton = bClose;
    }
}

internal class SetPasswordDialog : DlgBase
{
    public readonly ComboBox CboAcct = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    public readonly TextBox TxtPw = new TextBox { UseSystemPasswordChar = true };
    private readonly TextBox txtPw2 = new TextBox { UseSystemPasswordChar = true };

    /// <summary>
    /// The first account starts selected. currentUser only adds a note when it is in the list,
    /// because its password is also this PC's Windows sign-in password.
    /// </summary>
    public SetPasswordDialog(List<string> accounts, string currentUser) : base("비밀번호 설정", 460, 280)
    {
        Controls.Add(new Label { Text = "비밀번호가 없는 계정에 비밀번호를 설정합니다.\n다른 PC 가 이 계정 이름으로 접속할 때 이 비밀번호를 입력합니다.", Location = new Point(14, 12), Size = new Size(430, 40), Font = Theme.Normal });
        Controls.Add(new Label { Text = "계정", Location = new Point(14, 66), AutoSize = true });
        CboAcct.Location = new Point(110, 62); CboAcct.Size = new Size(334, 24);
        foreach (string a in accounts) CboAcct.Items.Add(a);
        if (CboAcct.Items.Count > 0) CboAcct.SelectedIndex = 0;
        Controls.Add(CboAcct);
        Controls.Add(new Label { Text = "새 비밀번호", Location = new Point(14, 100), AutoSize = true });
        TxtPw.Location = new Point(110, 96); TxtPw.Size = new Size(334, 24);
        Controls.Add(TxtPw);
        Controls.Add(new Label { Text = "한 번 더", Location = new Point(14, 134), AutoSize = true });
        txtPw2.Location = new Point(110, 130); txtPw2.Size = new Size(334, 24);
        Controls.Add(txtPw2);
        if (accounts.Exists(a => string.Equals(a, currentUser, StringComparison.OrdinalIgnoreCase)))
            Controls.Add(new Label { Text = "※ '" + currentUser + "' 은(는) 지금 로그인한 계정입니다. 이 계정에 설정하면 Windows 로그인 비밀번호도 이것으로 바뀝니다.", Location = new Point(14, 166), Size = new Size(430, 40), Font = Theme.Small, ForeColor = Theme.Muted });
        Button ok = MakeButton("설정", 236, 226, 100, DialogResult.OK);
        Button cancel = MakeButton("취소", 344, 226, 100, DialogResult.Cancel);
        AcceptButton = ok; CancelButton = cancel;
        Shown += delegate { TxtPw.Focus(); };
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            // Only an OK close is checked; Cancel and the title-bar close always go through.
            if (DialogResult != DialogResult.OK) return;
            if (CboAcct.SelectedItem == null) { MessageBox.Show("계정을 고르세요.", "입력 확인"); e.Cancel = true; return; }
            if (TxtPw.Text.Length == 0) { MessageBox.Show("비밀번호를 입력하세요.", "입력 확인"); e.Cancel = true; return; }
            if (TxtPw.Text != txtPw2.Text) { MessageBox.Show("두 번 입력한 비밀번호가 서로 다릅니다.", "입력 확인"); e.Cancel = true; }
        };
    }
}
