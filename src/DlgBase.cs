/*
 * The base of every dialog: a fixed-size window of the given client size, centred on its owner,
 * in the app's font and colours. MakeButton places a button that closes the dialog with its
 * DialogResult; the buttons and boxes that a dialog leaves unstyled are painted by
 * Theme.StyleTree when it loads.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal class DlgBase : Form
{
    public DlgBase(string title, int width, int height)
    {
        Text = title;
        ClientSize = new Size(width, height);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        Font = Theme.Normal;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
    }

    protected Button MakeButton(string text, int x, int y, int w, DialogResult result)
    {
        Button b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, 34), DialogResult = result };
        Controls.Add(b);
        return b;
    }

    protected override void OnLoad(EventArgs e)
    {
        Theme.StyleTree(this);
        base.OnLoad(e);
    }
}
