using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

partial class MainForm
{
    // 버튼 생성
    Button AddBtn(Control parent, string text, int x, int y, int w, int h = 34)
    {
        return NewBtn(parent, text, x, y, w, h, 0);
    }

    Button NewBtn(Control parent, string text, int x, int y, int w, int h, int kind)
    {
        Button b = new Button();
        b.Text = text;
        b.Location = new Point(x, y);
        b.Size = new Size(w, h);
        Theme.StyleButton(b, kind);
        parent.Controls.Add(b);
        buttons.Add(b);
        return b;
    }

    Label NewLabel(Control parent, string text, int x, int y, int w, int h, Font f = null, Color? c = null)
    {
        Label l = new Label();
        l.Text = text;
        l.Location = new Point(x, y);
        l.Size = new Size(w, h);
        l.Font = f ?? Theme.Normal;
        l.ForeColor = c ?? Theme.Text;
        l.BackColor = Color.Transparent;
        parent.Controls.Add(l);
        return l;
    }

    TextBox NewBox(Control parent, int x, int y, int w, bool pw = false)
    {
        TextBox t = new TextBox();
        t.Location = new Point(x, y);
        t.Size = new Size(w, 24);
        t.BorderStyle = BorderStyle.FixedSingle;
        t.UseSystemPasswordChar = pw;
        parent.Controls.Add(t);
        return t;
    }

    // 테두리 있는 카드 패널 — 화면의 기본 단위
    Panel MakeCard(Control parent, int x, int y, int w, int h, string title)
    {
        Panel p = new Panel();
        p.Location = new Point(x, y);
        p.Size = new Size(w, h);
        p.BackColor = Theme.Card;
        p.Paint += delegate(object s, PaintEventArgs e)
        {
            using (Pen pen = new Pen(Theme.Border))
                e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
        };
        if (!String.IsNullOrEmpty(title))
        {
            Label l = new Label();
            l.Text = title;
            l.Location = new Point(14, 10);
            l.AutoSize = true;
            l.Font = Theme.Big;
            l.ForeColor = Theme.Text;
            l.BackColor = Color.Transparent;
            p.Controls.Add(l);
        }
        parent.Controls.Add(p);
        return p;
    }

    ListView MakeList(TabPage page, int tab, int height)
    {
        ListView lv = new ListView();
        lv.Location = new Point(6, 6);
        lv.Size = new Size(928, height);
        lv.View = View.Details;
        lv.CheckBoxes = true;
        lv.FullRowSelect = true;
        lv.GridLines = true;
        lv.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        lv.Columns.Add("설정 항목", 520);
        lv.Columns.Add("분류", 120);
        lv.Columns.Add("현재 상태", 270);

        foreach (FixItem it in items)
        {
            if (it.Tab != tab) continue;
            ListViewItem li = new ListViewItem(it.Name);
            li.Tag = it;
            li.SubItems.Add(it.Group);
            li.SubItems.Add("-");
            lv.Items.Add(li);
            lvItems[it.Id] = li;
        }
        page.Controls.Add(lv);
        lists[tab] = lv;
        return lv;
    }

    List<FixItem> CheckedItems(int tab)
    {
        List<FixItem> result = new List<FixItem>();
        foreach (ListViewItem li in lists[tab].Items)
            if (li.Checked) result.Add((FixItem)li.Tag);
        return result;
    }

    void ToggleAll(int tab)
    {
        bool allChecked = true;
        foreach (ListViewItem li in lists[tab].Items)
            if (!li.Checked) allChecked = false;
        foreach (ListViewItem li in lists[tab].Items)
            li.Checked = !allChecked;
    }

    // 사전 설정을 통째로 선택해 주는 기능
    List<FixItem> Preset(string key)
    {
        string[] ids = presets[key];
        foreach (KeyValuePair<string, ListViewItem> kv in lvItems)
            kv.Value.Checked = Array.IndexOf(ids, kv.Key) >= 0;

        List<FixItem> result = new List<FixItem>();
        foreach (string id in ids)
            result.Add(itemById[id]);
        return result;
    }

    // 사이드바 버튼 모양 (선택된 버튼은 진한 색)
    void StyleNav(Button b, bool sel)
    {
        b.BackColor = sel ? Theme.NavyHover : Theme.Navy;
        b.ForeColor = sel ? Color.White : Theme.SideText;
        b.FlatAppearance.MouseOverBackColor = Theme.NavyHover;
    }

    // 페이지 전환
    void Nav(int i)
    {
        if (i < 0 || i >= pages.Length || pages[i] == null) return;

        string[] titles = { "접속하기", "공유하기", "문제 해결", "고급 설정" };
        string[] subs = {
            "다른 PC나 NAS의 공유 폴더에 연결합니다.",
            "이 PC의 폴더를 다른 PC에서 열 수 있게 공유합니다.",
            "증상별 안내와 자동 복구 도구입니다.",
            "설정 목록 · 인터넷 복구 · 프린터 · 도구"
        };

        curPage = i;
        for (int n = 0; n < pages.Length; n++)
        {
            pages[n].Visible = (n == i);
            StyleNav(navBtns[n], n == i);
        }
        // 선택 표시 막대를 누른 메뉴 옆으로 옮김
        navBar.Top = navBtns[i].Top;
        navBar.BringToFront();

        lblPageTitle.Text = titles[i];
        lblPageSub.Text = subs[i];

        // 문제 해결 탭으로 올 때 점검 결과를 다시 살펴본다
        if (i == 2 && refreshSymHook != null && IsHandleCreated)
        {
            try { BeginInvoke(refreshSymHook); } catch { }
        }
    }
}
