/*
 * Lets the user pick one USB drive from a list whose rows come from a caller-supplied loader, and
 * hands the chosen drive's code to caller-supplied buy or copy actions. The list is filled when
 * the window is first shown and again on each refresh. After each fill, the first drive whose code
 * was read is preselected. The selection drives which buttons are enabled, and rows without a code
 * can never reach the actions. The `rows` list and the ListView items are kept in the same order,
 * so a selected index maps straight to its row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// 구매할 USB 를 고르는 창. 코드를 읽은 USB 만 구매/코드 복사를 할 수 있다.
class UsbPickDialog : DlgBase
{
    Button bBuy;
    Button bCopy;
    Func<List<UsbDriveRow>> load;
    ListView list = new ListView();
    Label lblEmpty = new Label();
    Label lblStatus = new Label();
    /// <summary>
    /// Holds the rows from the last fill; its index order must match `list.Items`, because `cur`
    /// looks rows up by selected index.
    /// </summary>
    List<UsbDriveRow> rows = new List<UsbDriveRow>();

    /// <summary>
    /// `loadRows` is called again on every fill. `buy` and `copy` only ever receive a non-null
    /// code.
    /// </summary>
    public UsbPickDialog(Func<List<UsbDriveRow>> loadRows, Action<string> buy, Action<string> copy)
        : base("연결된 USB 고르기", 640, 400)
    {
        load = loadRows;
        Controls.Add(new Label
        {
            Text = "구매할 USB 를 고르세요. 목록에 없으면 USB 를 꽂고 [새로 고침]을 누르세요.",
            Location = new Point(12, 12), Size = new Size(616, 20)
        });

        list.Location = new Point(12, 40);
        list.Size = new Size(616, 200);
        list.View = View.Details;
        list.FullRowSelect = true;
        list.MultiSelect = false;
        list.HideSelection = false;
        list.Columns.Add("드라이브", 66);
        list.Columns.Add("이름 · 용량", 270);
        list.Columns.Add("USB 코드 / 읽을 수 없는 이유", 260);
        Controls.Add(list);

        lblEmpty.Location = new Point(12, 246);
        lblEmpty.Size = new Size(616, 36);
        lblEmpty.ForeColor = Color.Firebrick;
        Controls.Add(lblEmpty);

        Controls.Add(new Label
        {
            Text = "고른 USB 의 코드가 신청서에 미리 채워집니다. 받은 키는 그 USB 안의 프로그램에서 적용하세요.",
            Location = new Point(12, 290), Size = new Size(616, 20), ForeColor = Color.DimGray
        });

        lblStatus.Location = new Point(12, 316);
        lblStatus.Size = new Size(616, 20);
        lblStatus.ForeColor = Color.ForestGreen;
        Controls.Add(lblStatus);

        Button bRefresh = new Button { Text = "새로 고침", Location = new Point(12, 352), Size = new Size(110, 34) };
        bCopy = new Button { Text = "코드 복사", Location = new Point(130, 352), Size = new Size(110, 34), Enabled = false };
        bBuy = new Button
        {
            Text = "이 USB로 구매하기", Location = new Point(248, 352), Size = new Size(190, 34), Enabled = false,
            Font = new Font(this.Font, FontStyle.Bold)
        };
        Theme.StyleButton(bBuy, Theme.BtnPrimary);
        // With `CancelButton` set to this button, pressing Esc closes the dialog with
        // `DialogResult.Cancel`.
        Button bClose = MakeButton("닫기", 528, 352, 100, DialogResult.Cancel);
        CancelButton = bClose;
        Controls.Add(bRefresh);
        Controls.Add(bCopy);
        Controls.Add(bBuy);

        // 목록을 다시 읽고, 코드를 읽은 첫 USB 를 골라 둔다.
        Action fill = () =>
        {
            // A null result counts as an empty list. `rows` is replaced before the items are
            // rebuilt, so indices line up again.
            rows = loadRows() ?? new List<UsbDriveRow>();
            list.Items.Clear();
            foreach (UsbDriveRow r in rows)
            {
                ListViewItem it = new ListViewItem(r.Drive);
                it.SubItems.Add((r.Label + (r.Size.Length > 0 ? "  ·  " + r.Size : string.Empty)).Trim());
                it.SubItems.Add(UsbTool.RowShort(r.Code, r.Reason));
                if (r.Code == null) it.ForeColor = Color.Firebrick;
                list.Items.Add(it);
            }
            bool any = rows.Count > 0;
            bool readable = false;
            foreach (UsbDriveRow r in rows)
                if (r.Code != null) readable = true;
            // With no drives, `any` is false and `PickEmpty(false)` is shown. With two drives and
            // no readable code, `PickEmpty(true)` is shown.
            lblEmpty.Text = readable ? string.Empty : UsbTool.PickEmpty(any);
            int first = -1;
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Code != null) { first = i; break; }
            }
            // Selecting the item raises `SelectedIndexChanged`. The next line still sets both
            // buttons directly, so they are disabled when no readable drive exists.
            if (rows.Count > 0 && first >= 0) list.Items[first].Selected = true;
            bBuy.Enabled = bCopy.Enabled = first >= 0;
        };

        // Returns null when nothing is selected. `MultiSelect` is off, so a count of 1 is the only
        // selected case.
        Func<UsbDriveRow> cur = () => list.SelectedIndices.Count == 1 ? rows[list.SelectedIndices[0]] : null;

        list.SelectedIndexChanged += (s, e) =>
        {
            UsbDriveRow r = cur();
            bool ok = r != null && r.Code != null;
            bCopy.Enabled = ok;
            bBuy.Enabled = ok;
            if (r != null && r.Code == null)
                lblEmpty.Text = r.Drive + " : " + (string.IsNullOrEmpty(r.Reason) ? "코드를 읽을 수 없습니다." : r.Reason);
        };
        list.DoubleClick += (s, e) =>
        {
            UsbDriveRow r = cur();
            // Double-clicking a readable row buys, the same as the buy button. Unreadable rows are
            // ignored.
            if (r != null && r.Code != null) buy(r.Code);
        };
        bRefresh.Click += (s, e) => fill();
        bCopy.Click += (s, e) =>
        {
            UsbDriveRow r = cur();
            if (r != null && r.Code != null)
            {
                copy(r.Code);
                lblStatus.Text = "✔ " + r.Drive + " 의 USB 코드를 복사했습니다.";
            }
        };
        bBuy.Click += (s, e) =>
        {
            UsbDriveRow r = cur();
            if (r != null && r.Code != null) buy(r.Code);
        };
        // The first load waits until the window is shown, so both buttons stay disabled until
        // then.
        Shown += (s, e) => fill();
    }
}
