/*
 * Builds the license window from controls at fixed pixel positions and leaves all license logic to
 * the delegates passed in. status supplies the current-state text. apply takes the key text and
 * the save-beside-exe flag and returns a result message. remove deletes the stored license, and
 * openSite opens the purchase page. After apply or remove, the state label is refreshed by calling
 * status again, so the delegates own the stored state and the dialog only displays it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

/// <summary>라이선스 정보/등록 창</summary>
internal class LicenseDialog : DlgBase
{
    public TextBox TxtKey = new TextBox();
    private Label lblStatus = new Label();
    private Label lblResult = new Label();
    public LicenseDialog(Func<string> status, string deviceCode, Func<string, bool, string> apply, Func<string> remove, Action openSite) : base("라이선스", 640, 560)
    {
        Controls.Add(new Label { Text = "현재 상태", Location = new Point(12, 10), AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
        lblStatus.Location = new Point(12, 32); lblStatus.Size = new Size(616, 130);
        lblStatus.BorderStyle = BorderStyle.FixedSingle; lblStatus.BackColor = Color.White; lblStatus.Padding = new Padding(6);
        lblStatus.Text = status();
        Controls.Add(lblStatus);

        Controls.Add(new Label { Text = "이 PC의 장치 코드  (PC 1대용 라이선스를 신청할 때만 필요합니다)", Location = new Point(12, 172), AutoSize = true });
        TextBox txtDev = new TextBox { Text = deviceCode, ReadOnly = true, Location = new Point(12, 194), Size = new Size(300, 24) };
        Controls.Add(txtDev);
        Button btnCopy = new Button { Text = "복사", Location = new Point(320, 192), Size = new Size(70, 28) };
        // Copies the device code captured at construction; clipboard exceptions are swallowed so a
        // failed copy raises no error.
        btnCopy.Click += (s, e) => { try { Clipboard.SetText(deviceCode); } catch { } };
        Controls.Add(btnCopy);

        Controls.Add(new Label { Text = "라이선스 키  ('SM1-' 로 시작하는 키 · 메일 전체를 붙여넣어도 키를 찾습니다)", Location = new Point(12, 232), AutoSize = true });
        TxtKey.Location = new Point(12, 254); TxtKey.Size = new Size(616, 110); TxtKey.Multiline = true;
        TxtKey.ScrollBars = ScrollBars.Vertical;
        Controls.Add(TxtKey);
        CheckBox chkFile = new CheckBox { Text = "exe와 같은 폴더에도 저장  (USB에 담아 여러 PC에서 쓸 때)", Location = new Point(12, 372), Size = new Size(500, 24) };
        Controls.Add(chkFile);

        Button btnApply = new Button { Text = "키 적용", Location = new Point(12, 402), Size = new Size(110, 36), Font = new Font(Font, FontStyle.Bold), BackColor = Color.FromArgb(225, 245, 225) };
        Button btnFile = new Button { Text = "파일에서 불러오기...", Location = new Point(130, 402), Size = new Size(150, 36) };
        Button btnRemove = new Button { Text = "라이선스 삭제", Location = new Point(288, 402), Size = new Size(120, 36) };
        Button btnSite = new Button { Text = "license-site.example에서 발급/구매", Location = new Point(416, 402), Size = new Size(212, 36), BackColor = Color.FromArgb(225, 240, 255) };
        Controls.Add(btnApply); Controls.Add(btnFile); Controls.Add(btnRemove); Controls.Add(btnSite);

        lblResult.Location = new Point(12, 448); lblResult.Size = new Size(616, 66);
        Controls.Add(lblResult);
        // MakeButton comes from DlgBase; assigning CancelButton lets Esc close the dialog with
        // Cancel.
        Button b = MakeButton("닫기", 528, 520, 100, DialogResult.Cancel);
        CancelButton = b;

        // The colour depends on the first character of the returned message: '✔' gives green, '⚠'
        // gives orange and anything else gives red. apply must therefore start its message with
        // one of these marks for the colour to match.
        btnApply.Click += (s, e) => { string r = apply(TxtKey.Text, chkFile.Checked); lblResult.Text = r; lblResult.ForeColor = r.StartsWith("✔") ? Color.ForestGreen : r.StartsWith("⚠") ? Color.DarkOrange : Color.Firebrick; lblStatus.Text = status(); };
        btnFile.Click += (s, e) =>
        {
            using (OpenFileDialog ofd = new OpenFileDialog { Filter = "라이선스 파일 (*.lic;*.txt)|*.lic;*.txt|모든 파일|*.*", Title = "라이선스 파일 선택" })
                if (ofd.ShowDialog(this) == DialogResult.OK) try
                {
                    string raw = File.ReadAllText(ofd.FileName, Encoding.UTF8).Trim();
                    // Files over 20000 characters are refused. A file without 'SM1-' goes to
                    // Lic.Explain, and if Explain returns null the text is still loaded. Loading
                    // only fills TxtKey; nothing is applied until the apply button is pressed.
                    string why = raw.Length > 20000 ? "파일이 너무 큽니다. 라이선스 파일(.lic)이 맞는지 확인하세요." : raw.Contains("SM1-") ? null : Lic.Explain(raw);
                    if (why != null) { lblResult.ForeColor = Color.Firebrick; lblResult.Text = "✖ " + why; } else TxtKey.Text = raw;
                }
                catch (Exception ex) { lblResult.ForeColor = Color.Firebrick; lblResult.Text = "✖ 파일을 읽을 수 없습니다: " + ex.Message; }
        };
        // Asks for confirmation first; the text the delegate returns is shown in grey, and the
        // state label is refreshed.
        btnRemove.Click += (s, e) => { if (MessageBox.Show("저장된 라이선스를 삭제합니다. (무료판으로 돌아갑니다)\n\n계속할까요?", "라이선스 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) { lblResult.Text = remove(); lblResult.ForeColor = Color.DimGray; lblStatus.Text = status(); } };
        btnSite.Click += (s, e) => { openSite(); };
    }
}
