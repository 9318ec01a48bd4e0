/*
 * Builds the license window from caller-supplied callbacks. Status, apply, remove and detail text
 * all come from outside; the dialog only lays out controls, calls back on clicks and colours the
 * result line by its first character. Theme holds the shared colours and fonts and paints buttons,
 * either directly by kind or by walking a control tree and inferring a kind from each unstyled
 * button's colours. ToolGroups sorts tool names into titled groups of indices, and ToolGrid turns
 * widths and counts into column, cell and row numbers for laying those groups out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// 라이선스 대화상자 — 현재 상태, 장치·USB 코드, 키 적용·파일에서 불러오기·삭제.
class LicenseDialog : DlgBase
{
    /// <summary>
    /// Public; the apply handler passes its whole multi-line text to apply unchanged, so any key
    /// extraction happens inside that callback.
    /// </summary>
    public TextBox TxtKey;
    /// <summary>
    /// Both labels are rewritten by the click handlers: lblStatus by calling status() again,
    /// lblResult with the text that apply or remove returns.
    /// </summary>
    Label lblStatus, lblResult;

    // apply(key, saveFile) → 결과 문장
    public LicenseDialog(Func<string> status, string deviceCode, Func<string, bool, string> apply, Func<string> remove, Action openSite,
                         bool saveFileByDefault = false, Func<string> lastDetail = null,
                         string usbCode = null, string usbInfo = "", Action makeUsb = null, Action<string> buyUsb = null,
                         Action pickUsb = null, Action buyPc = null) : base("라이선스", 640, 698)
    {
        // status is called here and again after every apply and remove, so it has to return the
        // current state on each call for the box to stay accurate.
        Controls.Add(new Label { Text = "현재 상태", Location = new Point(12, 10), AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
        lblStatus = new Label
        {
            Location = new Point(12, 32), Size = new Size(616, 168),
            BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, Padding = new Padding(6),
            Text = status()
        };
        Controls.Add(lblStatus);

        Controls.Add(new Label { Text = "이 PC의 장치 코드  (PC 1대용 라이선스를 신청할 때만 필요합니다)", Location = new Point(12, 210), AutoSize = true });
        TextBox dev = new TextBox { Text = deviceCode, ReadOnly = true, Location = new Point(12, 232), Size = new Size(300, 24) };
        Controls.Add(dev);
        Button bCopy = new Button { Text = "복사", Location = new Point(320, 230), Size = new Size(70, 28) };
        // Clipboard errors are swallowed, so a failed copy shows no message and the dialog stays
        // open.
        bCopy.Click += (s, e) => { try { Clipboard.SetText(deviceCode); } catch {} };
        Controls.Add(bCopy);
        // The buy-for-this-PC button exists only when a buyPc callback is given; with null the row
        // holds just the code box and the copy button.
        if (buyPc != null) {
            Button bBuyPc = new Button { Text = "이 PC로 구매하기", Location = new Point(398, 230), Size = new Size(230, 28) };
            Theme.StyleButton(bBuyPc, 0);
            bBuyPc.Click += (s, e) => buyPc();
            Controls.Add(bBuyPc);
        }

        // USB 코드 — 복사·구매 단추는 USB 코드가 있을 때만
        bool hasUsb = (usbCode != null);
        Controls.Add(new Label { Text = "이 USB의 코드  (USB 전용 라이선스·횟수권을 신청할 때 필요합니다)", Location = new Point(12, 266), AutoSize = true });
        // Without a USB code the box spans the full 616 width and turns red, because no copy or
        // buy buttons sit to its right; the text itself comes from UsbTool.LicUsbBox.
        TextBox usbBox = new TextBox { Text = UsbTool.LicUsbBox(usbCode, usbInfo), ReadOnly = true,
                                       Location = new Point(12, 288), Size = new Size(hasUsb ? 300 : 616, 24) };
        if (!hasUsb) usbBox.ForeColor = Color.Firebrick;
        Controls.Add(usbBox);
        if (hasUsb)
        {
            Button usbCopy = new Button { Text = "복사", Location = new Point(320, 286), Size = new Size(60, 28) };
            usbCopy.Click += (s, e) => { try { Clipboard.SetText(usbCode); } catch {} };
            Controls.Add(usbCopy);
            Button usbBuy = new Button { Text = "이 USB로 구매하기", Location = new Point(388, 286), Size = new Size(240, 28) };
            Theme.StyleButton(usbBuy, 1);
            // The button is added whenever a code exists, but buyUsb is optional; with a null
            // callback the click does nothing.
            usbBuy.Click += (s, e) => { if (buyUsb != null) buyUsb(usbCode); };
            Controls.Add(usbBuy);
        }

        Controls.Add(new Label { Text = UsbTool.LicUsbHint(hasUsb), Location = new Point(12, 316), Size = new Size(616, 20), ForeColor = Color.DimGray });

        // 대상 USB를 고르기 위한 단추.
        if (pickUsb != null)
        {
            // Label, width and style depend on hasUsb: 200 wide and plain when a code exists, 260
            // wide and accented when it does not.
            Button bPick = new Button { Text = hasUsb ? "다른 USB 고르기..." : "연결된 USB 고르기 · 구매하기...",
                                        Location = new Point(12, 340), Size = new Size(hasUsb ? 200 : 260, 30) };
            Theme.StyleButton(bPick, hasUsb ? 0 : 1);
            bPick.Click += (s, e) => pickUsb();
            Controls.Add(bPick);
        }

        if (makeUsb != null)
        {
            // X follows the pick button's width plus an 8 px gap (12+200+8 = 220, or 12+260+8 =
            // 280), so both buttons stay on one row in either case.
            Button bMake = new Button { Text = "USB용 묶음 만들기...", Location = new Point(hasUsb ? 220 : 280, 340), Size = new Size(200, 30) };
            Theme.StyleButton(bMake, 0);
            bMake.Click += (s, e) => makeUsb();
            Controls.Add(bMake);
        }

        // Everything below is positioned from y1: the key box at y1+22, the buttons at y1+154, the
        // result at y1+200 and the detail and close buttons at y1+272. Changing this one value
        // moves the whole section.
        int y1 = 384;
        Controls.Add(new Label { Text = "라이선스 키  ('SM1-' 로 시작하는 키 · 메일 전체를 붙여넣어도 키를 찾습니다)", Location = new Point(12, y1), AutoSize = true });
        TxtKey = new TextBox { Location = new Point(12, y1 + 22), Size = new Size(616, 96), Multiline = true, ScrollBars = ScrollBars.Vertical };
        Controls.Add(TxtKey);

        // The checkbox starts checked when saveFileByDefault is true, and its text then gains a
        // note saying so; apply receives its current state on every click.
        CheckBox chkFile = new CheckBox
        {
            Text = "exe와 같은 폴더에도 저장  (USB에 담아 여러 PC에서 쓸 때)" + (saveFileByDefault ? "  ← USB에서 실행 중이라 자동 선택됨" : ""),
            Location = new Point(12, y1 + 124), Size = new Size(616, 24), Checked = saveFileByDefault
        };
        Controls.Add(chkFile);

        Button bApply = new Button
        {
            Text = "키 적용", Location = new Point(12, y1 + 154), Size = new Size(110, 36),
            Font = new Font(Font, FontStyle.Bold), BackColor = Color.FromArgb(225, 245, 225)
        };
        Button bLoadFile = new Button { Text = "파일에서 불러오기...", Location = new Point(130, y1 + 154), Size = new Size(150, 36) };
        Button bRemove = new Button { Text = "라이선스 삭제", Location = new Point(288, y1 + 154), Size = new Size(120, 36) };
        Button bSite = new Button
        {
            Text = "gallabex.example에서 발급/구매", Location = new Point(416, y1 + 154), Size = new Size(212, 36),
            BackColor = Color.FromArgb(225, 240, 255)
        };
        Controls.Add(bApply);
        Controls.Add(bLoadFile);
        Controls.Add(bRemove);
        Controls.Add(bSite);

        // 라이선스가 거부됐을 때 '원인'을 자세히 보기.
        Button bDetail = new Button { Text = "자세히 보기 (원인 확인)", Location = new Point(12, y1 + 272), Size = new Size(190, 30),
                                      Visible = false, BackColor = Color.FromArgb(255, 240, 225) };
        Controls.Add(bDetail);
        // lastDetail is called again on every click, so the window shows the detail from the most
        // recent apply; null or empty detail shows a short notice instead of the text window.
        bDetail.Click += (s, e) =>
        {
            string txt = lastDetail != null ? lastDetail() : "";
            if (string.IsNullOrEmpty(txt)) { MessageBox.Show("표시할 자세한 내용이 없습니다.", "자세히 보기"); return; }
            using (TextDialog dlg = new TextDialog("키가 적용되지 않는 이유", 700, 480, null, null, null))
            {
                // The text is put into the box once the window is shown, and the caret is moved to
                // the start.
                dlg.Shown += (s2, e2) => { dlg.Box.Text = txt; dlg.Box.SelectionStart = 0; };
                dlg.ShowDialog(this);
            }
        };

        lblResult = new Label { Location = new Point(12, y1 + 200), Size = new Size(616, 66) };
        Controls.Add(lblResult);

        // Assigning CancelButton lets Esc close the dialog through this button.
        Button bClose = MakeButton("닫기", 528, y1 + 272, 100, DialogResult.Cancel);
        CancelButton = bClose;

        bApply.Click += (s, e) =>
        {
            string r = apply(TxtKey.Text, chkFile.Checked);
            lblResult.Text = r;
            // The first character of the result picks the colour: "✔" gives green, "⚠" gives
            // orange and anything else gives red, so an empty result shows red.
            lblResult.ForeColor = r.StartsWith("✔") ? Color.ForestGreen : (r.StartsWith("⚠") ? Color.DarkOrange : Color.Firebrick);
            lblStatus.Text = status();
            // 거부됐고 자세한 내용이 있을 때만 '자세히 보기'를 보여 줍니다.
            string d = lastDetail != null ? lastDetail() : null;
            // Only a "✔" result hides the detail button, so a "⚠" result that has detail text
            // still shows it.
            bDetail.Visible = (!r.StartsWith("✔") && !string.IsNullOrEmpty(d));
        };
        bLoadFile.Click += (s, e) =>
        {
            using (OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = "라이선스 파일 (*.lic;*.txt)|*.lic;*.txt|모든 파일|*.*",
                Title = "라이선스 파일 선택"
            })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        // 연 파일이 라이선스인지 먼저 확인합니다.
                        string txt = System.IO.File.ReadAllText(dlg.FileName, System.Text.Encoding.UTF8).Trim();
                        // Text over 20000 characters (counted after Trim) is refused without
                        // parsing. Text containing "SM1-" anywhere is accepted. Otherwise
                        // Lic.Explain's answer becomes the error, and a null answer also lets the
                        // text through.
                        string why = txt.Length > 20000 ? "파일이 너무 큽니다. 라이선스 파일(.lic)이 맞는지 확인하세요."
                                   : (txt.Contains("SM1-") ? null : Lic.Explain(txt));
                        // Acceptance only replaces whatever was typed in the key box; nothing is
                        // applied until 키 적용 is pressed, and lblResult keeps its previous text.
                        if (why != null)
                        {
                            lblResult.ForeColor = Color.Firebrick;
                            lblResult.Text = "✖ " + why;
                        }
                        else TxtKey.Text = txt;
                    }
                    catch (Exception ex)
                    {
                        // Any exception from reading or checking the file ends up here and is
                        // shown with its message in red.
                        lblResult.ForeColor = Color.Firebrick;
                        lblResult.Text = "✖ 파일을 읽을 수 없습니다: " + ex.Message;
                    }
                }
            }
        };
        bRemove.Click += (s, e) =>
        {
            // Declining the prompt returns before remove is called, leaving the status and result
            // labels untouched.
            if (MessageBox.Show("저장된 라이선스를 삭제합니다. (무료판으로 돌아갑니다)\n\n계속할까요?",
                "라이선스 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            lblResult.Text = remove();
            // Unlike apply's result, the remove text is always grey, whatever it says.
            lblResult.ForeColor = Color.DimGray;
            lblStatus.Text = status();
        };
        bSite.Click += (s, e) => openSite();
    }
}

// 앱 공용 화면 규칙 — 색·글꼴·단추 모양.
static class Theme
{
    /// <summary>
    /// Both outputs are always assigned: kinds 0 and 1 get their own pairs, and every other value,
    /// including negative ones, gets the third pair.
    /// </summary>
    public static void PillColors(int kind, out Color back, out Color fore)
    {
        if (kind == 0) { back = Color.FromArgb(230, 239, 255); fore = Color.FromArgb(29, 79, 184); }
        else if (kind == 1) { back = Color.FromArgb(227, 246, 232); fore = Color.FromArgb(23, 105, 59); }
        else { back = Color.FromArgb(255, 241, 222); fore = Color.FromArgb(194, 85, 8); }
    }

    /// <summary>
    /// StyleButton reads Accent, AccentHover, WarnBg, WarnBorder, OkBg, Bad and Text from these
    /// shared read-only colours.
    /// </summary>
    public static readonly Color Navy = Color.FromArgb(27, 38, 64);          // 남색
    public static readonly Color NavyHover = Color.FromArgb(42, 58, 95);
    public static readonly Color Accent = Color.FromArgb(47, 111, 237);      // 강조색(파랑)
    public static readonly Color AccentHover = Color.FromArgb(34, 92, 212);
    public static readonly Color Bg = Color.FromArgb(243, 245, 249);         // 창 바탕
    public static readonly Color Card = Color.White;                          // 카드 면
    public static readonly Color Border = Color.FromArgb(218, 224, 235);     // 선
    public static readonly Color Text = Color.FromArgb(31, 41, 55);
    public static readonly Color Muted = Color.FromArgb(107, 114, 128);
    public static readonly Color Ok = Color.FromArgb(30, 142, 62);
    public static readonly Color Warn = Color.FromArgb(217, 119, 6);
    public static readonly Color Bad = Color.FromArgb(198, 40, 40);
    public static readonly Color WarnBg = Color.FromArgb(255, 241, 222);     // 경고 칸 바탕
    public static readonly Color WarnBorder = Color.FromArgb(240, 190, 120);
    public static readonly Color OkBg = Color.FromArgb(226, 244, 232);
    public static readonly Color SideText = Color.FromArgb(190, 202, 228);
    public static readonly Color SideOk = Color.FromArgb(125, 220, 154);
    public static readonly Color SideWarn = Color.FromArgb(255, 186, 90);

    /// <summary>
    /// Each font is created once and shared by every control it is assigned to; StyleButton reuses
    /// Normal, Bold and, for kind 5, Big.
    /// </summary>
    public static readonly Font Normal = new Font("맑은 고딕", 9f);
    public static readonly Font Bold = new Font("맑은 고딕", 9f, FontStyle.Bold);
    public static readonly Font Big = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
    public static readonly Font Title = new Font("맑은 고딕", 15f, FontStyle.Bold);
    public static readonly Font Small = new Font("맑은 고딕", 8.25f);
    public static readonly Font Nav = new Font("맑은 고딕", 11f, FontStyle.Bold);
    public static readonly Font Mono = new Font("Consolas", 9f);

    public const int BtnPrimary = 1, BtnWarn = 2;

    // kind: 0 보통(흰 바탕·회색 테두리) 1 강조(파랑) 2 경고(주황) 3 성공(초록) 4 위험(빨강) 5 진한 주황(큰 글씨)
    public static void StyleButton(Button b, int kind)
    {
        // In WinForms, BackColor and the FlatAppearance colours take effect only with the flat
        // style and with UseVisualStyleBackColor turned off.
        b.FlatStyle = FlatStyle.Flat;
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
        // Kind 0 gets Normal, kind 5 gets Big, and every other value gets Bold; an
        // unknown kind such as 6 therefore gets the default colours but bold text.
        b.Font = kind == 0 ? Normal : (kind == 5 ? Big : Bold);
        Color back, fore, border, hover;
        switch (kind)
        {
            case 1: // 강조
                back = Accent; fore = Color.White; border = Accent; hover = AccentHover; break;
            case 2: // 경고
                back = WarnBg; fore = Color.FromArgb(150, 80, 0); border = WarnBorder; hover = Color.FromArgb(255, 230, 200); break;
            case 3: // 성공
                back = OkBg; fore = Color.FromArgb(20, 100, 45); border = Color.FromArgb(150, 205, 170); hover = Color.FromArgb(210, 238, 220); break;
            case 4: // 위험 — 흰 바탕에 빨간 글씨
                back = Color.White; fore = Bad; border = Color.FromArgb(230, 170, 170); hover = Color.FromArgb(253, 238, 238); break;
            case 5: // 진한 주황 바탕에 흰 글씨
                back = Color.FromArgb(217, 72, 15); fore = Color.White; border = Color.FromArgb(166, 50, 8); hover = Color.FromArgb(240, 98, 30); break;
            default: // 보통
                back = Color.White; fore = Text; border = Color.FromArgb(200, 208, 224); hover = Color.FromArgb(238, 243, 252); break;
        }
        b.BackColor = back;
        b.ForeColor = fore;
        // Any Tag value the button already had is replaced.
        b.Tag = "styled"; // StyleTree가 다시 칠하지 않도록 표시
        b.FlatAppearance.BorderColor = border;
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.MouseOverBackColor = hover;
        // The same shade is used for hover and for press, so a pressed button looks the same as a
        // hovered one.
        b.FlatAppearance.MouseDownBackColor = hover;
    }

    /// <summary>
    /// Examples using the LicenseDialog backgrounds: (225,245,225) has G 245 above R 225 and above
    /// B+5 = 230, so it gives 3. (255,240,225) fails the green test, but R 255 &gt; 240 and B 225
    /// &lt; 235, so it gives 2. (225,240,255) fails both tests and gives 0.
    /// </summary>
    static int DetectKind(Color c)
    {
        if (c.G > c.R && c.G > c.B + 5) return 3;              // 초록
        if (c.R > 240 && c.B < 235) return 2;                  // 주황
        return 0;                                               // 보통
    }

    // 아직 꾸미지 않은 단추와 글 상자를 하위 컨트롤까지 한꺼번에 꾸밉니다.
    public static void StyleTree(Control root)
    {
        // Only direct children are visited here; the HasChildren recursion below reaches controls
        // inside panels and other containers.
        foreach (Control c in root.Controls)
        {
            Button b = c as Button;
            if (b != null && !"styled".Equals(b.Tag))
            {
                // An OK dialog button always becomes accent. Otherwise a background other than
                // SystemColors.Control or White is classified by DetectKind, and either of those
                // two gives plain. DarkRed text then overrides everything with kind 4.
                int kind = b.DialogResult == DialogResult.OK ? 1
                         : (b.BackColor != System.Drawing.SystemColors.Control && b.BackColor != Color.White ? DetectKind(b.BackColor) : 0);
                if (b.ForeColor == Color.DarkRed) kind = 4;
                StyleButton(b, kind);
            }
            TextBox t = c as TextBox;
            // Only Fixed3D borders are changed; boxes with BorderStyle.None keep it.
            if (t != null && t.BorderStyle == BorderStyle.Fixed3D) t.BorderStyle = BorderStyle.FixedSingle;
            if (c.HasChildren) StyleTree(c);
        }
    }
}

// '도구' 화면의 단추 배치 계산 — 화면을 그리지 않고 수치만 계산합니다.
static class ToolGrid
{
    // 사용할 수 있는 폭에서 열 수(1 ~ maxCols).
    public static int Columns(int availableWidth, int minButtonWidth, int gap, int maxCols)
    {
        // A non-positive minimum width is treated as 1 so the division below cannot be by zero.
        // Example: Columns(500, 150, 10, 4) gives cell 160, and 500/160 = 3 columns; a width of
        // 100 gives 0, which is raised to 1.
        if (minButtonWidth <= 0) minButtonWidth = 1;
        int cell = minButtonWidth + gap;
        int cols = availableWidth / cell;
        if (cols < 1) cols = 1;
        if (cols > maxCols) cols = maxCols;
        return cols;
    }

    // 칸 너비 — 남는 폭을 앞쪽 칸부터 1씩 나눕니다. 전체 폭은 그대로입니다.
    public static int[] CellWidths(int availableWidth, int cols)
    {
        // Example: 500 across 3 columns gives each 166 and rem 2, so the widths are [167,167,166],
        // which sum to 500.
        if (cols < 1) cols = 1;
        int[] w = new int[cols];
        int each = availableWidth / cols;
        int rem = availableWidth - each * cols;
        for (int i = 0; i < cols; i++) w[i] = each + (i < rem ? 1 : 0);
        return w;
    }

    // 필요한 줄 수
    public static int Rows(int buttonCount, int cols)
    {
        // Ceiling division: 7 buttons in 3 columns gives (7+2)/3 = 3 rows, 0 buttons gives 0 rows,
        // and a non-positive column count gives 0.
        if (cols <= 0) return 0;
        return (buttonCount + cols - 1) / cols;
    }

    /// <summary>
    /// Only rows times rowHeight; headers and gaps between groups are not included.
    /// </summary>
    public static int NeededHeight(int buttonCount, int cols, int rowHeight)
    {
        return Rows(buttonCount, cols) * rowHeight;
    }

    // 글이 칸 안에서 두 줄을 넘는지(글자 폭으로 어림).
    public static bool TooLongForTwoLines(string text, int cellWidth, int charWidth, int padding)
    {
        // Example: cell 120, padding 20 and char width 12 give inner 100 and 8 characters per
        // line, so more than 16 characters counts as too long. A null text counts as 0 characters,
        // and an inner width narrower than one character is always too long.
        int inner = cellWidth - padding;
        if (inner < charWidth) return true;
        int perLine = inner / charWidth;
        if (perLine < 1) return true;
        int n = (text != null) ? text.Length : 0;
        return (n > perLine * 2);
    }
}

// '도구' 목록을 여섯 개 묶음으로 묶습니다.
// 묶음의 순서·묶음마다의 도구·묶음의 이름은 이 곳 한 곳에만 둡니다.
// 같은 도구가 둘 이상 묶음에 들어가지 않도록 맨 앞 묶음을 먼저 채웁니다.
static class ToolGroups
{
    /// <summary>
    /// Title of the catch-all group that Arrange adds last for unmatched names.
    /// </summary>
    public const string Other = "기타";

    /// <summary>
    /// Items hold indices into the names list passed to Arrange, not positions in Table.
    /// </summary>
    public class Group
    {
        public string Title = "";
        public List<int> Items = new List<int>(); // names 안의 번호
    }

    /// <summary>
    /// Titles[g] labels Table[g], so both arrays must keep the same order, and Titles needs at
    /// least as many entries as Table.
    /// </summary>
    public static readonly string[] Titles = new string[]
    {
        "공유 만들기 · 관리", "연결 · 계정", "진단 · 보고서", "복구 · 초기화", "Windows 설정 열기", "라이선스 · 업데이트"
    };

    /// <summary>
    /// Entries are matched against tool names by exact string equality, including inner spaces.
    /// </summary>
    public static readonly string[][] Table = new string[][]
    {
        new string[] { "공유 폴더 만들기", "공유 해제하기", "내 공유 목록 / IP 보기", "공유 접속 진단 (이 PC)", "비밀번호 없는 공유 복구", "다른 PC 의 요청 받기" },
        new string[] { "네트워크 드라이브 연결", "저장된 연결 정리", "자격 증명 관리자 열기", "내 계정 비밀번호 점검", "상대 PC 안내문 복사", "상대 ShareMedic 에 요청 보내기" },
        new string[] { "진단 리포트 저장", "호환성 점검 보고서", "오류 보고서 보내기", "오류 보고서 복사", "로그 저장" },
        new string[] { "원래대로 되돌리기", "SID 중복 검사 해제", "완전 네트워크 초기화", "재부팅" },
        new string[] { "네트워크 설정 열기", "hosts 파일 열기", "백업 폴더 열기" },
        new string[] { "이 USB 의 코드 확인", "USB용 묶음 만들기", "이 PC 활성화", "증표 직접 입력", "업데이트 확인", "웹에서 직접 받기" },
    };

    // names: 도구 이름 목록. 어느 묶음에도 없는 도구는 '기타' 묶음에 듭니다.
    public static List<Group> Arrange(IList<string> names)
    {
        // Each wanted name claims the first unused index with exactly that name, and used stops an
        // index from landing in two groups. Group order and item order follow Table, not names.
        // Groups with no matches are dropped, so result positions need not match Table rows. A
        // duplicate name in names goes to 기타 unless Table lists it twice.
        List<Group> r = new List<Group>();
        HashSet<int> used = new HashSet<int>();
        for (int g = 0; g < Table.Length; g++)
        {
            Group gr = new Group();
            gr.Title = Titles[g];
            foreach (string want in Table[g])
            {
                int idx = -1;
                for (int i = 0; i < names.Count; i++)
                {
                    if (!used.Contains(i) && names[i] == want) { idx = i; break; }
                }
                if (idx >= 0) { gr.Items.Add(idx); used.Add(idx); }
            }
            if (gr.Items.Count > 0) r.Add(gr);
        }
        Group rest = new Group();
        rest.Title = Other;
        // Leftover tools keep their original order from names.
        for (int i = 0; i < names.Count; i++) if (!used.Contains(i)) rest.Items.Add(i);
        if (rest.Items.Count > 0) r.Add(rest);
        return r;
    }

    /// <summary>
    /// Example: a collapsed group titled "진단 · 보고서" with 5 items gives "▶  진단 · 보고서  (5)".
    /// </summary>
    public static string HeaderText(Group g, bool collapsed)
    {
        return (collapsed ? "▶  " : "▼  ") + g.Title + "  (" + g.Items.Count + ")";
    }
}
