/*
 * Holds shared colours and fonts and applies a flat button style across a form. StyleButton sets
 * colours for kinds 1 to 4 and a white default for any other value, and marks each button with the
 * Tag 'styled'. StyleTree walks a control tree recursively and infers a kind for each unmarked
 * button from its DialogResult, back colour and fore colour. It also switches Fixed3D text boxes
 * to a single border, and because of the mark it can be run again without restyling buttons.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>공통 색상/글꼴/버튼 스타일</summary>
internal static class Theme
{
    public static readonly Color Navy = Color.FromArgb(27, 38, 64);
    public static readonly Color NavyHover = Color.FromArgb(42, 58, 95);
    public static readonly Color Accent = Color.FromArgb(47, 111, 237);
    public static readonly Color AccentHover = Color.FromArgb(34, 92, 212);
    public static readonly Color Bg = Color.FromArgb(243, 245, 249);
    public static readonly Color Card = Color.White;
    public static readonly Color Border = Color.FromArgb(218, 224, 235);
    public static readonly Color Text = Color.FromArgb(31, 41, 55);
    public static readonly Color Muted = Color.FromArgb(107, 114, 128);
    public static readonly Color Ok = Color.FromArgb(30, 142, 62);
    public static readonly Color Warn = Color.FromArgb(217, 119, 6);
    public static readonly Color Bad = Color.FromArgb(198, 40, 40);
    public static readonly Color WarnBg = Color.FromArgb(255, 241, 222);
    public static readonly Color WarnBorder = Color.FromArgb(240, 190, 120);
    public static readonly Color OkBg = Color.FromArgb(226, 244, 232);
    public static readonly Color SideText = Color.FromArgb(190, 202, 228);
    public static readonly Color SideOk = Color.FromArgb(125, 220, 154);
    public static readonly Color SideWarn = Color.FromArgb(255, 186, 90);
    public static readonly Font Normal = new Font("맑은 고딕", 9f);
    public static readonly Font Bold = new Font("맑은 고딕", 9f, FontStyle.Bold);
    public static readonly Font Big = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
    public static readonly Font Title = new Font("맑은 고딕", 15f, FontStyle.Bold);
    public static readonly Font Small = new Font("맑은 고딕", 8.25f);
    public static readonly Font Nav = new Font("맑은 고딕", 11f, FontStyle.Bold);
    public static readonly Font Mono = new Font("Consolas", 9f);

    public static void StyleButton(Button b, int kind)
    {
        b.FlatStyle = FlatStyle.Flat; b.Cursor = Cursors.Hand; b.UseVisualStyleBackColor = false;
        // Kind 0 uses the Normal font and every other value uses Bold, including unknown kinds
        // that fall through to the white default colours.
        b.Font = kind == 0 ? Normal : Bold;
        Color fg, bd, hv;
        switch (kind) {
            case 1: b.BackColor = Accent; fg = Color.White; bd = Accent; hv = AccentHover; break;
            case 2: b.BackColor = WarnBg; fg = Color.FromArgb(150, 80, 0); bd = WarnBorder; hv = Color.FromArgb(255, 230, 200); break;
            case 3: b.BackColor = OkBg; fg = Color.FromArgb(20, 100, 45); bd = Color.FromArgb(150, 205, 170); hv = Color.FromArgb(210, 238, 220); break;
            case 4: b.BackColor = Color.White; fg = Bad; bd = Color.FromArgb(230, 170, 170); hv = Color.FromArgb(253, 238, 238); break;
            default: b.BackColor = Color.White; fg = Text; bd = Color.FromArgb(200, 208, 224); hv = Color.FromArgb(238, 243, 252); break;
        }
        // The 'styled' Tag is what StyleTree checks to skip this button later, and it overwrites
        // any Tag the button already had.
        b.ForeColor = fg; b.Tag = "styled";
        b.FlatAppearance.BorderColor = bd; b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.MouseOverBackColor = hv; b.FlatAppearance.MouseDownBackColor = hv;
    }

    /// <summary>
    /// A greenish colour (G above R and more than 5 above B) gives 3, a strong red with B under 235
    /// gives 2, and anything else gives 0. Example: 225,245,225 gives 3, while 225,240,255 gives 0.
    /// </summary>
    private static int DetectKind(Color c)
    {
        if (c.G > c.R && c.G > c.B + 5) return 3;
        if (c.R > 240 && c.B < 235) return 2;
        return 0;
    }
    public static void StyleTree(Control root)
    {
        foreach (Control c in root.Controls) {
            Button b = c as Button;
            if (b != null && !"styled".Equals(b.Tag)) {
                // OK buttons always get kind 1, and buttons with a non-default back colour go
                // through DetectKind. A DarkRed fore colour overrides both with kind 4.
                int kind = b.DialogResult == DialogResult.OK ? 1 :
                    ((b.BackColor != SystemColors.Control && b.BackColor != Color.White) ? DetectKind(b.BackColor) : 0);
                if (b.ForeColor == Color.DarkRed) kind = 4;
                StyleButton(b, kind);
            }
            TextBox tb = c as TextBox;
            if (tb != null && tb.BorderStyle == BorderStyle.Fixed3D) tb.BorderStyle = BorderStyle.FixedSingle;
            // Recursion reaches buttons and text boxes inside nested panels and group boxes.
            if (c.HasChildren) StyleTree(c);
        }
    }
}
