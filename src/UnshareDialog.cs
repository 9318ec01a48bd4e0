/*
 * Lists the existing shares and lets the user pick exactly one to remove. The pick is handed back
 * in Selected, and the removal is left to the caller.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>해제할 공유를 고르는 창입니다.</summary>
class UnshareDialog : DlgBase
{
    /// <summary>
    /// Stays null unless the remove button closed the dialog.
    /// </summary>
    public Unshare.Item Selected;
    readonly List<Unshare.Item> items;
    readonly ListView lv = new ListView();

    public UnshareDialog(List<Unshare.Item> items)
        : base("공유 해제하기", 680, 440)
    {
        this.items = items;

        Panel band = new Panel { Location = new Point(0, 0), Size = new Size(680, 70), BackColor = Color.FromArgb(232, 245, 233) };
        band.Controls.Add(new Label
        {
            Text = "🛈  해제하는 것은 '공유 설정'뿐입니다.\n폴더와 그 안의 파일은 지워지지 않습니다.",
            Font = new Font("맑은 고딕", 11f, FontStyle.Bold),
            ForeColor = Color.FromArgb(27, 94, 32), Location = new Point(16, 10), Size = new Size(640, 52),
            BackColor = Color.Transparent
        });
        Controls.Add(band);

        Controls.Add(new Label { Text = "해제할 공유를 선택하세요 (한 번에 하나)", Location = new Point(14, 82), AutoSize = true });
        lv.Location = new Point(14, 106);
        lv.Size = new Size(644, 240);
        lv.View = View.Details;
        lv.FullRowSelect = true;
        lv.MultiSelect = false;
        // Keeps the highlighted row visible after focus moves to the button.
        lv.HideSelection = false;
        lv.Columns.Add("공유 이름", 150);
        lv.Columns.Add("폴더", 330);
        lv.Columns.Add("설명", 140);
        // Rows are added in the same order as items, and the list is never sorted, so a row index
        // is also the index into items.
        foreach (Unshare.Item it in items)
            lv.Items.Add(new ListViewItem(new[] { it.Name, it.Path, it.Remark }));
        Controls.Add(lv);

        Button ok = new Button { Text = "선택한 공유 해제", Location = new Point(14, 360), Size = new Size(170, 38), Enabled = false };
        Button bClose = new Button { Text = "닫기", Location = new Point(558, 360), Size = new Size(100, 38), DialogResult = DialogResult.Cancel };

        // The remove button works only when exactly one row is selected.
        lv.SelectedIndexChanged += (s, e) => { ok.Enabled = lv.SelectedIndices.Count == 1; };
        ok.Click += (s, e) =>
        {
            if (lv.SelectedIndices.Count == 1) { Selected = items[lv.SelectedIndices[0]]; DialogResult = DialogResult.OK; Close(); }
        };
        Controls.Add(ok);
        Controls.Add(bClose);
        CancelButton = bClose;
    }
}
