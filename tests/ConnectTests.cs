// The connect page's jobs, each from its button (or the handler the window wires to it) to its
// result against the other PC's samba at 10.213.7.2; then the rules they rest on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Each job test takes a window (the shared App.Form, or its own in Job20) and calls App.Reset,
/// which drops the dialog rules and the list of dialogs seen. It then drives one job through its
/// button or handler and checks the status box, the log, the state files or the dialogs the harness
/// answered.
/// </summary>
public class ConnectTests
{
    /// <summary>
    /// The other PC's address, compared below with the target field, the saved credential lines,
    /// the log and the calls the jobs start.
    /// </summary>
    const string Other = "10.213.7.2";
    static readonly string Code = ShareCode.Encode(Other, "OTHERPC", "docs", "shareuser", "share-pass-1");

    /// <summary>
    /// A control's Text may only be set on the thread that created it, so all four writes go
    /// through one App.Ui call. Passing empty strings blanks the fields before a job that is to
    /// fill them.
    /// </summary>
    static void Fill(MainForm f, string host, string share, string user, string pass)
    {
        App.Ui(() =>
        {
            ((TextBox)App.Get(f, "txtTarget")).Text = host;
            ((TextBox)App.Get(f, "txtShare")).Text = share;
            ((TextBox)App.Get(f, "txtUser")).Text = user;
            ((TextBox)App.Get(f, "txtPass")).Text = pass;
        });
    }
    /// <summary>
    /// Reads a private control's Text on the UI thread. The cast to Control lets the same helper
    /// read text boxes, labels and the status rich text box.
    /// </summary>
    static string Text(MainForm f, string field) { return App.Ui(() => ((Control)App.Get(f, field)).Text); }
    /// <summary>
    /// Passing the type makes App.Call invoke the static LoadRecent with a null target; the result
    /// is the stored list of recent connections.
    /// </summary>
    static List<Recent.Item> Recents() { return (List<Recent.Item>)App.Call(typeof(MainForm), "LoadRecent"); }
    // The menu ShowRecentMenu opens (Mono keeps every ToolStrip in ToolStripManager.toolstrips).
    static ContextMenuStrip OpenMenu()
    {
        // Entries whose target has been collected yield null and are dropped by OfType on the next
        // line.
        var all = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        // Last with a predicate throws when no context menu is visible, so a menu that failed to
        // open fails the test here.
        return App.Ui(() => all.Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible));
    }

    [Fact]
    public void Job7_ClipboardCodeIsOfferedWhenTheWindowIsActivated()
    {
        MainForm f = App.Form;
        App.Reset();
        Fill(f, "", "", "", "");
        // The prompt that contains these words gets Yes, so the found code is accepted.
        App.On("클립보드에서 접속 코드를 발견했습니다", DialogResult.Yes);
        // The code sits on a line between other text with CRLF breaks, so the form has to pick it
        // out of a larger clipboard text.
        App.Ui(() => Clipboard.SetText("메신저로 받은 글\r\n" + Code + "\r\n"));
        // OnActivated is called directly in place of the window gaining focus; the clipboard check
        // is expected to run from there.
        App.Ui(() => App.Call(f, "OnActivated", EventArgs.Empty));
        Assert.Equal(Other, Text(f, "txtTarget"));
        Assert.Equal("OTHERPC\\shareuser", Text(f, "txtUser"));
        // The status box begins with the loaded mark and points the user to the connect button.
        Assert.StartsWith("✔ 접속 코드를 불러왔습니다. [연결하기]", Text(f, "rtStatus"));
    }

    [Fact]
    public void Job10_ConnectWithTheRightPassword()
    {
        MainForm f = App.Form;
        App.Reset();
        Fill(f, Other, "docs", "shareuser", "share-pass-1");
        // App.Click finds the button by its exact text anywhere in the tree and calls its
        // protected OnClick, so a button on a hidden page works too.
        App.Click(f, "연결하기");
        // WaitIdle polls busy until it is false, drains the UI queue once and checks busy again,
        // so work posted at the end of the job has also run.
        App.WaitIdle(f);
        Assert.StartsWith("✔ 연결되었습니다. 탐색기에서 \\\\10.213.7.2\\docs", Text(f, "rtStatus"));
        // The saved credential is one tab-separated line: host, account as typed with its machine
        // name, password and a trailing 2.
        Assert.Contains("10.213.7.2\tOTHERPC\\shareuser\tshare-pass-1\t2", App.ReadState("creds.tsv"));
        // The recent list keeps the machine name apart from the bare account name.
        Assert.Contains(Recents(), r => r.Host == Other && r.Share == "docs" && r.Account == "shareuser" && r.Machine == "OTHERPC");
        // Mono splits the argument string by shell rules: \\10.213.7.2\docs reaches Explorer as this
        Assert.Contains("explorer.exe \\10.213.7.2docs", App.WaitFor(() => App.ReadState("calls.log"), "explorer.exe \\10.213.7.2docs"));
    }

    [Fact]
    public void Job10_ConnectWithAWrongPasswordExplainsAndAsksForTheAccount()
    {
        MainForm f = App.Form;
        App.Reset();
        Fill(f, Other, "docs", "shareuser", "not-the-password");
        App.Click(f, "연결하기");
        App.WaitIdle(f);
        // Error 1326 from the wrong password is explained in the status box as a bad account or
        // password.
        Assert.Contains("✖ 계정 또는 비밀번호가 맞지 않습니다.", Text(f, "rtStatus"));
        // No rule matches the credential dialog, so the harness answers it No if it has such a
        // button and Cancel otherwise. The dialog text still shows the error code and attempt 1 of
        // 3.
        Assert.Contains(App.Dialogs, d => d.Type == "CredentialDialog" && d.Text.Contains("(오류 1326)") && d.Text.Contains("시도 1 / 3"));
        // The advice dialog is expected as well after the account dialog was dismissed.
        Assert.Contains(App.Dialogs, d => d.Type == "FailAdviceDialog");
    }

    [Fact]
    public void Job10_ConnectToAnAddressNoOneHasGivesThe53Explanation()
    {
        MainForm f = App.Form;
        App.Reset();
        // An address that, going by this test's name, no PC in the test network holds.
        Fill(f, "10.213.7.77", "docs", "shareuser", "share-pass-1");
        App.Click(f, "연결하기");
        App.WaitIdle(f);
        Assert.StartsWith("✖ 상대 PC의 공유 포트(445)에 연결할 수 없습니다.", Text(f, "rtStatus"));
        // The status box also carries the hex form; SmbCodeText below shows 53 = 0x80070035.
        Assert.Contains("0x80070035", Text(f, "rtStatus"));
        // The form keeps the last result in lastTest; here its Rc is the raw code 53.
        Assert.Equal(53, ((TestSummary)App.Get(f, "lastTest")).Rc);
    }

    [Fact]
    public void Job11_PasteAccessCodeFillsTheFields()
    {
        MainForm f = App.Form;
        App.Reset();
        Fill(f, "", "", "", "");
        // The clipboard holds no code, so the code can only arrive through the paste dialog's box.
        App.Ui(() => Clipboard.SetText("코드가 아닌 글"));
        // The rule types the code into the dialog's box and closes it with OK. Returning true
        // stops the harness from setting its own default answer.
        App.On(s => s.Type == "PasteCodeDialog", (d, s) => { ((PasteCodeDialog)d).Box.Text = Code; d.DialogResult = DialogResult.OK; return true; });
        App.Click(f, "접속 코드 붙여넣기");
        // All four fields are read and joined with '|' so that one assertion checks them together.
        Assert.Equal(Other + "|docs|OTHERPC\\shareuser|share-pass-1",
            string.Join("|", new[] { "txtTarget", "txtShare", "txtUser", "txtPass" }.Select(n => Text(f, n))));
        // The pick label names the machine and share taken from the code.
        Assert.Equal("접속 코드: OTHERPC  ·  공유 'docs'", Text(f, "lblPick"));
    }

    [Fact]
    public void Job12_ScanFindsTheOtherPcOnTheSimulatedNetworkOnly()
    {
        MainForm f = App.Form;
        App.Reset();
        // No rule is set, so the retry dialog the scan shows is answered No or Cancel by the
        // harness.
        App.Click(f, "네트워크 PC 찾기");
        App.WaitIdle(f);
        // A /24 holds 256 addresses; leaving out the network and broadcast addresses gives the 254
        // in the log line.
        Assert.Contains("검색 범위: 10.213.7.0/24 (254개 주소)", App.Log(f));
        string[] rows = App.Ui(() => ((ListView)App.Get(f, "lvHosts")).Items.Cast<ListViewItem>()
            .Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text))).ToArray());
        Assert.Contains("10.213.7.2|OTHERPC  [WORKGROUP]|O|열림|SMB 사용 가능", rows);
        // Every row lies inside 10.213.7.x, so the scan found nothing outside its stated range.
        Assert.All(rows, r => Assert.StartsWith("10.213.7.", r));
        Assert.Contains(App.Dialogs, d => d.Type == "ScanRetryDialog");
        // After the retry dialog was declined, the rescan button stays enabled for a later pass
        // over the missed addresses.
        Assert.True(App.Ui(() => ((Button)App.Get(f, "bRescan")).Enabled));
    }

    [Fact]
    public void Job13_RescanOfMissedAddressesFindsAPcThatAnsweredLate()
    {
        MainForm f = App.Form;
        App.Reset();
        // as after a first scan in which the other PC did not answer in time
        App.Ui(() =>
        {
            // An empty host list means a PC found by the rescan becomes row 0 of the list.
            App.Set(f, "scanHosts", new List<HostInfo>());
            App.Set(f, "scanMissed", new List<uint> { 0x0AD50702u, 0x0AD5074Du });   // 10.213.7.2, 10.213.7.77
            ((Button)App.Get(f, "bRescan")).Enabled = true;
        });
        // The rescan goes over only the addresses in scanMissed.
        App.Click(f, "못 찾은 주소 다시 확인");
        App.WaitIdle(f);
        // The second pass logs how many PCs it found late and by which probe, here one by ping.
        Assert.Contains("[2차 확인] 처음에 놓친 PC 를 추가로 찾았습니다: ping 1대", App.Log(f));
        Assert.Equal(new List<uint> { 0x0AD5074Du }, (List<uint>)App.Get(f, "scanMissed"));
        // Row 0 now shows the late PC with its name and workgroup.
        Assert.Equal("10.213.7.2|OTHERPC  [WORKGROUP]", App.Ui(() =>
        {
            ListViewItem i = ((ListView)App.Get(f, "lvHosts")).Items[0];
            return i.Text + "|" + i.SubItems[1].Text;
        }));
    }

    [Fact]
    public void Job14_PickingAHostFillsTheTargetByIpOrByName()
    {
        MainForm f = App.Form;
        App.Reset();
        App.Ui(() =>
        {
            // One host, as a finished scan would leave it: measured and alive, answering ping and
            // with port 445 open.
            App.Set(f, "scanHosts", new List<HostInfo> { new HostInfo { Ip = Other, Name = "OTHERPC", Workgroup = "WORKGROUP", Measured = true, Alive = true, Ping = true, P445 = true } });
            // FillHosts builds the list rows from scanHosts; selecting row 0 then runs the form's
            // selection handler.
            App.Call(f, "FillHosts");
            ((ListView)App.Get(f, "lvHosts")).Items[0].Selected = true;
        });
        // In by-IP mode the pick writes the host's address into the target field.
        Assert.Equal(Other, Text(f, "txtTarget"));
        Assert.Equal("선택: OTHERPC  ·  10.213.7.2", Text(f, "lblPick"));
        // Switching to by-name mode rewrites the target of the current pick with the machine name.
        App.Ui(() => ((RadioButton)App.Get(f, "rbByName")).Checked = true);
        Assert.Equal("OTHERPC", Text(f, "txtTarget"));
        // Puts the shared window back in by-IP mode, since later tests reuse it through App.Form.
        App.Ui(() => ((RadioButton)App.Get(f, "rbByIp")).Checked = true);
    }

    [Fact]
    public void Job15_RecentConnectionReopensWithThePasswordAndIsCleared()
    {
        MainForm f = App.Form;
        App.Reset();
        Fill(f, "", "", "", "");
        // Stores one recent entry: host, share, account with machine name, and machine name.
        App.Ui(() => App.Call(f, "RememberConnection", Other, "docs", "OTHERPC\\shareuser", "OTHERPC"));
        // The rule types the password into the dialog's first text box and closes it with OK.
        App.On(s => s.Type == "PasswordDialog", (d, s) => { App.Find<TextBox>(d, t => true).Text = "share-pass-1"; d.DialogResult = DialogResult.OK; return true; });
        App.Click(f, "최근 접속 ▼");
        ContextMenuStrip menu = OpenMenu();
        // A menu entry reads \\host\share, then the machine in parentheses, then the account.
        Assert.StartsWith("\\\\10.213.7.2\\docs  (OTHERPC)  · OTHERPC\\shareuser", App.Ui(() => menu.Items[0].Text));
        App.Ui(() => menu.Items[0].PerformClick());
        App.WaitIdle(f);
        // Mono reads \\host\share as a local file name, so the connection never looks alive: the password is asked for
        Assert.Contains(App.Dialogs, d => d.Type == "PasswordDialog" && d.Title == "다시 열기: \\\\10.213.7.2\\docs");
        // With the password given, the reopened connection succeeds and the account goes back into
        // the user field.
        Assert.StartsWith("✔ 연결되었습니다.", Text(f, "rtStatus"));
        Assert.Equal("OTHERPC\\shareuser", Text(f, "txtUser"));

        App.Click(f, "최근 접속 ▼");
        menu = OpenMenu();
        // Single fails the test unless exactly one menu item carries this text.
        App.Ui(() => menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "최근 접속 기록 지우기").PerformClick());
        // Clearing empties the stored list that LoadRecent returns.
        Assert.Empty(Recents());
    }

    [Fact]
    public void Job16_DetailedCheckWalksEveryStepToTheVerdict()
    {
        MainForm f = App.Form;
        App.Reset();
        // The account is typed already in the machine\account form.
        Fill(f, Other, "docs", "OTHERPC\\shareuser", "share-pass-1");
        App.Click(f, "연결 점검 (상세)");
        App.WaitIdle(f);
        string log = App.Log(f);
        // LastIndexOf starts the search at the newest test header, because the shared window's log
        // still holds earlier runs.
        int at = log.LastIndexOf("──── 연결 테스트: 10.213.7.2 ────");
        // every step, in this order (the logon without an account uses a saved credential when there is one)
        foreach (string step in new[] { "이름 확인: 10.213.7.2", "Ping: 응답", "TCP 445 (SMB): 열림", "[상대 PC 협상] SMB 방언 3.1.1 · 서명 지원",
                                         "(현재 Windows 계정: " + Environment.UserName + ")", "→ ", "(입력한 계정: OTHERPC\\shareuser)", "→ 성공",
                                         "▶ SMB 접속 정상입니다.", "net view \\\\10.213.7.2 결과:" })
        {
            // Each search starts from the previous match, so the steps must appear in this order.
            // The bare "→ " after the Windows account line accepts any result of the logon without
            // an account.
            at = log.IndexOf(step, at);
            Assert.True(at >= 0, "missing step: " + step);
        }
        // Rc 0 in lastTest marks a check that passed.
        Assert.Equal(0, ((TestSummary)App.Get(f, "lastTest")).Rc);
    }

    [Fact]
    public void Job17_ChecklistForTheOtherPcAndItsGatedCopy()
    {
        MainForm f = App.Form;
        App.Reset();
        // Only target and share are filled; the checklist needs no account.
        Fill(f, Other, "docs", "", "");
        string box = null;
        App.On(s => s.Type == "TextDialog", (d, s) =>
        {
            // BeginInvoke defers reading the box and the Copy click until the harness's tick has
            // returned. The message box the click opens is then seen and answered by a later tick.
            d.BeginInvoke((Action)delegate
            {
                // The text is captured before the dialog is closed.
                box = ((TextDialog)d).Box.Text;
                App.Find<Button>(d, b => b.Text == "복사").PerformClick();
                // Cancel closes the checklist once Copy has been pressed.
                d.DialogResult = DialogResult.Cancel;
            });
            return true;
        });
        App.Click(f, "상대 PC 설정 안내");
        // The checklist text uses bare \n breaks and names the target on its second line.
        Assert.StartsWith("상대 PC에 필요한 설정\n대상: 10.213.7.2", box);
        Assert.Contains("[ 상대 PC 체크리스트 ]", box);
        // Copying the checklist ended at the licence gate.
        Assert.Contains(App.Dialogs, d => d.Title == "Pro 기능" && d.Text.StartsWith("'안내문 복사' 기능은 Pro 라이선스에서"));
    }

    [Fact]
    public void Job18_RepairAfterUpdateTestsFirstAndStopsAtTheLicenceGate()
    {
        MainForm f = App.Form;
        App.Reset();
        // The target field holds a full path to a share that does not exist, and the share field
        // is left empty.
        Fill(f, Other + "\\nosuch", "", "shareuser", "share-pass-1");
        App.On("진행할까요?", DialogResult.Yes);
        // The Trial registry value is read before the job so that it can be compared afterwards.
        string trial = App.Ui(() => (string)App.Call(typeof(MainForm), "GetReg", @"SOFTWARE\ShareMedic", "Trial"));
        App.Click(f, "자동 복구 (이 PC)");
        App.WaitIdle(f);
        // Before asking anything, the job tried a connection to the typed path with the typed
        // account.
        Assert.Contains("WNetAddConnection2W \\\\10.213.7.2\\nosuch - shareuser", App.ReadState("calls.log"));
        Assert.Contains(App.Dialogs, d => d.Title == "업데이트 후 공유 복구" && d.Text.Contains("진행할까요?"));
        Assert.Contains(App.Dialogs, d => d.Title == "Pro 기능" && d.Text.StartsWith("'업데이트 후 공유 복구' 기능은 Pro"));
        // The SMB 1.0 dialog never opened, so the job stopped at the gate and went no further.
        Assert.DoesNotContain(App.Dialogs, d => d.Title == "SMB 1.0");
        // The Trial value is the same after the gated job as before it.
        Assert.Equal(trial, App.Ui(() => (string)App.Call(typeof(MainForm), "GetReg", @"SOFTWARE\ShareMedic", "Trial")));
    }

    [Fact]
    public void Job19_OpenShareMapsTheDriveWithTheSavedAccount()
    {
        MainForm f = App.Form;
        App.Reset();
        // uses.tsv is saved here and written back in finally, so the mapped drive does not stay
        // for later tests.
        string uses = App.ReadState("uses.tsv");
        Fill(f, Other, "docs", "shareuser", "share-pass-1");
        // OK accepts the drive dialog as offered; the assertions below expect drive Z:.
        App.On(s => s.Type == "DriveDialog", (d, s) => { d.DialogResult = DialogResult.OK; return true; });
        try
        {
            App.Click(f, "공유 폴더 열기");
            App.WaitIdle(f);
            // The drive dialog names the share on a line of its own.
            Assert.Contains(App.Dialogs, d => d.Type == "DriveDialog" && d.Text.Contains("\\\\10.213.7.2\\docs\n"));
            // The account was typed without a machine name, so the credential line holds the bare
            // account.
            Assert.Contains("10.213.7.2\tshareuser\tshare-pass-1\t2", App.ReadState("creds.tsv"));
            // The mapping is one tab-separated line: share path and drive letter.
            Assert.Contains("\\\\10.213.7.2\\docs\tZ:", App.ReadState("uses.tsv"));
            string log = App.Log(f);
            Assert.Contains("연결 요청 완료. 탐색기의 [내 PC]에서 Z: 드라이브를 확인하세요.", log);
            // net use's own CRLF output, read back from the unelevated run's file, is logged
            Assert.Contains("The command completed successfully.", log.Substring(log.LastIndexOf("Z: → ")));
        }
        finally { File.WriteAllText(App.StateFile("uses.tsv"), uses); }
    }

    // The other PC's ShareMedic with its listener on: the program's own PeerHost with a known code
    // in a process of its own in the other PC's namespace; it writes each request to a file.
    const string Listener = @"
using System; using System.IO; using System.Net; using System.Reflection; using System.Threading;
static class Listener {
    static string seen;
    public static string OnRequest(object r) {
        Type t = r.GetType();
        File.WriteAllText(seen, t.GetField(""Name"").GetValue(r) + ""|"" + t.GetField(""Rc"").GetValue(r) + ""|"" + t.GetField(""FromIp"").GetValue(r));
        return ""ok"";
    }
    static bool Allow(IPAddress ip) { return true; }
    static void Main(string[] a) {
        seen = a[2];
        Assembly sm = Assembly.LoadFrom(a[0]);
        Delegate on = Delegate.CreateDelegate(typeof(Func<,>).MakeGenericType(sm.GetType(""PeerRequest""), typeof(string)), typeof(Listener).GetMethod(""OnRequest""));
        object host = Activator.CreateInstance(sm.GetType(""PeerHost""), a[1], 47310, (Func<IPAddress, bool>)Allow, on);
        host.GetType().GetMethod(""Start"").Invoke(host, null);
        Console.WriteLine(""ready"");
        Thread.Sleep(Timeout.Infinite);
    }
}";


    [Fact]
    public void Job20_HelpRequestReachesTheOtherPcsListener()
    {
        // The test uses a window of its own, because it closes that window in finally and
        // App.Form's shared window must stay open.
        MainForm f = App.NewForm();
        App.Reset();
        // The peer folder holds the listener's source, its program and the file it writes each
        // request to.
        string dir = App.StateFile("peer"), seen = Path.Combine(dir, "request.txt");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "listener.cs"), Listener);
        // The listener is compiled with mcs; App.Run reports rc=0 when the compiler exits cleanly.
        Assert.StartsWith("rc=0", App.Run("mcs", "-out:" + dir + "/listener.exe " + dir + "/listener.cs"));
        string otherNs = App.OtherPc;
        string creds = App.ReadState("creds.tsv");
        // an old password saved for the other PC: the logon without an account is refused (1326)
        File.WriteAllText(App.StateFile("creds.tsv"), Other + "\tshareuser\told-password\t2\n");
        // The listener runs inside the other PC's network namespace. Its arguments are the
        // program's assembly path, the code 482913 and the request file, read in Main as a[0],
        // a[1] and a[2].
        Process listener = Process.Start(new ProcessStartInfo("ip", "netns exec " + otherNs + " mono " + dir + "/listener.exe "
            + typeof(MainForm).Assembly.Location + " 482913 " + seen) { UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            // ReadLine blocks until the listener prints ready, after PeerHost.Start has returned.
            Assert.Equal("ready", listener.StandardOutput.ReadLine());
            App.On(s => s.Type == "RolePickDialog", (d, s) => { App.Find<Button>(d, b => b.Text == "이 PC 에서 요청 보내기").PerformClick(); return true; });
            App.On(s => s.Type == "PeerSendDialog", (d, s) =>
            {
                // The text boxes in control order: the first takes the other PC's address, the
                // second the code.
                List<TextBox> boxes = d.Controls.OfType<TextBox>().ToList();
                boxes[0].Text = Other;
                // The same code the listener was started with.
                boxes[1].Text = "482913";
                d.DialogResult = DialogResult.OK;
                return true;
            });
            App.Click(f, "요청 보내기 (도움 요청)");
            App.WaitIdle(f);
            // The listener wrote Name|Rc|FromIp: this machine's name, 1326 from the refused logon
            // with the old password, and this PC's address in the test network.
            Assert.Equal(Environment.MachineName + "|1326|10.213.7.1", File.ReadAllText(seen));
            string log = App.Log(f);
            Assert.Contains("✔ 요청을 보냈습니다. 상대 PC 화면에 알림이 떴습니다.", log);
            // The log also tells the user the share still cannot be reached from here.
            Assert.Contains("아직 접속되지 않습니다. 상대 PC 에서 설정이 끝났는지 확인한 뒤", log);
        }
        finally
        {
            // Main sleeps forever after ready, so the process has to be killed.
            listener.Kill();
            File.WriteAllText(App.StateFile("creds.tsv"), creds);
            // Closes the window this test made for itself.
            App.Ui(() => f.Close());
        }
    }
}

// The rules the connect jobs rest on.
public class ConnectRuleTests
{
    /// <summary>
    /// ExplainRc(rc, extended text, hadUser) returns the first line in red plus remedy lines. The
    /// count follows the case: 1326 gives 4 lines with an account and 6 without.
    /// </summary>
    [Theory]
    [InlineData(1326, true, "✖ 계정 또는 비밀번호가 맞지 않습니다.", 4)]
    [InlineData(1326, false, "✖ 계정 또는 비밀번호가 맞지 않습니다.", 6)]
    [InlineData(5, false, "✖ 인증이 필요합니다 (비밀번호 없는 게스트 접속은 Windows가 차단).", 2)]
    [InlineData(1909, true, "✖ 계정 상태/정책 때문에 로그인할 수 없습니다: 계정이 잠김 (1909)", 2)]
    [InlineData(67, true, "✖ 상대 PC에는 닿았지만 '이름'(공유)을 찾지 못합니다. (0x80070043)", 4)]
    [InlineData(1231, true, "✖ 상대 PC에 접속할 수 없습니다. (0x80070035)", 2)]
    [InlineData(64, true, "✖ 지정한 네트워크 이름을 더 이상 사용할 수 없음 (64)", 2)]
    public void ExplainRcStartsWithTheCauseAndAddsItsRemedies(int rc, bool hadUser, string first, int lines)
    {
        // Each line comes back as a text and colour pair.
        var l = (List<KeyValuePair<string, Color>>)App.Call(App.Form, "ExplainRc", rc, "", hadUser);
        Assert.Equal(first, l[0].Key);
        Assert.Equal(Color.Firebrick, l[0].Value);
        Assert.Equal(lines, l.Count);
    }

    [Fact]
    public void ExplainRcReadsTheGuestSigningCauseOutOfAnExtendedError()
    {
        // Error 1208 carries its real cause in the extended text, which the first line quotes in
        // full.
        var l = (List<KeyValuePair<string, Color>>)App.Call(App.Form, "ExplainRc", 1208, "The client requires signing. (0xC05D0003)", true);
        Assert.Equal("✖ 상세 원인이 따로 있는 오류입니다: The client requires signing. (0xC05D0003)", l[0].Key);
        Assert.StartsWith("   → 먼저 계정 이름을 확인하세요", l[2].Key);
    }

    [Theory]
    [InlineData(53, "네트워크 경로를 찾을 수 없음 (53 = 0x80070035)")]
    [InlineData(1272, "보안 정책이 인증 없는 게스트 접속을 차단함 (1272) - 계정/비밀번호 필요")]
    [InlineData(2, null)]
    public void SmbCodeTextNamesKnownCodesAndFallsBackToTheSystemText(int rc, string text)
    {
        // For a code with no wording of its own, such as 2, the expected text is the system
        // message from Win32Exception followed by the code in parentheses.
        Assert.Equal(text ?? new System.ComponentModel.Win32Exception(rc).Message + " (" + rc + ")", (string)App.Call(typeof(MainForm), "SmbCodeText", rc));
    }

    [Theory]
    [InlineData("192.168.0.64, 192.168.0.70-72", 20, "192.168.0.64 192.168.0.70 192.168.0.71 192.168.0.72")]
    [InlineData("\\\\10.0.0.5;10.0.0.5\n10.0.0.4-5", 20, "10.0.0.5 10.0.0.4")]
    [InlineData("10.0.0.50-10 10.0.0.250-255 10.1 otherpc", 20, "")]
    [InlineData("10.0.0.1-200", 3, "10.0.0.1 10.0.0.2 10.0.0.3")]
    public void TargetListReadsAddressesAndRangesUpToTheLimit(string text, int max, string expected)
    {
        Assert.Equal(expected, string.Join(" ", TargetList.Parse(text, max)));
    }

    [Theory]
    [InlineData(0x0AD50701u, 0x0AD507FEu, false, "scan")]     // 10.213.7.0/24
    [InlineData(0xCB000701u, 0xCB0007FEu, false, "ask")]      // a public /24
    [InlineData(0xCB000701u, 0xCB0007FEu, true, "scan")]
    [InlineData(0xCB000001u, 0xCB0007FEu, true, "refuse")]    // more than 1024 addresses
    [InlineData(0x0A000001u, 0x0A0007FEu, false, "refuse")]
    public void PublicScanDecidesByRangeSizePrivacyAndConsent(uint first, uint last, bool allowed, string decision)
    {
        Assert.Equal(decision, PublicScan.Decide(first, last, allowed));
    }

    [Fact]
    public void PublicScanRemembersConsentedRangesUpToTwenty()
    {
        List<string> allowed = PublicScan.Load("203.0.7.0/24\r\nnot a range;203.0.7.0/24;198.51.100.0/24");
        Assert.Equal(new[] { "203.0.7.0/24", "198.51.100.0/24" }, allowed);
        for (int i = 0; i < 20; i++) PublicScan.Allow(allowed, " 100.64." + i + ".0/24 ");
        // 2 loaded plus 20 added is 22, but only 20 are kept.
        Assert.Equal(20, allowed.Count);
        // The oldest entries gave way, so the first loaded range is no longer allowed.
        Assert.False(PublicScan.IsAllowed(allowed, "203.0.7.0/24"));
        // A round trip through Serialize and Load keeps the newest range allowed.
        Assert.True(PublicScan.IsAllowed(PublicScan.Load(PublicScan.Serialize(allowed)), "100.64.19.0/24"));
    }
}
