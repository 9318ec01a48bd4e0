/*
 * Builds the form's shared controls: a two-button case bar that switches an instruction label,
 * checkbox lists of repair items for each tab, and the page navigation. MakeList records each
 * ListView in lists and each row in lvItems by item Id. CheckedItems, ToggleAll and Preset
 * therefore work only after MakeList has built the lists they read. Nav shows one page, restyles
 * the sidebar buttons and moves navBar beside the chosen one.
 */
using System.Linq;

internal partial class MainForm : System.Windows.Forms.Form {
    private System.Windows.Forms.Panel MakeCaseBar(System.Windows.Forms.Control parent, string tabA, string tabB, string stepsA, string stepsB, int width = 950) {
        System.Windows.Forms.Panel p = new System.Windows.Forms.Panel{Location=new System.Drawing.Point(0,0), Size=new System.Drawing.Size(width,40), BackColor=Theme.Card};
        p.Paint += delegate(object s, System.Windows.Forms.PaintEventArgs e) {
            using (System.Drawing.Pen pen = new System.Drawing.Pen(Theme.Border)) { e.Graphics.DrawRectangle(pen, 0, 0, p.Width-1, p.Height-1); }
        };
        System.Windows.Forms.Button bA = new System.Windows.Forms.Button{Text=tabA, Location=new System.Drawing.Point(6,6), Size=new System.Drawing.Size(150,28), Name="caseA"};
        System.Windows.Forms.Button bB = new System.Windows.Forms.Button{Text=tabB, Location=new System.Drawing.Point(160,6), Size=new System.Drawing.Size(150,28), Name="caseB"};
        // The label fills the space right of the buttons; with the default width of 950 it starts
        // at x=322 and is 620 wide.
        System.Windows.Forms.Label lbl = new System.Windows.Forms.Label{Location=new System.Drawing.Point(322,3), Size=new System.Drawing.Size(width-330,34), Font=Theme.Small, ForeColor=Theme.Text, BackColor=System.Drawing.Color.Transparent};
        // Styles the chosen tab button with 1 and the other with 0, and shows that tab's steps.
        // The call below starts the bar on tab A.
        System.Action<bool> pick = delegate(bool a) {
            Theme.StyleButton(bA, a ? Theme.BtnPrimary : 0); Theme.StyleButton(bB, a ? 0 : Theme.BtnPrimary);
            lbl.Text = a ? stepsA : stepsB;
        };
        bA.Click += delegate { pick(true); };
        bB.Click += delegate { pick(false); };
        p.Controls.Add(bA); p.Controls.Add(bB); p.Controls.Add(lbl);
        pick(true);
        parent.Controls.Add(p);
        return p;
    }

    private System.Windows.Forms.ListView MakeList(System.Windows.Forms.TabPage page, int tab, int height) {
        System.Windows.Forms.ListView l = new System.Windows.Forms.ListView{
            Location = new System.Drawing.Point(6,6), Size = new System.Drawing.Size(928, height),
            View = System.Windows.Forms.View.Details, CheckBoxes = true, FullRowSelect = true, GridLines = true,
            Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right
        };
        l.Columns.Add("설정 항목", 520); l.Columns.Add("분류", 120); l.Columns.Add("현재 상태", 270);
        // Only items whose Tab equals tab are added. If the same Id appears on two tabs, lvItems
        // keeps the row created last.
        foreach (FixItem it in items.Where(i => i.Tab == tab)) {
            System.Windows.Forms.ListViewItem li = new System.Windows.Forms.ListViewItem(it.Name);
            li.Tag = it; li.SubItems.Add(it.Group); li.SubItems.Add("-");
            l.Items.Add(li); lvItems[it.Id] = li;
        }
        page.Controls.Add(l);
        lists[tab] = l;
        return l;
    }

    private System.Collections.Generic.List<FixItem> CheckedItems(int tab) {
        // Returns the checked rows in display order, read back from the FixItem stored in each
        // row's Tag.
        return lists[tab].Items.Cast<System.Windows.Forms.ListViewItem>().Where(i => i.Checked).Select(i => (FixItem)i.Tag).ToList();
    }

    private void ToggleAll(int tab) {
        // If at least one row is unchecked, every row gets checked; only a fully checked list is
        // cleared. An empty list stays unchanged.
        bool any = lists[tab].Items.Cast<System.Windows.Forms.ListViewItem>().Any(i => !i.Checked);
        foreach (System.Windows.Forms.ListViewItem i in lists[tab].Items) i.Checked = any;
    }

    private System.Collections.Generic.List<FixItem> Preset(string key) {
        string[] ids = presets[key];
        // Rows on every tab are updated, so rows not in the preset are unchecked.
        foreach (System.Collections.Generic.KeyValuePair<string, System.Windows.Forms.ListViewItem> kv in lvItems)
            kv.Value.Checked = ids.Contains(kv.Key);
        return ids.Select(id => itemById[id]).ToList();
    }

    private void StyleNav(System.Windows.Forms.Button b, bool sel) {
        b.BackColor = sel ? Theme.NavyHover : Theme.Navy;
        b.ForeColor = sel ? System.Drawing.Color.White : Theme.SideText;
        b.FlatAppearance.MouseOverBackColor = Theme.NavyHover;
    }

    private void Nav(int i) {
        // Indexes out of range and pages that were never built are ignored.
        if (i < 0 || i >= pages.Length || pages[i] == null) return;
        string[] titles = { "접속하기", "공유하기", "문제 해결", "고급 설정" };
        string[] subs = { "다른 PC나 NAS의 공유 폴더에 연결합니다.",
                          "이 PC의 폴더를 다른 PC에서 열 수 있게 공유합니다.",
                          "증상별 안내와 자동 복구 도구입니다.",
                          "설정 목록 · 인터넷 복구 · 프린터 · 도구" };
        curPage = i;
        for (int k = 0; k < pages.Length; k++) { if (pages[k] != null) pages[k].Visible = (k == i); StyleNav(navBtns[k], k == i); }
        // Moves navBar to the selected button's height and keeps it drawn above the buttons.
        navBar.Top = navBtns[i].Top; navBar.BringToFront();
        lblPageTitle.Text = titles[i]; lblPageSub.Text = subs[i];
        // Index 2 is the troubleshooting page. Its refresh is queued with BeginInvoke, which needs
        // a window handle, so it runs after the page swap finishes; any exception is ignored.
        if (i == 2 && refreshSymHook != null && IsHandleCreated) {
            try { BeginInvoke(refreshSymHook); } catch { }
        }
    }
}
