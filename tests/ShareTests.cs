// The share page's jobs (21-29 of window-and-jobs.txt D) from their buttons against the stand-ins,
// then the rules they rest on: ShareRunner's verdicts and restore of an old share, ShareResult's
// levels, ShareMode's decision, the access .bat and the access code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class ShareTests
{
    // ---------- jobs ----------

    // 21: ShareDialog (its name check first), confirmations, the trial gate, then CreateShare.
    // Mono has no ServiceController, so ShareRunner stops at its Server service step and nothing
    // was changed to roll back; once the three trials are used the gate refuses.
    [Fact]
    public void CreateShareSpendsTheTrialsAndStopsAtTheServerService()
    {
        MainForm f = App.Form;
        App.Reset();
        string dir = Folder("office");
        int left = TrialLeft(f);
        Assert.True(left >= 2, "trials left: " + left);
        App.On(s => s.Type == "ShareDialog", (d, s) =>
        {
            var sd = (ShareDialog)d;
            sd.TxtFolder.Text = dir;
            sd.TxtName.Text = "a/b";
            Later(d, 300, () => d.DialogResult = DialogResult.OK);                                  // refused: bad name
            Later(d, 1500, () => { sd.TxtName.Text = "office"; d.DialogResult = DialogResult.OK; });
            return true;
        });
        App.On("공유 방식 확인", DialogResult.No);        // Everyone as chosen
        App.On("진행할까요?", DialogResult.Yes);

        App.Click(f, "① 비밀번호로 공유 (권장)");
        App.WaitIdle(f);
        string log = App.Log(f);
        Assert.Contains("무료 체험 1회를 사용했습니다 (공유 폴더 만들기). 남은 체험: " + (left - 1) + "회", log);
        Assert.Contains("✖ Server 서비스 - 꺼져 있음", log);
        Assert.Contains("바꾼 설정이 없어 되돌릴 것은 없습니다", log);
        Assert.Contains(App.Dialogs, d => d.Title == "입력 확인" && d.Text.Contains("공유 이름이 올바르지 않습니다"));
        Assert.Contains(App.Dialogs, d => d.Text.Contains("계정 'ShareUser' (비밀번호 접속"));
        Assert.Contains(App.Dialogs, d => d.Type == "ShareResultDialog" && d.Title == "공유 만들기 실패" && d.Text.Contains("1) Server 서비스를 시작하세요."));
        Assert.DoesNotContain("ShareUser", App.ReadState("users.tsv"));
        Assert.DoesNotContain("office", App.ReadState("shares.tsv"));

        App.Click(f, "비밀번호 없이 공유 (Everyone)");
        App.WaitIdle(f);
        Assert.Contains(App.Dialogs, d => d.Title == "공유 방식 확인");
        Assert.Contains(App.Dialogs, d => d.Text.Contains("• 접속 권한: Everyone (비밀번호 없음)"));
        Assert.Equal(left - 2, TrialLeft(f));

        var tools = (Control)App.Get(App.Get(f, "view"), "tp3");
        while (TrialLeft(f) > 0) { App.Click(tools, "공유 폴더 만들기"); App.WaitIdle(f); }     // the tools-tab twin
        int runs = Count(App.Log(f), "──── 공유 폴더 만들기 ────");
        App.Click(tools, "공유 폴더 만들기");
        App.WaitIdle(f);
        Assert.Contains(App.Dialogs, d => d.Title == "Pro 기능" && d.Text.Contains("(무료 체험 3회를 모두 사용했습니다)"));
        Assert.Equal(runs, Count(App.Log(f), "──── 공유 폴더 만들기 ────"));
    }

    // 22, 23, 24: without a share they ask for one; with one, a free user meets the gate (no trial).
    [Theory]
    [InlineData("② 접속 코드 복사", "접속 코드 복사")]
    [InlineData("③ 접속 파일(.bat)", "접속 파일 저장")]
    [InlineData("접속 정보 복사", "접속 정보 복사")]
    public void ShareExportsAreBehindTheirGates(string button, string feature)
    {
        MainForm f = App.Form;
        App.Reset();
        int left = TrialLeft(f), logLength = App.Log(f).Length;
        App.Set(f, "lastShare", null);
        App.Click(f, button);
        App.Set(f, "lastShare", LastShare("ShareUser"));
        App.Click(f, button);
        App.Set(f, "lastShare", null);
        Assert.Equal(2, App.Dialogs.Count);
        Assert.Contains("먼저 [공유 폴더 만들기]로 공유를 만드세요.", App.Dialogs[0].Text);
        Assert.Equal("Pro 기능", App.Dialogs[1].Title);
        Assert.StartsWith("'" + feature + "' 기능은 Pro 라이선스에서 사용할 수 있습니다.", App.Dialogs[1].Text);
        Assert.Equal(left, TrialLeft(f));
        Assert.DoesNotContain("복사했습니다", App.Log(f).Substring(logLength));
    }

    // 25: the share list is read through WMI, which Mono lacks; the IP line still follows.
    [Fact]
    public void ListSharesLogsTheIps()
    {
        MainForm f = App.Form;
        App.Click(f, "④ 내 공유 목록 / IP 보기");
        App.WaitIdle(f);
        string log = App.Log(f);
        log = log.Substring(log.LastIndexOf("──── 이 PC의 공유 목록 ────"));
        Assert.Contains("  공유 목록 조회 실패: The method or operation is not implemented.", log);
        Assert.Contains("  이 PC의 IP: 10.213.7.1", log);
    }

    // 26: the share picked in UnshareDialog is gone from the next `net share`; the folder stays.
    [Fact]
    public void UnshareRemovesThePickedShare()
    {
        MainForm f = App.Form;
        App.Reset();
        string dir = Folder("old");
        Assert.Contains("old was shared successfully.", App.Run("net.exe", "share old=" + dir));
        App.On(s => s.Type == "UnshareDialog", (d, s) =>
        {
            ListViewItem row = App.Find<ListView>(d, x => true).Items.Cast<ListViewItem>().First(i => i.Text == "old");
            row.Selected = true;
            App.Find<Button>(d, b => b.Text == "선택한 공유 해제").PerformClick();
            return true;
        });
        App.On("공유 해제 확인", DialogResult.Yes);
        App.Click(f, "공유 해제하기");
        App.WaitIdle(f);
        Assert.Contains("✔ 'old' 공유를 해제했습니다.", App.Log(f));
        Assert.DoesNotMatch(@"(?m)^old\s", App.Run("net.exe", "share"));
        Assert.True(Directory.Exists(dir));
    }

    // 27: the diagnosis reads accounts through WMI (not on Mono), so its report has none and its
    // password button does not appear; the button's handler then sets a blank account's password.
    [Fact]
    public void ShareDiagReportsAndSetsAPassword()
    {
        MainForm f = App.Form;
        App.Reset();
        App.On("공유 접속 조건을 점검", DialogResult.Yes);
        App.Click(f, "공유 접속 진단 (이 PC)");
        App.WaitIdle(f);
        Seen report = App.WaitDialog(d => d.Type == "TextDialog");
        Assert.Equal("공유 접속 진단 (이 PC)", report.Title);
        Assert.Contains("✖ Server 서비스가 실행되고 있지 않습니다.", report.Text);
        Assert.Contains("계정 목록을 읽지 못했습니다.", report.Text);

        File.AppendAllText(App.StateFile("users.tsv"), "kim\t\t66049\tyes\n");
        App.On(s => s.Type == "SetPasswordDialog", (d, s) =>
        {
            foreach (TextBox t in d.Controls.OfType<TextBox>()) t.Text = "kim-pass-77";
            d.DialogResult = DialogResult.OK;
            return true;
        });
        App.On("계정의 비밀번호를 설정합니다", DialogResult.Yes);
        App.Ui(() => App.Call(f, "SetPasswordFlow", new List<string> { "kim" }));
        Assert.Contains("✔ 'kim' 계정에 비밀번호를 설정했습니다.", App.Log(f));
        Assert.Contains("kim\tkim-pass-77\t", App.ReadState("users.tsv"));
    }

    // 28: listener on (firewall rule, code), a request from the other PC's namespace sent by the
    // program's own PeerClient shows the notice, listener off removes the rule.
    [Fact]
    public void PeerHostReceivesARequestFromTheOtherPc()
    {
        MainForm f = App.Form;
        App.Reset();
        string exe = Path.Combine(App.State, "tmp", "peersend.exe");
        File.WriteAllText(Path.ChangeExtension(exe, ".cs"), PeerSender);
        Assert.StartsWith("rc=0", App.Run("mcs", "-out:" + exe + " " + Path.ChangeExtension(exe, ".cs")));
        App.On(s => s.Type == "PeerHostDialog" && s.Text.Contains("켜면"), (d, s) => { ((PeerHostDialog)d).StartRequested = true; d.DialogResult = DialogResult.OK; return true; });
        App.On("요청 받기'를 켭니다", DialogResult.Yes);
        App.Click(f, "요청 받기 켜기");
        string code = App.Ui(() => (string)App.Get(f, "peerCode"));
        Assert.Matches("^[0-9]{6}$", code);
        Assert.StartsWith("ShareMedic Peer (TCP 47310)\tdir=in", App.ReadState("firewall.tsv"));

        string other = App.OtherPc;
        Assert.Equal("rc=0 ok", App.Run("ip", "netns exec " + other + " mono " + exe + " " + typeof(PeerClient).Assembly.Location + " 10.213.7.1 " + code).Trim());
        Seen notice = App.WaitDialog(d => d.Type == "PeerNoticeDialog");
        Assert.Contains("OTHERPC (10.213.7.2)  에서 이 PC 의 공유 'docs' 에 접속하려 했는데 거절되었습니다 (오류 1326).", notice.Text);

        App.On(s => s.Type == "PeerHostDialog", (d, s) => { ((PeerHostDialog)d).StopRequested = true; d.DialogResult = DialogResult.OK; return true; });
        App.Click(f, "요청 받기 켜기");
        Assert.Contains("다른 PC 의 요청 받기를 껐습니다 (사용자가 중지)", App.Log(f));
        Assert.DoesNotContain("ShareMedic Peer", App.ReadState("firewall.tsv"));
    }

    // 29: the message shows the connect guide written for the last share.
    [Fact]
    public void HowToConnectShowsTheGuideForTheLastShare()
    {
        MainForm f = App.Form;
        App.Reset();
        App.Set(f, "lastShare", LastShare(null));
        App.Ui(() => App.Call(f, "UpdateShareInfo"));
        App.Click(f, "다른 PC 에서 접속하는 방법");
        App.Set(f, "lastShare", null);
        Assert.Equal("다른 PC 에서 접속하는 방법", App.Dialogs.Single().Title);
        Assert.Equal(ShareGuide.HowToConnect(ShareMode.Everyone), App.Dialogs.Single().Text);
    }

    // ---------- rules ----------

    // ShareRunner's verdicts: input and admin checks and the Server service stop before any change,
    // a failed account is fatal, a failed grant, closed port or failed connect only make it partial.
    [Theory]
    [InlineData("name", "failed", "", 0)]
    [InlineData("admin", "failed", "", 0)]
    [InlineData("server", "failed", "Server 서비스를 시작하세요.", 0)]
    [InlineData("user", "failed", "", 0)]
    [InlineData("none", "success", "", 1)]
    [InlineData("grant", "partial", "폴더 속성 > 보안 탭에서 권한을 직접 주세요.", 1)]
    [InlineData("port", "partial", "445 포트가 닫혀 있습니다.", 1)]
    [InlineData("connect", "partial", "", 1)]
    public void ShareRunnerVerdicts(string fault, string verdict, string todo, int creates)
    {
        var h = new FakeHost { Admin = fault != "admin", Server = fault != "server", UserCode = fault == "user" ? 2245 : 0,
            GrantCode = fault == "grant" ? 5 : 0, Port = fault != "port", ConnectCode = fault == "connect" ? 1326 : 0 };
        ShareRunner.Result r = ShareRunner.Run(h, @"C:\Share", fault == "name" ? "a/b" : "docs", true, true, true, "ShareUser", "pw-12345678");
        Assert.Equal(verdict, r.Verdict);
        Assert.Equal(creates, h.Calls.Count(c => c.StartsWith("CreateShare")));
        if (todo.Length > 0) Assert.Contains(todo, r.Todo);
        Assert.Equal(fault == "name" || fault == "admin", !h.Calls.Contains("ServerServiceRunning"));
    }

    // An existing share is deleted before the new one; if creation fails it is put back on its old
    // path and the result says whether that worked.
    [Theory]
    [InlineData(0, "restored")]
    [InlineData(2, "restore-failed")]
    public void ShareRunnerRestoresTheOldShare(int restoreCode, string restored)
    {
        var h = new FakeHost { Existing = true, CreateCode = 2118, RestoreCode = restoreCode };
        ShareRunner.Result r = ShareRunner.Run(h, @"C:\New", "docs", false, false, false, null, null);
        Assert.Equal("failed", r.Verdict);
        Assert.Equal(restored, r.OldRestored);
        Assert.Equal(new[] { "DeleteShare docs", "CreateShare docs C:\\New", "RestoreShare docs C:\\Old" }, h.Calls.Where(c => c.Contains(" ")));
    }

    // The same steps through the program's own WinShareHost on the stand-ins, with only the Server
    // service answered (Mono has no ServiceController): the account and the share are made. The
    // 445 probe finds no SMB server in this PC and Mono reads no \\127.0.0.1\ path, so it is partial.
    [Fact]
    public void ShareRunnerOnTheRealHostMakesTheAccountAndShare()
    {
        MainForm f = App.Form;
        string dir = Folder("team");
        Type t = typeof(MainForm).GetNestedType("WinShareHost", BindingFlags.NonPublic);
        object real = Activator.CreateInstance(t, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { f, dir, "TeamUser", "team-pw-1234" }, null);
        ShareRunner.Result r = ShareRunner.Run(new ServerOn(real).Host, dir, "team", true, false, true, "TeamUser", "team-pw-1234");
        Assert.Equal("partial", r.Verdict);
        Assert.Equal(new[] { "Server 서비스", "계정", "폴더(NTFS) 권한", "공유 생성" }, r.Steps.Where(s => s.Ok).Select(s => s.Name));
        Assert.Contains("TeamUser\tteam-pw-1234\t", App.ReadState("users.tsv"));
        Assert.Contains("team\t" + dir + "\tShareMedic\tTeamUser:CHANGE;Administrators:FULL", App.ReadState("shares.tsv"));
    }

    // CreateShare's rollback on failure: what the run changed inside its ChangeLog session (here
    // the account step's registry value) is put back and leaves the change log.
    [Fact]
    public void FailedShareRollsBackItsSession()
    {
        MainForm f = App.Form;
        Type changeLog = typeof(MainForm).GetNestedType("ChangeLog", BindingFlags.NonPublic);
        string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\SpecialAccounts\UserList";
        Func<object> hidden = () => Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key)?.GetValue("RollUser");
        App.Ui(() =>
        {
            object cl = App.Call(changeLog, "BeginSession");
            App.Call(f, "HideAccountAndFixGuestModel", "RollUser");
            App.Call(changeLog, "EndSession");
            Assert.Equal(0, hidden());
            Assert.Contains("UserList\\RollUser", App.ReadState("appdata/changes.log"));
            App.Call(f, "AutoRollback", cl, "공유 만들기 실패");
        });
        string log = App.Log(f);
        Assert.Contains("──── 공유 만들기 실패 → 이번 작업이 바꾼 설정 1개를 원래대로 되돌립니다 ────", log);
        Assert.Contains("자동 되돌리기 결과: 복원 1개", log);
        Assert.Null(hidden());
        Assert.DoesNotContain("RollUser", App.ReadState("appdata/changes.log"));
    }

    // ShareResult's level, title and sections follow the verdict, the to-do list and port 445.
    [Theory]
    [InlineData("failed", true, "fail", "✖ 공유 만들기 실패", "▼ 실패한 단계")]
    [InlineData("success", true, "done", "✔ 공유 만들기 완료", "▼ 다른 PC에서 접속하는 주소")]
    [InlineData("partial", true, "todo", "⚠ 공유 만들기 완료 - 추가 작업이 필요합니다", "1) 공유는 만들어졌지만 이 PC에서 직접 접속 시험이 끝까지 확인되지 않았습니다.")]
    [InlineData("success", false, "todo", "⚠ 공유 만들기 완료 - 추가 작업이 필요합니다", "1) 이 PC가 445 포트를 열고 있지 않습니다.")]
    public void ShareResultLevels(string verdict, bool portOk, string level, string first, string section)
    {
        var steps = new List<ShareLogic.Step> { new ShareLogic.Step("공유 생성", verdict != "failed", true, "") };
        ShareResult.View v = ShareResult.Build(verdict, steps, null, null, null, @"\\10.213.7.1\docs", @"PC\ShareUser", portOk);
        string text = ShareResult.Text(v);
        Assert.Equal(level, v.Level);
        Assert.Equal(first, text.Split('\n')[0].TrimEnd('\r'));
        Assert.Contains(section, text);
        Assert.Equal(level != "fail", text.Contains(@"\\10.213.7.1\docs"));
    }

    // ShareMode: the password button always wins; from the Everyone warning Yes switches (this
    // time only), No keeps Everyone, anything else cancels.
    [Theory]
    [InlineData(true, null, false, true, "pw")]
    [InlineData(false, "yes", false, true, null)]
    [InlineData(false, "no", false, false, "everyone")]
    [InlineData(false, "cancel", true, false, null)]
    public void ShareModeDecision(bool chosenPassword, string pick, bool cancel, bool usePw, string saved)
    {
        ShareMode.Outcome o = ShareMode.Decide(chosenPassword, pick);
        Assert.Equal(cancel, o.Cancel);
        Assert.Equal(usePw, o.UsePassword);
        if (!cancel) Assert.Equal(saved, ShareMode.SaveChoice(chosenPassword, o.Switched));
        if (saved != null) Assert.Equal(usePw, ShareMode.DefaultIsPassword(saved));
    }

    // The .bat saves and uses the account when the password is included (with % doubled), or asks
    // for it at the prompt.
    [Theory]
    [InlineData("p%w1", "cmdkey /add:10.213.7.1 /user:\"PC1\\ShareUser\" /pass:\"p%%w1\" >nul", "net use \"\\\\10.213.7.1\\docs\" /user:\"PC1\\ShareUser\" \"p%%w1\" /persistent:no")]
    [InlineData(null, "echo 계정 PC1\\ShareUser 의 비밀번호를 입력하세요. (입력한 글자는 보이지 않습니다)", "net use \"\\\\10.213.7.1\\docs\" /user:\"PC1\\ShareUser\" * /persistent:no")]
    public void AccessBatText(string password, string line1, string line2)
    {
        string[] lines = DiagLogic.BuildAccessBat("10.213.7.1", "PC1", "docs", "ShareUser", password).Split('\n');
        Assert.Equal("@echo off", lines[0]);
        Assert.Equal("net use \"\\\\10.213.7.1\\docs\" /delete /y >nul 2>&1", lines[3]);
        Assert.Equal(line1, lines[4]);
        Assert.Equal(line2, lines[5]);
        Assert.Equal("start \"\" explorer.exe \"\\\\10.213.7.1\\docs\"", lines[lines.Length - 2]);
    }

    // The access code carries address, PC, share, account and (only if given) the password, and a
    // changed character fails its checksum.
    [Theory]
    [InlineData("ShareUser", "pw|12")]
    [InlineData("ShareUser", null)]
    [InlineData("", null)]
    public void AccessCodeText(string account, string password)
    {
        string code = ShareCode.Encode("10.213.7.1", "PC1", "docs", account, password);
        ShareCodeInfo info;
        Assert.True(ShareCode.Decode("[ShareMedic 접속 코드]\r\n" + code + "\r\n", out info));
        Assert.Equal(new[] { "10.213.7.1", "PC1", "docs", account, password }, new[] { info.Ip, info.Machine, info.Share, info.Account, info.Password });
        char c = code[8] == 'A' ? 'B' : 'A';
        Assert.False(ShareCode.Decode(code.Substring(0, 8) + c + code.Substring(9), out info));
    }

    // ---------- helpers ----------

    static int TrialLeft(MainForm f) { return App.Ui(() => (int)App.Call(f, "TrialLeft")); }
    static int Count(string text, string part) { return (text.Length - text.Replace(part, "").Length) / part.Length; }

    static string Folder(string name)
    {
        string dir = Path.Combine(App.State, "data", name);
        Directory.CreateDirectory(dir);
        return dir;
    }

    // As CreateShare records it after a share was made.
    static ShareInfo LastShare(string account)
    {
        return new ShareInfo { Name = "docs", Account = account, Password = account == null ? null : "pw-12345678",
            Ip = "10.213.7.1", Machine = Environment.MachineName };
    }

    // Runs a on the UI thread after ms, once (for a dialog that must stay open for a while).
    static void Later(Form owner, int ms, Action a)
    {
        var t = new System.Windows.Forms.Timer { Interval = ms };
        t.Tick += delegate { t.Dispose(); if (!owner.IsDisposed) a(); };
        t.Start();
    }

    // The sender on the other PC: the program's own PeerRequest and PeerClient.Send, by reflection.
    const string PeerSender = @"using System; using System.Reflection;
class Send { static int Main(string[] a) {
  Assembly asm = Assembly.LoadFrom(a[0]);
  Type rt = asm.GetType(""PeerRequest"");
  object r = Activator.CreateInstance(rt, true);
  rt.GetField(""Name"").SetValue(r, ""OTHERPC""); rt.GetField(""Rc"").SetValue(r, 1326); rt.GetField(""Build"").SetValue(r, 26100);
  rt.GetField(""Edition"").SetValue(r, ""Professional""); rt.GetField(""Share"").SetValue(r, ""docs"");
  object[] args = { a[1], 47310, a[2], r, 5000, null };
  string reply = (string)asm.GetType(""PeerClient"").GetMethod(""Send"").Invoke(null, args);
  Console.WriteLine(reply ?? (""error: "" + args[5]));
  return reply == null ? 1 : 0; } }";

    // A host whose answers the test sets; Calls lists what ShareRunner asked (changes with arguments).
    class FakeHost : IShareHost
    {
        public bool Admin = true, Server = true, Existing, Port = true;
        public int UserCode, GrantCode, CreateCode, RestoreCode, ConnectCode;
        public List<string> Calls = new List<string>();
        bool made;
        public void Log(string text, bool error) { }
        public bool IsAdmin() { return Admin; }
        public bool ServerServiceRunning() { Calls.Add("ServerServiceRunning"); return Server; }
        public void FixRequiredSettings() { Calls.Add("FixRequiredSettings"); }
        public bool DriveReady(string folder) { return true; }
        public bool IsNetworkDrive(string folder) { return false; }
        public bool IsRemovable(string folder) { return false; }
        public bool FolderExists(string folder) { return true; }
        public int EnsureUser(string acct, string pw, out bool created) { created = true; return UserCode; }
        public int GrantFolder(string folder, string who, bool write) { return GrantCode; }
        public bool ShareExists(string name) { return Existing || made; }
        public string SharePath(string name) { return @"C:\Old"; }
        public int DeleteShare(string name) { Calls.Add("DeleteShare " + name); Existing = false; return 0; }
        public int CreateShare(string name, string folder, string acct, bool write, out string output)
        { Calls.Add("CreateShare " + name + " " + folder); output = ""; made = CreateCode == 0; return CreateCode; }
        public int RestoreShare(string name, string path) { Calls.Add("RestoreShare " + name + " " + path); made = RestoreCode == 0; return RestoreCode; }
        public bool Port445Open() { return Port; }
        public int ConnectLocal(string name, string acct, string pw) { return ConnectCode; }
        public bool CanListShare(string name) { return true; }
        public bool CanWriteShare(string name) { return true; }
    }

    // The program's WinShareHost with only ServerServiceRunning answered by the test.
    class ServerOn : RealProxy
    {
        readonly object real;
        public ServerOn(object real) : base(typeof(IShareHost)) { this.real = real; }
        public IShareHost Host { get { return (IShareHost)GetTransparentProxy(); } }
        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            object[] args = call.Args;
            object ret = call.MethodName == "ServerServiceRunning" ? true : ((MethodInfo)call.MethodBase).Invoke(real, args);
            return new ReturnMessage(ret, args, args.Length, call.LogicalCallContext, call);
        }
    }
}
