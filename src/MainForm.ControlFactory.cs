/*
 * Builds positioned WinForms controls, styles them through Theme and adds them to the given
 * parent. Every button is also appended to the form's buttons list. MakeCard yields a Card-colored
 * panel that draws a one-pixel Border outline on each paint and, when a title is given, a Big-font
 * label at its top left.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

partial class MainForm
{
    // 버튼 생성
    Button AddBtn(Control parent, string text, int x, int y, int w, int h = 34)
    {
        // AddBtn is NewBtn with style kind 0 and a default height of 34.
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
        // Each button made here lands in buttons, whatever parent it is placed on.
        buttons.Add(b);
        return b;
    }

    Label NewLabel(Control parent, string text, int x, int y, int w, int h, Font f = null, Color? c = null)
    {
        Label l = new Label();
        l.Text = text;
        l.Location = new Point(x, y);
        l.Size = new Size(w, h);
        // A null font or color falls back to Theme.Normal or Theme.Text.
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
            // The rectangle uses Width - 1 and Height - 1 so that its right and bottom edges fall
            // inside the panel's drawable area.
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

}
