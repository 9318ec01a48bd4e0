/*
 * Builds the main window: the sidebar with the four page buttons and the licence badge, the four
 * pages (connect, share, troubleshoot, advanced with its three setting lists and the tools tab),
 * and the shared log card, and wires every control to its handler on the form or on MainView.
 * MainView holds the controls of the troubleshoot page, the tools tab and the log card, and the
 * symptom entries that the troubleshoot page shows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

internal partial class MainForm : Form {
    private sealed partial class MainView {
        // 증상 하나: 목록 제목, 안내문, 실행 버튼 글과 동작(없으면 버튼을 숨긴다)
        internal sealed class Sym {
            /// <summary>
            /// Title is the only part shown in the symptom list box, and S prepends it in brackets
            /// to Text. Each entry's position in syms is the row index that ShowSymptom and
            /// OnSymActionClick work with.
            /// </summary>
            public string Title, Text, ActionLabel;
            public Action Action;
        }

        /// <summary>
        /// Back-reference to the owning form: State reads its lvItems diagnosis rows and BuildSyms
        /// reads its lastTest.
        /// </summary>
        readonly MainForm form;
        internal Panel flow, cHelp, logCard;
        internal TabPage tp3;
        internal ToolTip toolTip = new ToolTip();
        internal List<Button> toolBtns = new List<Button>();
        internal List<Button> toolHeaders = new List<Button>();
        internal List<ToolGroups.Group> toolGroups;
        internal int toolGroupCount;
        internal HashSet<string> toolCollapsed = new HashSet<string>();
        /// <summary>
        /// Both delegates are assigned in the constructor. BuildUi hands refreshSym to the form as
        /// refreshSymHook, so form code can rebuild and redisplay the symptom text without calling
        /// into MainView directly.
        /// </summary>
        internal Action layoutTools, refreshSym;
        internal ListBox lbSym;
        internal RichTextBox rtSym;
        internal Button bSymAct;
        /// <summary>
        /// Rebuilt wholesale by refreshSym. BuildSyms always returns the same twelve titles in the
        /// same order, so the list box items, which are added only once, stay aligned with this
        /// array after a rebuild.
        /// </summary>
        internal Sym[] syms;

        /// <summary>
        /// Runs at the start of BuildUi, before any page is built, because BuildTroublePage reads
        /// syms to fill the list. At that point State may find no diagnosis rows and lastTest may
        /// be null, and both cases just contribute empty text.
        /// </summary>
        internal MainView(MainForm form) {
            this.form = form;
            layoutTools = LayoutToolButtons;
            // A refresh rebuilds the whole array first and then redraws. This way the status lines
            // and the last test result picked up by BuildSyms appear in the currently selected
            // entry.
            refreshSym = delegate { syms = BuildSyms(); ShowSymptom(); };
            syms = BuildSyms();
        }

        // 진단 목록의 현재 상태 한 줄씩 (✔ 정상 / ✖ 조치 필요 / • 참고)
        string State(params string[] ids) {
            // Builds one line per requested diagnosis id, keeping the order of the ids as given.
            List<string> lines = new List<string>();
            foreach (string id in ids) {
                ListViewItem li;
                // Ids with no row in lvItems are skipped. Rows whose third column reads "-" are
                // also skipped, so a symptom only quotes items that have a value to show.
                if (!form.lvItems.TryGetValue(id, out li) || li.SubItems[2].Text == "-") continue;
                // The mark comes from the row's text colour: ForestGreen gives ✔, Firebrick gives
                // ✖, and any other colour gives •. For example, a Firebrick row named "X" with
                // value "off" becomes "✖ X: off".
                string mark = li.ForeColor == Color.ForestGreen ? "✔ " : li.ForeColor == Color.Firebrick ? "✖ " : "• ";
                lines.Add(mark + li.Text + ": " + li.SubItems[2].Text);
            }
            // An empty string when no line qualifies, so callers can concatenate the result
            // unconditionally. Otherwise the lines are returned under a heading and end with a
            // blank line, which separates them from the guide text that follows.
            return lines.Count == 0 ? "" : "[이 PC 의 지금 상태]\n" + string.Join("\n", lines) + "\n\n";
        }

        Sym S(string title, string text, string actionLabel, Action action) {
            // The bracketed title is repeated inside Text, so the text copied by the copy-guide
            // button carries its own heading.
            return new Sym { Title = title, Text = "[" + title + "]\n" + text, ActionLabel = actionLabel, Action = action };
        }

        // 증상 목록. 진단 결과와 마지막 연결 점검을 다시 읽어 안내문에 넣는다.
        Sym[] BuildSyms() {
            // The last connection test can be null. In that case the test line is empty and the
            // entries that prepend it start directly with their status lines or guide text.
            TestSummary t = form.lastTest;
            // Produces a single line such as "[...] host → text" from t.Host and
            // SmbCodeText(t.Rc), followed by a blank line.
            string test = t == null ? "" : "[마지막 연결 점검] " + t.Host + " → " + SmbCodeText(t.Rc) + "\n\n";
            // The array order is the list order, and the first entry is the one selected when the
            // troubleshoot page is built. Each entry pairs a title and guide text with a button
            // caption and the handler that button runs.
            return new Sym[] {
                S("0x80070035 네트워크 경로를 찾을 수 없음",
                  test + "상대 PC 에 닿지 못했습니다.\n✖ 상대 PC 가 꺼져 있거나, 같은 공유기가 아니거나, 상대 PC 의 방화벽이 445 포트를 막고 있습니다.\n" +
                  "▶ [접속하기]에서 상대 PC 를 고르고 [연결 점검 (상세)]를 누르면 어느 단계에서 막히는지 알려 드립니다.\n▶ 상대 PC 에서는 [상대 PC 설정 안내]의 항목을 확인하세요.",
                  "접속하기 화면으로", GoHome),
                S("0x80070043 네트워크 이름을 찾을 수 없음",
                  test + State("provider", "bind", "svc4", "netbios") +
                  "상대 PC 에는 닿았지만 공유 이름을 찾지 못했거나, 이 PC 의 네트워크 공급자·바인딩 설정이 손상되었습니다.\n" +
                  "▶ [공유 이름] 칸에 상대 PC 의 공유 이름을 정확히 넣어 보세요.\n▶ 그래도 같으면 아래 버튼으로 이 PC 의 연결 설정(서비스·공급자 순서·바인딩·NetBIOS)을 복구한 뒤 재부팅하세요.",
                  "이 PC의 연결 설정 복구 적용", FixConnectionSettings),
                S("\\\\PC이름 으로는 안 열리고 IP 로만 열림",
                  State("netbios", "provider", "firewall") +
                  "이름 해석(NetBIOS/LLMNR)이나 네트워크 공급자 순서 문제입니다.\n▶ 급하면 \\\\IP주소\\공유이름 으로 여세요.\n▶ 아래 버튼으로 연결 설정을 복구한 뒤 재부팅하세요.",
                  "연결 설정 복구 적용", FixConnectionSettings),
                S("Windows 업데이트 후 공유 폴더가 안 열림",
                  test + State("sign", "guest", "smb1") +
                  "24H2 이후 Windows 는 게스트(비밀번호 없는) 접속을 막고 SMB 서명을 필수로 요구합니다.\n" +
                  "▶ [자동 복구 (이 PC)]는 먼저 접속을 시험하고, 필요한 설정만 하나씩 바꿔 가며 다시 시험합니다.",
                  "자동 복구 (이 PC)", GoUpdateRepair),
                S("NAS·복합기 등 구형 장치에 접속 안 됨",
                  State("smb1", "sign", "guest") +
                  "SMB 1.0 만 쓰는 구형 장치는 최신 Windows 에서 기본으로 막혀 있습니다.\n✖ SMB 1.0 과 게스트 접속은 보안을 낮춥니다. 믿을 수 있는 내부망에서만 쓰세요.",
                  "구형 장치 호환 설정 적용", FixLegacyDevices),
                S("오류 1326 · 1219 · 저장된 계정이 맞지 않음",
                  test + "저장된 자격 증명이 옛 비밀번호이거나, 같은 PC 에 다른 계정으로 이미 연결되어 있습니다.\n▶ 저장된 연결과 자격 증명을 정리한 뒤 [연결하기]로 다시 연결하세요.",
                  "저장된 연결 정리", OpenCreds),
                S("다른 PC 에서 이 PC 의 공유에 접속이 안 됨",
                  State("srvsvc", "firewall", "profile", "limitblank", "srvsign") +
                  "이 PC 가 공유를 제공하는 쪽이라면 Server 서비스, 방화벽, 네트워크 범주(개인), 빈 암호 계정 제한을 확인해야 합니다.\n▶ [공유 접속 진단 (이 PC)]이 이 PC 에서 직접 접속해 보고 원인을 알려 드립니다.",
                  "공유 접속 진단 (이 PC)", OpenShareDiag),
                S("새 PC 로 바꾼 뒤 공유가 사라짐",
                  "PC 교체·Windows 재설치로 공유 설정과 공유 계정이 사라졌습니다. 폴더는 그대로 있어도 공유는 다시 만들어야 합니다.\n" +
                  "▶ 같은 폴더를 [공유 폴더 만들기]로 다시 공유하고, [접속 코드 복사]로 다른 PC 에 전달하세요.",
                  "공유 폴더 만들기", OpenShareTool),
                S("공유 폴더가 읽기 전용 · 쓰기가 안 됨",
                  "공유를 '읽기'로 만들었거나 폴더 권한(NTFS)에 쓰기가 없습니다.\n▶ 공유를 '읽기+쓰기'로 다시 만들면 공유 권한과 폴더 권한을 함께 맞춥니다.",
                  "공유 다시 만들기", OpenShareTool),
                S("네트워크에서 PC 가 안 보임",
                  State("firewall", "profile", "netbios") +
                  "탐색기의 '네트워크'에 PC 가 안 보여도 주소로는 열 수 있습니다.\n▶ [네트워크 PC 찾기]는 같은 공유기의 주소를 직접 하나씩 확인해 PC 를 찾습니다.",
                  "네트워크 PC 찾기 화면으로", form.NavHome),
                S("인터넷이 안 됨",
                  State("inetcheck", "ipreset", "proxy", "hostscheck") +
                  "게이트웨이·DNS·프록시·hosts 파일 순서로 확인합니다.\n▶ [고급 설정 > 인터넷 복구]에서 진단하고 필요한 항목만 적용하세요.",
                  "인터넷 복구 화면으로", form.NavInternetRepair),
                S("프린터 공유 오류 0x0000011b · 0x00000709 · 0x00000bcb",
                  State("rpcpriv", "pnp", "defprn", "spooler", "spoolclear") +
                  "Windows 보안 업데이트 뒤 공유 프린터 연결이 막히는 오류입니다.\n▶ [고급 설정 > 프린터]에서 오류 번호에 맞는 버튼을 누르세요.",
                  "프린터 화면으로", form.NavPrinter),
            };
        }
    }

    // 메인 창의 모든 컨트롤을 만들고 이벤트를 연결한다. 생성자에서 LoadLicense 다음에 한 번 부른다.
    void BuildUi() {
        // The view must exist before the page builders run, because they store controls on it and
        // attach its handlers.
        view = new MainView(this);
        MainView v = view;
        // SuspendLayout here pairs with ResumeLayout near the end, so the many Add calls in
        // between do not trigger a layout pass each time.
        SuspendLayout();
        Font = Theme.Normal;
        BackColor = Theme.Bg;
        Size = new Size(1200, 830);

        // ── 왼쪽 메뉴 ──
        Panel side = new Panel { Dock = DockStyle.Left, Width = 200, BackColor = Theme.Navy };
        // Controls docked Fill are laid out after the docked side panel only when they sit in
        // front of it. That is why main is brought to the front after it is added, so it takes the
        // width left over by the 200-pixel sidebar.
        Controls.Add(side);
        side.Controls.Add(new Label { Text = "ShareMedic", Location = new Point(18, 20), AutoSize = true, Font = Theme.Title, ForeColor = Color.White });
        side.Controls.Add(new Label { Text = "공유 · 네트워크 · 프린터 응급처치", Location = new Point(20, 54), AutoSize = true, Font = Theme.Small, ForeColor = Theme.SideText });
        string[] navText = { "접속하기", "공유하기", "문제 해결", "고급 설정" };
        // Buttons are stacked 50 pixels apart from y 96. For example, k = 2 places "문제 해결" at y
        // 196 with a height of 46.
        for (int k = 0; k < 4; k++) {
            // Copies k into a fresh local variable so each Click closure captures its own page
            // number rather than the shared loop variable.
            int page = k;
            Button b = new Button { Text = "   " + navText[k], Location = new Point(0, 96 + k * 50), Size = new Size(200, 46),
                FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.Nav, Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
            b.FlatAppearance.BorderSize = 0;
            b.Click += delegate { Nav(page); };
            side.Controls.Add(b);
            navBtns[k] = b;
        }
        // A 5-pixel accent strip whose starting y and height match the first nav button.
        navBar = new Panel { Location = new Point(0, 96), Size = new Size(5, 46), BackColor = Theme.Accent };
        side.Controls.Add(navBar);
        lblEdition = new Label { Location = new Point(18, 320), Size = new Size(170, 36), Font = Theme.Small };
        side.Controls.Add(lblEdition);
        bLic = NewBtn(side, "라이선스", 18, 360, 164, 32, Theme.BtnPrimary);
        bLic.Click += OnLicenseClick;
        // links and linkActs are parallel arrays: entry k's text is paired with handler k.
        string[] links = { "gallabex.com", "오류 보고서 보내기", "정보" };
        EventHandler[] linkActs = { OnSiteClick, OnReportClick, OnAboutClick };
        for (int k = 0; k < links.Length; k++) {
            LinkLabel ll = new LinkLabel { Text = links[k], Location = new Point(18, 420 + k * 24), AutoSize = true, Font = Theme.Small,
                LinkColor = Theme.SideText, ActiveLinkColor = Color.White, LinkBehavior = LinkBehavior.HoverUnderline };
            // As with page above, the handler is copied per iteration so each link calls its own
            // action. The action is invoked with the LinkLabel as the sender.
            EventHandler act = linkActs[k];
            ll.LinkClicked += delegate { act(ll, EventArgs.Empty); };
            side.Controls.Add(ll);
        }

        // ── 오른쪽 내용 ──
        Panel main = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, AutoScroll = true };
        Controls.Add(main);
        main.BringToFront();
        // The page title and subtitle labels are created empty.
        lblPageTitle = NewLabel(main, "", 20, 12, 600, 34, Theme.Title);
        lblPageSub = NewLabel(main, "", 22, 48, 800, 20, Theme.Normal, Theme.Muted);
        // All four page panels share the same bounds (20,76, 960×446), so they overlap in the same
        // area of main.
        for (int k = 0; k < 4; k++) {
            pages[k] = new Panel { Location = new Point(20, 76), Size = new Size(960, 446), BackColor = Theme.Bg };
            main.Controls.Add(pages[k]);
        }
        // The connect page builder takes no view argument and reads the view field instead.
        BuildConnectPage(pages[0]);
        BuildSharePage(pages[1], v);
        BuildTroublePage(pages[2], v);
        BuildAdvancedPage(pages[3], v);

        // ── 작업 기록 ──
        v.logCard = new Panel { Location = new Point(20, 530), Size = new Size(960, 200), BackColor = Theme.Card };
        v.logCard.Paint += v.OnLogCardPaint;
        main.Controls.Add(v.logCard);
        logBox = new RichTextBox { Location = new Point(10, 10), Size = new Size(800, 180), ReadOnly = true, BackColor = Color.White,
            BorderStyle = BorderStyle.None, Font = Theme.Mono, WordWrap = true };
        v.logCard.Controls.Add(logBox);
        // Created hidden.
        bAbort = new Button { Text = "작업 중단", Location = new Point(820, 10), Size = new Size(130, 34), Visible = false };
        Theme.StyleButton(bAbort, Theme.BtnWarn);
        bAbort.Click += v.OnAbortClick;
        v.logCard.Controls.Add(bAbort);
        // AddBtn returns the new button, so the Click handler is attached in the same statement.
        AddBtn(v.logCard, "기록 지우기", 820, 112, 130).Click += v.OnClearLogClick;
        AddBtn(v.logCard, "기록 저장", 820, 152, 130).Click += v.OnSaveLogFileClick;

        // ── 창 이벤트 ──
        Activated += v.OnClipboardCheck;
        Shown += v.OnFormShown;
        // 시작 작업: 남은 요청 받기 규칙 정리, 온라인 라이선스 확인, 조용한 업데이트 확인, 재부팅 후 반영 확인(작업 스레드)
        Shown += delegate {
            // BeginInvoke queues this work on the UI message loop, so it runs after the Shown
            // handlers have returned.
            BeginInvoke((Action)delegate {
                CleanupPeerRule();
                StartOnlineCheck();
                CheckUpdate(false);
                // CheckAfterReboot runs on a background thread, so it does not block the UI.
                // Because the thread is marked as background, it also does not keep the process
                // alive when the window closes.
                new Thread(CheckAfterReboot) { IsBackground = true }.Start();
            });
        };
        refreshSymHook = v.refreshSym;
        // The licence UI is refreshed and page 0 (connect) is selected only after layout resumes,
        // when every control referenced by those calls already exists.
        ResumeLayout();
        RefreshLicenseUi();
        Nav(0);
    }

    void BuildConnectPage(Panel p) {
        MainView v = view;
        // The case bar sits above the cards, which start at y 48.
        MakeCaseBar(p, CaseText.ConnNewTab, CaseText.ConnOldTab, CaseText.ConnNewSteps, CaseText.ConnOldSteps);
        // Two 470-wide cards at x 0 and x 480 together fill the 960-pixel page width.
        Panel c = MakeCard(p, 0, 48, 470, 398, "연결할 공유");
        AddBtn(c, "접속 코드 붙여넣기", 14, 38, 200).Click += OnPasteCodeClick;
        bRecent = AddBtn(c, "최근 접속 ▼", 220, 38, 120);
        bRecent.Click += OnRecentClick;
        lblPick = NewLabel(c, "", 14, 76, 442, 18, Theme.Small, Theme.Muted);
        NewLabel(c, "상대 PC", 14, 100, 100, 20);
        txtTarget = NewBox(c, 110, 97, 200);
        txtTarget.TextChanged += OnTargetTextChanged;
        // Both radio buttons sit in the same card, so they are mutually exclusive and rbByIp
        // starts checked. CheckedChanged fires on both check and uncheck, so the single handler on
        // rbByName sees a switch in either direction.
        rbByIp = new RadioButton { Text = "IP로", Location = new Point(320, 97), Size = new Size(60, 24), Checked = true };
        rbByName = new RadioButton { Text = "이름으로", Location = new Point(380, 97), Size = new Size(84, 24) };
        rbByName.CheckedChanged += OnByNameChanged;
        c.Controls.Add(rbByIp); c.Controls.Add(rbByName);
        NewLabel(c, "공유 이름", 14, 130, 100, 20);
        txtShare = NewBox(c, 110, 127, 346);
        NewLabel(c, "계정", 14, 160, 100, 20);
        txtUser = NewBox(c, 110, 157, 346);
        NewLabel(c, "비밀번호", 14, 190, 100, 20);
        txtPass = NewBox(c, 110, 187, 346, true);
        bConnect = NewBtn(c, "연결하기", 14, 222, 140, 38, Theme.BtnPrimary);
        bConnect.Click += OnConnectClick;
        AddBtn(c, "연결 점검 (상세)", 160, 222, 146, 38).Click += v.OnTestClick;
        AddBtn(c, "공유 폴더 열기", 312, 222, 144, 38).Click += v.OnDriveClick;
        AddBtn(c, "상대 PC 설정 안내", 14, 266, 140).Click += v.OnGuideClick;
        AddBtn(c, "자동 복구 (이 PC)", 160, 266, 146).Click += v.OnUpdateRepairClick;
        AddBtn(c, "요청 보내기 (도움 요청)", 312, 266, 144).Click += v.OnPeerSendClick;
        rtStatus = new RichTextBox { Location = new Point(14, 308), Size = new Size(442, 80), ReadOnly = true, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        c.Controls.Add(rtStatus);

        Panel h = MakeCard(p, 480, 48, 470, 398, "네트워크의 PC");
        AddBtn(h, "네트워크 PC 찾기", 14, 38, 150).Click += OnScanClick;
        bRescan = AddBtn(h, "못 찾은 주소 다시 확인", 170, 38, 180);
        bRescan.Click += OnRescanMissedClick;
        // Starts disabled.
        bRescan.Enabled = false;
        lblScan = NewLabel(h, "같은 공유기의 PC 를 찾으려면 [네트워크 PC 찾기]를 누르세요.", 14, 78, 442, 20, Theme.Small, Theme.Muted);
        // Single-row selection with HideSelection off, so the chosen host stays highlighted when
        // focus moves to the text boxes. The five columns are added in the next statement.
        lvHosts = new ListView { Location = new Point(14, 102), Size = new Size(442, 286), View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false, MultiSelect = false };
        lvHosts.Columns.Add("IP", 100); lvHosts.Columns.Add("이름", 130); lvHosts.Columns.Add("Ping", 44); lvHosts.Columns.Add("445", 48); lvHosts.Columns.Add("종류", 116);
        lvHosts.SelectedIndexChanged += OnHostSelected;
        // Double-clicking a host row goes to ClickConnect.
        lvHosts.DoubleClick += ClickConnect;
        h.Controls.Add(lvHosts);
    }

    void BuildSharePage(Panel p, MainView v) {
        MakeCaseBar(p, CaseText.ShareNewTab, CaseText.ShareOldTab, CaseText.ShareNewSteps, CaseText.ShareOldSteps);
        Panel c = MakeCard(p, 0, 48, 470, 398, "이 PC 의 폴더 공유");
        // The circled numbers on the buttons match the numbered steps in the help card on the
        // right.
        NewBtn(c, "① 비밀번호로 공유 (권장)", 14, 38, 442, 40, Theme.BtnPrimary).Click += v.OnSharePasswordClick;
        NewLabel(c, CaseText.MakeNote, 14, 82, 442, 34, Theme.Small, Theme.Muted);
        AddBtn(c, "비밀번호 없이 공유 (Everyone)", 14, 118, 442, 30).Click += v.OnShareOpenClick;
        AddBtn(c, "② 접속 코드 복사", 14, 156, 220).Click += v.OnCopyShareCodeClick;
        chkIncludePw = new CheckBox { Text = "비밀번호 포함", Location = new Point(244, 162), Size = new Size(200, 24) };
        c.Controls.Add(chkIncludePw);
        AddBtn(c, "③ 접속 파일(.bat)", 14, 196, 142).Click += v.OnSaveAccessBatClick;
        AddBtn(c, "접속 정보 복사", 162, 196, 130).Click += v.OnCopyShareInfoClick;
        AddBtn(c, "④ 내 공유 목록 / IP 보기", 298, 196, 158).Click += v.OnListSharesClick;
        lblShareInfo = NewLabel(c, CaseText.NoShareYet, 14, 238, 442, 54, Theme.Small);
        AddBtn(c, "공유 해제하기", 14, 300, 142).Click += v.OnUnshareClick;
        AddBtn(c, "공유 접속 진단 (이 PC)", 162, 300, 294).Click += v.OnShareDiagClick;
        AddBtn(c, "요청 받기 켜기", 14, 344, 142).Click += v.OnPeerHostClick;
        AddBtn(c, "비밀번호 없는 접속 받기", 162, 344, 294).Click += v.OnPasswordlessHostClick;

        // cHelp must be assigned before the AddHelpStep calls, because those calls add their
        // controls to it.
        v.cHelp = MakeCard(p, 480, 48, 470, 398, "이렇게 연결됩니다");
        // The final argument is the step's y offset. The offsets step by 52 pixels (44, 96, 148),
        // leaving room below for lblHow at y 204.
        v.AddHelpStep("1", "이 PC (공유하는 쪽)", "[① 비밀번호로 공유]로 폴더를 공유합니다.", Theme.Accent, 44);
        v.AddHelpStep("2", "이 PC (공유하는 쪽)", "[② 접속 코드 복사]로 코드를 메신저에 붙여넣어 보냅니다.", Theme.Accent, 96);
        v.AddHelpStep("3", "접속하는 PC", "ShareMedic [접속 코드 붙여넣기] → [연결하기]", Theme.Ok, 148);
        // The initial text comes from ShareGuide.ModeOf(false, null).
        lblHow = NewLabel(v.cHelp, ShareGuide.HowToConnect(ShareGuide.ModeOf(false, null)), 14, 204, 442, 140, Theme.Small, Theme.Muted);
        AddBtn(v.cHelp, "다른 PC 에서 접속하는 방법", 14, 350, 220).Click += v.OnHowClick;
    }

    void BuildTroublePage(Panel p, MainView v) {
        // IntegralHeight is off so the list box keeps its exact 446-pixel height instead of
        // shrinking to whole rows.
        v.lbSym = new ListBox { Location = new Point(0, 0), Size = new Size(300, 446), Font = Theme.Normal, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
        // Titles are added in syms order, so the list's SelectedIndex doubles as an index into
        // syms.
        foreach (MainView.Sym s in v.syms) v.lbSym.Items.Add(s.Title);
        v.lbSym.SelectedIndexChanged += delegate { v.ShowSymptom(); };
        p.Controls.Add(v.lbSym);
        v.rtSym = new RichTextBox { Location = new Point(310, 0), Size = new Size(640, 396), ReadOnly = true, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        p.Controls.Add(v.rtSym);
        v.bSymAct = NewBtn(p, "", 310, 404, 300, 40, Theme.BtnPrimary);
        v.bSymAct.Click += v.OnSymActionClick;
        AddBtn(p, "안내문 복사", 620, 404, 160, 40).Click += v.OnCopyGuideClick;
        AddBtn(p, "다시 확인", 790, 404, 160, 40).Click += v.OnRefreshSymClick;
        // Setting the selection last fires SelectedIndexChanged only after rtSym and bSymAct exist
        // and the handler is attached, so the first entry is displayed straight away.
        v.lbSym.SelectedIndex = 0;
    }

    void BuildAdvancedPage(Panel p, MainView v) {
        // tp0 to tp2 are fields of the form, while tp3 (tools) is held by the view, because the
        // view's tool-layout handlers use it.
        tabAdv = new TabControl { Location = new Point(0, 0), Size = new Size(960, 446) };
        p.Controls.Add(tabAdv);
        tp0 = new TabPage("공유 설정 목록"); tp1 = new TabPage("인터넷 복구"); tp2 = new TabPage("프린터"); v.tp3 = new TabPage("도구");
        foreach (TabPage t in new[] { tp0, tp1, tp2, v.tp3 }) { t.BackColor = Theme.Bg; tabAdv.TabPages.Add(t); }
        // Shared y for the button row on each list tab. The lists are 338 pixels high, so the row
        // sits 14 pixels beneath them.
        int y = 352;
        // Each of the three lists is built by MakeList with its own index (0, 1, 2) and a height
        // of 338.
        MakeList(tp0, 0, 338);
        AddBtn(tp0, "진단", 6, y, 80).Click += OnDiagnoseShareClick;
        AddBtn(tp0, "기본 복구", 92, y, 110).Click += OnFixBaseClick;
        AddBtn(tp0, "업데이트 후 호환 설정", 208, y, 170).Click += OnFixCompatClick;
        AddBtn(tp0, "구형 장치 호환 설정", 384, y, 160).Click += OnFixLegacyClick;
        NewBtn(tp0, "선택 항목 적용", 550, y, 140, 34, Theme.BtnPrimary).Click += OnApplyShareCheckedClick;
        AddBtn(tp0, "전체 선택 / 해제", 696, y, 130).Click += OnToggleShareClick;
        MakeList(tp1, 1, 338);
        AddBtn(tp1, "진단", 6, y, 80).Click += OnDiagnoseInetClick;
        AddBtn(tp1, "인터넷 연결 일괄 복구", 92, y, 180).Click += OnFixInetClick;
        NewBtn(tp1, "선택 항목 적용", 278, y, 140, 34, Theme.BtnPrimary).Click += OnApplyInetCheckedClick;
        AddBtn(tp1, "전체 선택 / 해제", 424, y, 130).Click += OnToggleInetClick;
        MakeList(tp2, 2, 338);
        AddBtn(tp2, "진단", 6, y, 80).Click += OnDiagnosePrintClick;
        AddBtn(tp2, "0x0000011b 해결", 92, y, 140).Click += OnFix11bClick;
        AddBtn(tp2, "0x00000709 해결", 238, y, 140).Click += OnFix709Click;
        AddBtn(tp2, "0x00000bcb 해결", 384, y, 140).Click += OnFixBcbClick;
        AddBtn(tp2, "프린터 보안 설정 원복", 530, y, 170).Click += OnRestorePrinterSecurityClick;
        NewBtn(tp2, "선택 항목 적용", 706, y, 140, 34, Theme.BtnPrimary).Click += OnApplyPrintCheckedClick;

        // The scrollable container for the tool buttons. Its Resize handler and the tab's
        // VisibleChanged handler both hook the view's tool layout.
        v.flow = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg };
        v.flow.Resize += v.OnFlowResize;
        v.tp3.Controls.Add(v.flow);
        v.tp3.VisibleChanged += v.OnToolPageVisible;
        // ToolButton takes a caption and an optional description, which may be null. It returns
        // the new button so the handler can be attached inline.
        v.ToolButton("공유 폴더 만들기", "폴더를 골라 비밀번호 계정 또는 Everyone 으로 공유합니다").Click += v.OnShareToolClick;
        v.ToolButton("공유 해제하기", "이 PC 의 공유를 골라 해제합니다").Click += v.OnUnshareToolClick;
        v.ToolButton("내 공유 목록 / IP 보기", null).Click += v.OnListSharesToolClick;
        v.ToolButton("공유 접속 진단 (이 PC)", "이 PC 에서 자기 공유에 접속해 보고 원인을 알려 줍니다").Click += v.OnShareDiagToolClick;
        v.ToolButton("비밀번호 없는 공유 복구", "게스트(비밀번호 없는) 접속에 필요한 설정을 역할별로 맞춥니다").Click += v.OnPasswordlessClick;
        v.ToolButton("다른 PC 의 요청 받기", "15분 동안 다른 PC 의 ShareMedic 요청을 받습니다").Click += v.OnPeerHostToolClick;
        v.ToolButton("네트워크 드라이브 연결", null).Click += v.OnDriveToolClick;
        v.ToolButton("저장된 연결 정리", "저장된 자격 증명과 연결을 지웁니다").Click += v.OnCredsClick;
        v.ToolButton("자격 증명 관리자 열기", null).Click += v.OnCredentialManagerClick;
        v.ToolButton("내 계정 비밀번호 점검", "이 PC 계정의 비밀번호가 비어 있는지 확인합니다").Click += v.OnPwCheckClick;
        v.ToolButton("상대 PC 안내문 복사", "상대 PC 에 보낼 설정 요청 글을 복사합니다").Click += v.OnHostRequestClick;
        v.ToolButton("상대 ShareMedic 에 요청 보내기", null).Click += v.OnPeerSendToolClick;
        v.ToolButton("진단 리포트 저장", "진단 결과를 바탕화면에 텍스트로 저장합니다").Click += v.OnSaveReportClick;
        v.ToolButton("호환성 점검 보고서", null).Click += v.OnCompatReportClick;
        v.ToolButton("오류 보고서 보내기", null).Click += v.OnSendReportClick;
        v.ToolButton("오류 보고서 복사", null).Click += v.OnCopyErrorReportClick;
        v.ToolButton("로그 저장", null).Click += v.OnSaveLogClick;
        v.ToolButton("원래대로 되돌리기", "ShareMedic 이 바꾼 설정을 기록대로 되돌립니다").Click += v.OnUndoClick;
        v.ToolButton("SID 중복 검사 해제", null).Click += v.OnSidKirClick;
        v.ToolButton("완전 네트워크 초기화", "모든 네트워크 어댑터를 지우고 다시 설치합니다 (재부팅 필요)").Click += v.OnNetworkResetClick;
        v.ToolButton("재부팅", null).Click += v.OnRebootClick;
        v.ToolButton("네트워크 설정 열기", null).Click += v.OnNetworkSettingsClick;
        v.ToolButton("hosts 파일 열기", null).Click += v.OnHostsFileClick;
        v.ToolButton("백업 폴더 열기", null).Click += v.OnBackupFolderClick;
        v.ToolButton("이 USB 의 코드 확인", null).Click += v.OnUsbCodeClick;
        v.ToolButton("USB용 묶음 만들기", null).Click += v.OnUsbBundleClick;
        v.ToolButton("이 PC 활성화", null).Click += v.OnActivateClick;
        v.ToolButton("증표 직접 입력", null).Click += v.OnActivateManualClick;
        v.ToolButton("업데이트 확인", null).Click += v.OnCheckUpdateClick;
        v.ToolButton("웹에서 직접 받기", null).Click += v.OnManualDownloadClick;
    }
}
