/*
 * Builds the modal dialogs the tool shows. Each one collects a choice from the user in public
 * fields or properties, closes with a DialogResult, and leaves the action to the caller.
 * PasswordlessDialog asks the planFor callback for a fresh plan whenever the role radio changes,
 * and sets its text and buttons from that plan. PeerHostDialog redraws a countdown once a second
 * while requests are being received. PeerSendDialog checks its input in FormClosing before it lets
 * an OK close go through. ShareResultDialog reports its action buttons through an event instead of
 * closing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>이 PC 의 역할로 설정을 걸러서 보여 주고 적용합니다.</summary>
class PasswordlessDialog : DlgBase
{
    /// <summary>
    /// Callback that turns a role string ("host", "client" or "both") into the plan shown and
    /// applied; it is called again on every role change.
    /// </summary>
    readonly Func<string, PasswordlessPlan.Plan> planFor;
    /// <summary>
    /// Plan for the currently picked role; Pick replaces it, so Current always matches Role.
    /// </summary>
    PasswordlessPlan.Plan current;
    /// <summary>
    /// Starts as "client" because the client radio starts checked; Pick overwrites it.
    /// </summary>
    public string Role = "client";
    /// <summary>
    /// Apply and OpenGuest are the caller's only way to tell which button closed the dialog,
    /// because both buttons close with DialogResult.OK.
    /// </summary>
    public bool Apply;
    public bool OpenGuest;

    readonly RichTextBox box = new RichTextBox();
    readonly Button bApply = new Button();
    readonly Button bGuest = new Button();
    Label bandLabel;

    public PasswordlessDialog(string header, Func<string, PasswordlessPlan.Plan> planFor, string initialRole = null)
        : base("비밀번호 없는 공유 복구", 720, 600)
    {
        this.planFor = planFor;

        Panel band = new Panel { Location = new Point(0, 0), Size = new Size(720, 74), BackColor = Color.FromArgb(232, 240, 250) };
        bandLabel = new Label { Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(21, 67, 130), Location = new Point(16, 10), Size = new Size(690, 56), BackColor = Color.Transparent };
        band.Controls.Add(bandLabel);
        Controls.Add(band);

        Controls.Add(new Label { Text = header, Location = new Point(16, 84), Size = new Size(690, 20), ForeColor = Color.DimGray });

        Controls.Add(new Label { Text = "이 PC 의 역할을 고르세요", Location = new Point(16, 110), AutoSize = true,
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold) });
        RadioButton rHost = new RadioButton { Text = "이 PC 가 공유 폴더를 제공한다 (다른 PC 들이 이 PC 에 접속)", Location = new Point(24, 134), Size = new Size(680, 22) };
        RadioButton rClient = new RadioButton { Text = "이 PC 가 다른 PC(Windows 10 등)/NAS 의 공유에 접속한다   ← 25H2 인 이 PC 에서 접속이 안 될 때", Location = new Point(24, 158), Size = new Size(680, 22), Checked = true };
        RadioButton rBoth = new RadioButton { Text = "둘 다", Location = new Point(24, 182), Size = new Size(680, 22) };
        // Each handler acts only on the radio that became checked, so one role switch runs Pick
        // once even though two radios raise CheckedChanged.
        rHost.CheckedChanged += (s, e) => { if (rHost.Checked) Pick("host"); };
        rClient.CheckedChanged += (s, e) => { if (rClient.Checked) Pick("client"); };
        rBoth.CheckedChanged += (s, e) => { if (rBoth.Checked) Pick("both"); };
        Controls.Add(rHost); Controls.Add(rClient); Controls.Add(rBoth);

        box.Location = new Point(16, 212);
        box.Size = new Size(688, 296);
        box.ReadOnly = true;
        box.BackColor = Color.White;
        box.BorderStyle = BorderStyle.FixedSingle;
        box.Font = new Font("맑은 고딕", 9.5f);
        Controls.Add(box);

        bApply.Text = "이 설정 적용";
        bApply.Location = new Point(16, 520); bApply.Size = new Size(170, 38);
        // The caller applies current.ItemIds; the button is disabled when that list is empty.
        bApply.Click += (s, e) => { Apply = true; DialogResult = DialogResult.OK; Close(); };

        Button bClose = new Button { Text = "닫기", Location = new Point(604, 520), Size = new Size(100, 38), DialogResult = DialogResult.Cancel };

        bGuest.Text = "게스트 접속 허용 (한 번에)";
        bGuest.Location = new Point(196, 520); bGuest.Size = new Size(250, 38);
        Theme.StyleButton(bGuest, Theme.BtnWarn);
        // Leaves Apply false, so the caller can tell a guest-access request apart from an apply
        // request.
        bGuest.Click += (s, e) => { OpenGuest = true; DialogResult = DialogResult.OK; Close(); };

        Controls.Add(bApply); Controls.Add(bGuest); Controls.Add(bClose);
        CancelButton = bClose;

        // rClient is made Checked in its initializer before the handlers are attached, so no event
        // fires for it and Pick("client") has to be called directly. Any initialRole other than
        // "host" starts as client. Setting rHost fires its handler, which calls Pick("host").
        if (initialRole == "host") rHost.Checked = true; else Pick("client");
    }

    public PasswordlessPlan.Plan Current { get { return current; } }

    void Pick(string role)
    {
        Role = role;
        // The plan is rebuilt on every switch rather than cached, so each role gets a plan that
        // planFor computes at that moment.
        current = planFor(role);
        // Any role that is neither "host" nor "client" falls through to the banner for both roles.
        bandLabel.Text = role == "host"
            ? "🛈  이 PC 가 공유 폴더를 제공할 때 (다른 PC 들이 이 PC 에 접속)\n이 PC 한 대만 바꾸면 됩니다. 접속하는 다른 PC 의 설정은 바꾸지 않습니다."
            : role == "client"
            ? "🛈  이 PC 가 다른 PC(Windows 10 등)의 공유에 접속할 때\n공유하는 PC 는 바꾸지 않습니다. 오류 번호로 이 PC 와 공유하는 PC 중 어디가 막았는지 가립니다."
            : "🛈  공유도 제공하고 접속도 할 때\n공유 제공은 이 PC 한 대, 접속은 Windows 11 24H2 이상인 PC 마다 한 번씩 필요합니다.";
        box.Text = PasswordlessPlan.Text(current);
        // The count is shown in the label, so 3 items read as applying 3 settings; with 0 items
        // the button is disabled and says there is nothing to apply.
        bApply.Enabled = current.ItemIds.Count > 0;
        bApply.Text = current.ItemIds.Count > 0 ? ("이 설정 " + current.ItemIds.Count + "개 적용") : "적용할 설정 없음";
        // Guest access concerns incoming connections, so the button is hidden for the client role.
        // It stays visible but disabled for host or both unless the plan reports a refusal or a
        // disabled guest account.
        bGuest.Visible = role != "client";
        // 접속을 받는 역할일 때만 켜진다 — 바꾸기 전에도 허용돼 있다면 켜지 않는다
        bGuest.Enabled = role != "client" && (current.HostRefused || current.GuestAccountOff);
    }
}




/// <summary>다른 PC 의 접속 요청을 받는 동안 떠 있는 창입니다. 받는 동안 창을 닫아도 받기는 계속됩니다.</summary>
class PeerHostDialog : DlgBase
{
    public bool StartRequested;
    public bool StopRequested;
    /// <summary>
    /// Deadline for receiving, supplied by the caller; the dialog only counts down to it and never
    /// stops anything itself.
    /// </summary>
    readonly DateTime until;
    readonly Label lblTime = new Label();
    /// <summary>
    /// A Windows Forms timer, so Tick runs on the UI thread and can update lblTime directly.
    /// </summary>
    readonly Timer tick = new Timer { Interval = 1000 };

    /// <summary>
    /// The running layout has code, address and status rows and gets a taller window (580 versus
    /// 490).
    /// </summary>
    public PeerHostDialog(bool running, string code, DateTime until, string addrs, string status = "")
        : base("다른 PC 의 요청 받기", 560, running ? 580 : 490)
    {
        this.until = until;

        Panel band = new Panel { Location = new Point(0, 0), Size = new Size(560, 74), BackColor = Color.FromArgb(232, 240, 250) };
        band.Controls.Add(new Label
        {
            Text = "ShareMedic 끼리 도움 주고받기  (받는 PC = 공유폴더가 있는 PC 에서)\n" +
                   "공유폴더 접속 PC 가 보낸 '접속이 안 돼요' 요청을 받아 알려 줍니다. 요청만으로는 아무것도 바뀌지 않습니다.",
            Font = new Font("맑은 고딕", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(21, 67, 130),
            Location = new Point(16, 10), Size = new Size(530, 56), BackColor = Color.Transparent
        });
        Controls.Add(band);

        int y = 90;
        if (running)
        {
            Controls.Add(new Label { Text = "연결 코드", Location = new Point(20, y), AutoSize = true, Font = new Font("맑은 고딕", 10f, FontStyle.Bold) });
            // A six-character code is split for reading, so "123456" shows as "123 456"; any other
            // length is shown unchanged.
            Controls.Add(new Label
            {
                Text = code.Length == 6 ? code.Substring(0, 3) + " " + code.Substring(3) : code,
                Font = new Font("맑은 고딕", 32f, FontStyle.Bold), ForeColor = Color.FromArgb(21, 67, 130),
                Location = new Point(20, y + 22), Size = new Size(320, 60)
            });
            lblTime.Location = new Point(360, y + 40); lblTime.Size = new Size(190, 24);
            lblTime.Font = new Font("맑은 고딕", 10f, FontStyle.Bold);
            Controls.Add(lblTime);

            y += 96;
            Controls.Add(new Label { Text = "이 PC 의 주소: " + addrs, Location = new Point(20, y), Size = new Size(520, 22) });
            y += 30;
            Controls.Add(new Label { Text = PeerText.HostSteps(addrs), Location = new Point(20, y), Size = new Size(520, 176), ForeColor = Color.FromArgb(55, 65, 81) });
            Controls.Add(new Label
            {
                Text = status, Location = new Point(20, y + 180), Size = new Size(520, 84),
                ForeColor = Color.FromArgb(31, 41, 55), BackColor = Color.FromArgb(243, 244, 246)
            });
            // Closes with OK and sets StopRequested; stopping is done by the caller.
            Button bStop = MakeButton("받기 중지", 20, 502, 130, DialogResult.OK);
            bStop.Click += (s, e) => { StopRequested = true; };
            // Cancel leaves both flags false, so closing the window does not end receiving.
            MakeButton("닫기 (계속 받기)", 400, 502, 140, DialogResult.Cancel);
            // Called once before the timer starts so the label isn't blank for the first second.
            UpdateTime();
            tick.Tick += (s, e) => UpdateTime();
            tick.Start();
            // Stops the timer so it doesn't keep ticking after the form is gone.
            FormClosed += (s, e) => tick.Stop();
        }
        else
        {
            Controls.Add(new Label
            {
                Text = "이 기능은 '접속을 받는 PC'(공유폴더가 있는 PC)에서 켭니다.\n" +
                       "이 PC 가 다른 PC 의 공유폴더에 접속하지 못해 도움을 요청하려는 것이라면 켜지 말고 " +
                       "[상대 ShareMedic 에 요청 보내기]를 쓰세요.\n\n" +
                       "켜면 이렇게 동작합니다:\n\n" +
                       "• 방화벽에 임시 허용 규칙을 하나 추가합니다 (들어오는 TCP 47310, '개인 네트워크'에서만, 같은 서브넷의 PC 에서만, ShareMedic 에만).\n" +
                       "• 화면에 6자리 연결 코드가 나옵니다. 그 코드를 입력한 ShareMedic 의 요청만 받고, 코드를 5번 틀리면 스스로 꺼집니다.\n" +
                       "• 요청이 오면 알림이 뜹니다. 알림만으로는 아무것도 바뀌지 않고, [설정 화면 열기]를 눌러 직접 판단합니다.\n" +
                       "• 15분 뒤, 중지할 때, 프로그램을 닫을 때 모두 꺼지고 방화벽 규칙도 지워집니다.",
                Location = new Point(20, y), Size = new Size(520, 290)
            });
            // Closes with OK and sets StartRequested; the caller creates the firewall rule and the
            // code.
            Button bStart = MakeButton("받기 시작 (15분)", 20, 420, 170, DialogResult.OK);
            bStart.Click += (s, e) => { StartRequested = true; };
            MakeButton("닫기", 440, 420, 100, DialogResult.Cancel);
        }
    }

    void UpdateTime()
    {
        // Once the deadline has passed the difference is negative; it is clamped so the label
        // shows 00:00 instead of a negative time.
        TimeSpan left = until - DateTime.Now;
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        // Minutes come from TotalMinutes, so they can go past 59; 14 minutes 5 seconds left shows
        // as "14:05".
        lblTime.Text = "남은 시간 " + ((int)left.TotalMinutes).ToString("D2") + ":" + left.Seconds.ToString("D2");
    }
}

/// <summary>받기 전용 ShareMedic 이 접속 요청 알림을 띄우는 창입니다.</summary>
class PeerNoticeDialog : DlgBase
{
    public PeerNoticeDialog(string text) : base("접속 요청 (다른 PC 의 ShareMedic)", 580, 400)
    {
        // Kept on top so a request notice isn't hidden behind other windows.
        TopMost = true;
        Controls.Add(new Label { Text = text, Location = new Point(18, 16), Size = new Size(540, 300), Font = Theme.Normal });
        // Returns OK for open and Cancel for later; the caller decides what opening does.
        Button bOpen = MakeButton("설정 화면 열기", 18, 342, 200, DialogResult.OK);
        Theme.StyleButton(bOpen, Theme.BtnPrimary);  bOpen.Size = new Size(200, 40);
        Button bLater = MakeButton("나중에", 440, 342, 120, DialogResult.Cancel); bLater.Size = new Size(120, 40);
        CancelButton = bLater;
    }
}

/// <summary>상대 ShareMedic 에 '접속이 안 돼요' 요청을 보내는 창입니다. 상대 IP 와 연결 코드를 받습니다.</summary>
class PeerSendDialog : DlgBase
{
    readonly TextBox txtHost = new TextBox();
    readonly TextBox txtCode = new TextBox();
    public PeerSendDialog(string defHost) : base("상대 ShareMedic 에 요청 보내기", 520, 350)
    {
        Controls.Add(new Label
        {
            Text = "먼저 받는 PC(공유폴더가 있는 PC)의 ShareMedic 에서 [공유하기] 화면의 " +
                   "[요청 받기 켜기]를 눌러 두세요. 화면에 6자리 연결 코드와 그 PC 의 주소가 나옵니다. " +
                   "그 주소와 연결 코드를 아래에 입력하세요.\n" +
                   "요청을 받은 상대는 알림을 보고 직접 판단합니다. 상대 PC 의 설정은 상대가 확인한 뒤에만 바뀝니다.",
            Location = new Point(16, 12), Size = new Size(486, 104)
        });
        Controls.Add(new Label { Text = "상대 PC 주소 (IP)", Location = new Point(16, 124), AutoSize = true });
        txtHost.Location = new Point(150, 120); txtHost.Size = new Size(200, 26);
        // A null default host leaves the box empty.
        txtHost.Text = defHost ?? "";
        Controls.Add(txtHost);
        Controls.Add(new Label { Text = "연결 코드 (6자리)", Location = new Point(16, 164), AutoSize = true });
        txtCode.Location = new Point(150, 160); txtCode.Size = new Size(120, 26);
        // Caps input at six characters; digits are checked only when the dialog closes.
        txtCode.MaxLength = 6;
        Controls.Add(txtCode);
        Controls.Add(new Label
        {
            Text = "※ 같은 네트워크(같은 공유기)의 PC 에만 보낼 수 있습니다.",
            Location = new Point(16, 204), Size = new Size(486, 22), ForeColor = Color.DimGray
        });
        Button bOk = MakeButton("요청 보내기", 290, 290, 120, DialogResult.OK);
        Button bCancel = MakeButton("취소", 418, 290, 84, DialogResult.Cancel);
        AcceptButton = bOk;
        CancelButton = bCancel;

        // Checks run only on an OK close. Setting e.Cancel keeps the dialog open, so a caller that
        // gets OK has input that passed every check.
        FormClosing += (s, e) =>
        {
            if (DialogResult != DialogResult.OK) return;
            System.Net.IPAddress ip;
            string err = null;
            // Checks go in order and only the first failure is shown. The address must parse as
            // IPv4, then pass PeerProto.IsPrivate, then the code must be exactly six digits.
            if (!System.Net.IPAddress.TryParse(Host, out ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                err = "상대 PC 의 IP 주소(예: 192.168.0.25)를 입력하세요.";
            else if (!PeerProto.IsPrivate(ip))
                err = "같은 네트워크(사설 주소)의 PC 에만 보낼 수 있습니다.";
            else if (!System.Text.RegularExpressions.Regex.IsMatch(Code, @"^\d{6}$"))
                err = "연결 코드는 숫자 6자리입니다.";
            if (err != null)
            {
                MessageBox.Show(err, "입력 확인");
                e.Cancel = true;
            }
        };
    }
    /// <summary>
    /// Host and Code are trimmed, so surrounding spaces neither fail the checks nor reach the
    /// caller.
    /// </summary>
    public string Host { get { return txtHost.Text.Trim(); } }
    public string Code { get { return txtCode.Text.Trim(); } }
}

/// <summary>연결 문제 원인 진단창이 내보내는 조작 — 읽기가 아니라 버튼임이 드러나게 둘을 나눈다.</summary>
class FailAdviceDialog : DlgBase
{
    /// <summary>
    /// Stays "" when the dialog is closed; "copy" or "peer" tells apart the two buttons that both
    /// return OK.
    /// </summary>
    public string Choice = "";

    public FailAdviceDialog(string adv) : base("연결되지 않는 이유", 640, 480)
    {
        // Line endings are first reduced to "\n" and then all turned into "\r\n", so a multiline
        // TextBox breaks every line without doubling the CR; "a\r\nb\nc" becomes "a\r\nb\r\nc". A
        // null adv shows an empty box.
        TextBox box = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Location = new Point(14, 12), Size = new Size(606, 340),
            BackColor = Color.White, Text = (adv ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n")
        };
        Controls.Add(box);
        Controls.Add(new Label
        {
            Text = "공유하는 PC 에서도 ShareMedic 을 쓸 수 있으면 [요청 보내기]가 가장 빠릅니다. " +
                   "아니면 안내문을 복사해 메신저·문자로 보내세요.",
            Location = new Point(14, 362), Size = new System.Drawing.Size(606, 40), ForeColor = Color.DimGray
        });

        Button bCopy = MakeButton("안내문 복사", 14, 424, 130, DialogResult.OK);
        bCopy.Click += (s, e) => { Choice = "copy"; };
        Button bPeer = MakeButton("상대 ShareMedic 에 요청 보내기", 152, 424, 250, DialogResult.OK);
        bPeer.Click += (s, e) => { Choice = "peer"; };
        Theme.StyleButton(bPeer, Theme.BtnPrimary);
        Button bClose = MakeButton("닫기", 520, 424, 100, DialogResult.Cancel);
        CancelButton = bClose;
    }
}

/// <summary>자동 탐색이 주소를 못 찾을 때 한 번 더 확인할지 묻는 창입니다.</summary>
class ScanRetryDialog : DlgBase
{
    /// <summary>recommend 이면 '한 번 더 확인'이, 아니면 '여기까지'가 기본 버튼입니다.</summary>
    public ScanRetryDialog(string text, bool recommend) : base("못 찾은 주소를 한 번 더 확인할까요?", 520, 300)
    {
        Controls.Add(new Label { Text = text, Location = new Point(18, 16), Size = new Size(484, 200), Font = Theme.Normal });
        Button bRetry = MakeButton("못 찾은 주소 한 번 더 확인", 18, 236, 240, DialogResult.OK); bRetry.Size = new Size(240, 40);
        Button bStop = MakeButton("여기까지", 390, 236, 112, DialogResult.Cancel); bStop.Size = new Size(112, 40);
        // recommend only decides which button Enter presses and which one is highlighted; both
        // buttons are always shown.
        if (recommend) { Theme.StyleButton(bRetry, Theme.BtnPrimary); AcceptButton = bRetry; }
        else           { Theme.StyleButton(bStop, Theme.BtnPrimary);  AcceptButton = bStop; }
        // Escape always means stop, whatever recommend is.
        CancelButton = bStop;
    }
}

/// <summary>공유하지 못할 때, 이 PC 를 받는 쪽으로 쓸지 묻는 창입니다 (v4.0.34).</summary>
class RolePickDialog : DlgBase
{
    public string Choice = "";   // "receive" / "send" / ""

    public RolePickDialog(string text) : base("이 PC 는 어느 쪽인가요?", 620, 440)
    {
        Controls.Add(new Label { Text = text, Location = new Point(18, 14), Size = new Size(580, 310), Font = Theme.Normal });

        // Both action buttons return OK, so the caller has to read Choice to tell receive from
        // send.
        Button bReceive = MakeButton("요청 받기 열기", 18, 346, 190, DialogResult.OK);
        bReceive.Size = new Size(190, 40);
        bReceive.Click += (s, e) => { Choice = "receive"; };
        Theme.StyleButton(bReceive, Theme.BtnPrimary);

        Button bSend = MakeButton("이 PC 에서 요청 보내기", 216, 346, 230, DialogResult.OK);
        bSend.Size = new Size(230, 40);
        bSend.Click += (s, e) => { Choice = "send"; };

        Button bClose = MakeButton("닫기", 486, 346, 112, DialogResult.Cancel);
        bClose.Size = new Size(112, 40);
        CancelButton = bClose;
    }
}

/// <summary>
/// Shows the outcome of a share attempt as a coloured header, a summary text and optional action
/// buttons. Action clicks are raised through ActionChosen and do not close the window; only BtnOk
/// closes it.
/// </summary>
class ShareResultDialog : DlgBase
{
    /// <summary>바로 해결하기 버튼을 누르면 그 동작의 Id 를 알립니다.</summary>
    public event Action<string> ActionChosen;
    public readonly Button BtnCopyAddr = new Button();
    public readonly Button BtnOk = new Button();

    public ShareResultDialog(ShareResult.View v, string bodyText)
        : this(v, bodyText, new System.Collections.Generic.List<ShareGuide.Action>()) { }

    /// <summary>
    /// The starting height grows with the action count, but the last line of the constructor sets
    /// ClientSize again from the real layout.
    /// </summary>
    public ShareResultDialog(ShareResult.View v, string bodyText, System.Collections.Generic.List<ShareGuide.Action> actions)
        : base(v.Title, 640, actions != null && actions.Count > 0 ? 520 + 44 * actions.Count + 30 : 520)
    {
        Color band = v.Level == "done" ? Color.FromArgb(46, 139, 87)
                   : v.Level == "todo" ? Color.FromArgb(230, 126, 34) : Color.FromArgb(200, 50, 50);
        string kind = v.Level == "done" ? "✔  완료" : v.Level == "todo" ? "⚠  추가 작업 필요" : "✖  실패";

        Panel header = new Panel { Location = new Point(0, 0), Size = new Size(640, 64), BackColor = band };
        header.Controls.Add(new Label { Text = kind, ForeColor = Color.White,
            Font = new Font("맑은 고딕", 18f, FontStyle.Bold), Location = new Point(18, 12), AutoSize = true,
            BackColor = Color.Transparent });
        Controls.Add(header);

        // 바로 해결하기 버튼이 생기면 공유 요약 자리를 줄여 창을 늘린다.
        int actionCount = actions == null ? 0 : actions.Count;
        // When there are actions the summary box loses 40 px so the window doesn't grow quite as
        // much.
        int bodyH = 358 - (actionCount > 0 ? 40 : 0);
        RichTextBox body = new RichTextBox
        {
            Location = new Point(14, 76), Size = new Size(606, bodyH), ReadOnly = true,
            BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("맑은 고딕", 10f), Text = bodyText
        };
        Controls.Add(body);

        int y = 76 + bodyH + 8;
        if (actionCount > 0)
        {
            Controls.Add(new Label
            {
                Text = "바로 해결하기", Location = new Point(14, y), AutoSize = true,
                Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold)
            });
            y += 24;
            System.Windows.Forms.ToolTip tip = new System.Windows.Forms.ToolTip { AutoPopDelay = 15000, InitialDelay = 300 };
            foreach (ShareGuide.Action act in actions)
            {
                // A per-loop copy, so each click handler reports its own action's Id.
                ShareGuide.Action a = act;
                Button b = new Button { Text = a.Label, Location = new Point(14, y), Size = new Size(606, 38),
                    TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) };
                tip.SetToolTip(b, a.Hint);
                if (a.Id == "guest-open") Theme.StyleButton(b, Theme.BtnWarn);   // 실제 설정을 바꾸는 버튼
                // These buttons have no DialogResult, so a click only raises the event and the
                // dialog stays open.
                b.Click += delegate { if (ActionChosen != null) ActionChosen(a.Id); };
                Controls.Add(b);
                Controls.Add(new Label { Text = a.Hint, Location = new Point(22, y + 39), Size = new Size(596, 28),
                    ForeColor = Color.DimGray, Font = new Font("맑은 고딕", 8.5f) });
                y += 70;
            }
            Controls.Add(new Label
            {
                Text = ShareGuide.WhyNoPasswordButton(),
                Location = new Point(14, y), Size = new Size(606, 44), ForeColor = Color.DimGray, Font = new Font("맑은 고딕", 8.5f)
            });
            y += 50;
        }

        BtnCopyAddr.Text = "접속 주소 복사"; BtnCopyAddr.Location = new Point(14, y); BtnCopyAddr.Size = new Size(150, 36);
        // Copying is offered only when the attempt didn't fail and an address exists.
        BtnCopyAddr.Enabled = (v.Level != "fail") && v.Address.Length > 0;
        BtnOk.Text = "확인"; BtnOk.Location = new Point(520, y); BtnOk.Size = new Size(100, 36);
        BtnOk.DialogResult = DialogResult.OK;
        Controls.Add(BtnCopyAddr);
        Controls.Add(BtnOk);
        AcceptButton = BtnOk;
        // Fits the window to the controls. With two actions: bodyH 318, y starts at 402, the
        // heading adds 24, each action adds 70 and the note adds 50, giving y 616 and a client
        // height of 668.
        ClientSize = new Size(ClientSize.Width, y + 52);
    }
}
