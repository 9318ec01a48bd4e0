// Jobs 30-47: the troubleshoot page, the three setting lists of the advanced page and the repair
// tools, each run from its button against the stand-ins; then the rules they rest on (the change
// journal and its rollback, EditionPolicy.NeededItems and the passwordless plan, the symptom
// guides' references to the window). No licence key is made: a gated job ends at its gate, and the
// settings a fix run applies past the gate are run through ApplyFixes' own work step.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Most job tests click a button on the shared window and read the log, the list rows, the
/// registry, the dialogs seen or the calls written to calls.log. Tests that change settings put
/// them back in finally, through RevertJournal or by writing the old value again.
/// </summary>
public class RepairTests
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// The client-side value key; RequireSecuritySignature here is 1 at the start of each test.
    /// </summary>
    const string Wks = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters";
    /// <summary>
    /// The policy key, where the guest-logon value is also checked.
    /// </summary>
    const string WksPol = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\LanmanWorkstation";
    /// <summary>
    /// The form's private nested change-journal type, used through its static Load and Save.
    /// </summary>
    static readonly Type ChangeLog = typeof(MainForm).GetNestedType("ChangeLog", BindingFlags.NonPublic);

    /// <summary>
    /// The form's view object holds the troubleshooting controls (lbSym, syms, rtSym, bSymAct) and
    /// ResetNetwork.
    /// </summary>
    static object View(MainForm f) { return App.Get(f, "view"); }
    static T Part<T>(object o, string name) { return (T)App.Get(o, name); }
    /// <summary>
    /// itemById maps an item id, such as sign or guest, to its FixItem.
    /// </summary>
    static FixItem Item(MainForm f, string id) { return Part<Dictionary<string, FixItem>>(f, "itemById")[id]; }
    /// <summary>
    /// lvItems maps the same ids to their rows in the three setting lists.
    /// </summary>
    static ListViewItem Row(MainForm f, string id) { return Part<Dictionary<string, ListViewItem>>(f, "lvItems")[id]; }
    /// <summary>
    /// Column 2 of a row holds the state the last diagnosis wrote.
    /// </summary>
    static string RowText(MainForm f, string id) { return App.Ui(() => Row(f, id).SubItems[2].Text); }
    static List<Undo.Entry> Journal() { return (List<Undo.Entry>)App.Call(ChangeLog, "Load"); }
    /// <summary>
    /// calls.log only grows during a test, so its length marks where the next calls begin.
    /// </summary>
    static int CallsMark() { return App.ReadState("calls.log").Length; }
    /// <summary>
    /// Substring from the mark returns only the calls made after CallsMark was taken.
    /// </summary>
    static string CallsSince(int mark) { return App.ReadState("calls.log").Substring(mark); }
    /// <summary>
    /// One dialog per line, in the form Type [Title] Text, for Contains checks and failure
    /// messages.
    /// </summary>
    static string Seen() { return string.Join("\n", App.Dialogs.Select(d => d.ToString())); }

    // ApplyFixes hands RunWork its work (backup, one change-log session per item with rollback of a
    // failing item, re-diagnosis) and AskReboot after the licence gate. Without a key the gate
    // stops a free user, so the test builds that same closure and gives it to RunWork.
    static void ApplyPastGate(MainForm f, List<FixItem> toRun, string title)
    {
        // Picks the nested private type that holds ApplyFixes' captured toRun field and has
        // methods whose names start with <ApplyFixes>.
        Type c = typeof(MainForm).GetNestedTypes(BindingFlags.NonPublic)
            .First(t => t.GetField("toRun") != null && t.GetMethods(Any).Any(m => m.Name.StartsWith("<ApplyFixes>")));
        // The second argument true lets Activator use a constructor that is not public.
        object o = Activator.CreateInstance(c, true);
        c.GetField("toRun").SetValue(o, toRun);
        c.GetField("title").SetValue(o, title);
        // <>4__this is the captured form that the methods of this type work on.
        c.GetField("<>4__this").SetValue(o, f);
        // Sorting on the number after the last '_' is numeric, so a method ending in _2 comes
        // before one ending in _10. steps[0] becomes the work and steps[1] the step run after it.
        Action[] steps = c.GetMethods(Any).Where(m => m.Name.StartsWith("<ApplyFixes>")).OrderBy(m => int.Parse(m.Name.Substring(m.Name.LastIndexOf('_') + 1)))
            .Select(m => (Action)Delegate.CreateDelegate(typeof(Action), o, m)).ToArray();
        // RunWork gets the work and its follow-up, the same pair ApplyFixes would pass once past
        // the gate.
        App.Ui(() => App.Call(f, "RunWork", steps[0], steps[1]));
        App.WaitIdle(f);
    }

    // Puts back every setting in the change journal with the program's own undo (ReadCurrent,
    // WriteBack), so the next test starts from the stand-in PC's first state.
    static void RevertJournal(MainForm f)
    {
        // The journal as saved in the change-log file.
        List<Undo.Entry> entries = Journal();
        // The form's private ReadCurrent and WriteBack are bound to the form as delegates, so Undo
        // can read and write each entry's target.
        var read = (Func<Undo.Entry, string>)Delegate.CreateDelegate(typeof(Func<Undo.Entry, string>), f, typeof(MainForm).GetMethod("ReadCurrent", Any));
        var write = (Action<Undo.Entry, string>)Delegate.CreateDelegate(typeof(Action<Undo.Entry, string>), f, typeof(MainForm).GetMethod("WriteBack", Any));
        // Prune trims the list using Revert's outcomes, and Save writes back what is left.
        Undo.Prune(entries, Undo.Revert(entries, read, write, true));
        App.Call(ChangeLog, "Save", entries);
    }

    // The log lines of item k of n in the last fix run.
    static string Segment(string log, int k, int n, string name)
    {
        // LastIndexOf takes the heading of the newest run. The segment runs to the next item's
        // heading or, for the last item, to the completion line; k=3, n=15 gives the text from
        // "(3/15) name" to "(4/15) ".
        int a = log.LastIndexOf("(" + k + "/" + n + ") " + name);
        Assert.True(a >= 0, "no log for " + name);
        return log.Substring(a, log.IndexOf(k < n ? "(" + (k + 1) + "/" + n + ") " : "════ 적용 완료", a) - a);
    }

    [Fact]
    public void Job30_EachSymptomShowsItsGuideAndActionButton()
    {
        MainForm f = App.Form;
        object v = View(f);
        // The navigation button's text begins with spaces, and Click matches text exactly.
        App.Click(f, "   문제 해결");
        // An empty UI call lets the page switch finish before the list is read.
        App.Ui(() => { });
        ListBox lb = Part<ListBox>(v, "lbSym");
        Array syms = Part<Array>(v, "syms");
        // The troubleshooting list holds 12 symptoms.
        Assert.Equal(12, App.Ui(() => lb.Items.Count));
        for (int i = 0; i < syms.Length; i++)
        {
            // Selecting index i runs the selection handler, which fills the guide box and the
            // action button.
            string title = App.Ui(() => { lb.SelectedIndex = i; return (string)lb.Items[i]; });
            Assert.StartsWith("[" + title + "]\n", App.Ui(() => Part<RichTextBox>(v, "rtSym").Text));
            // The action button shows the symptom's own ActionLabel and stays visible for every
            // symptom.
            Assert.Equal(Part<string>(syms.GetValue(i), "ActionLabel"), App.Ui(() => Part<Button>(v, "bSymAct").Text));
            Assert.True(App.Ui(() => Part<Button>(v, "bSymAct").Visible));
        }
        // 0x80070043: the guide carries the diagnosed state of the items it names
        App.Ui(() => lb.SelectedIndex = 1);
        // The guide for index 1 ends with the diagnosed state of the items it names.
        Assert.Contains("[이 PC 의 지금 상태]\n✔ 네트워크 공급자 순서에 LanmanWorkstation 포함", App.Ui(() => Part<RichTextBox>(v, "rtSym").Text));
    }

    [Fact]
    public void Job31_EachSymptomsButtonRunsItsAction()
    {
        MainForm f = App.Form;
        object v = View(f);
        App.Reset();
        // An empty target makes the symptom whose action needs a target ask for one, which
        // expect[3] looks for.
        App.Ui(() => Part<TextBox>(f, "txtTarget").Text = "");
        // lastDiagAt is set to its lowest value before the actions run.
        App.Set(f, "lastDiagAt", DateTime.MinValue);
        // One expectation per symptom, found by Contains in "page<curPage> <advanced
        // tab>\n<dialogs seen>". For example, "page3 프린터" means the action moved to page 3 with
        // the printer tab open.
        string[] expect = {
            "page0 ", "[연결 설정 복구] 다음 설정을 적용합니다.\n\n• 서비스 4개", "[연결 설정 복구] 다음 설정을 적용합니다.\n\n• 서비스 4개",
            "'상대 PC' 칸에 입력", "[구형 장치 호환 설정] 다음 설정을 적용합니다.\n\n• SMB 1.0/CIFS", "CredDialog [저장된 연결 / 자격 증명 정리]",
            "[공유 접속 진단] 이 PC의 공유 접속 조건을 점검합니다.", "ShareDialog", "ShareDialog", "page0 ", "page3 인터넷 복구", "page3 프린터" };
        for (int i = 0; i < expect.Length; i++)
        {
            // Each round goes back to page 2 first, because some actions switch pages.
            App.Ui(() => { App.Call(f, "Nav", 2); Part<ListBox>(v, "lbSym").SelectedIndex = i; });
            // ClearDialogs empties only the list of dialogs seen and keeps the rules, unlike
            // Reset.
            App.ClearDialogs();
            // Clicking inside pages[2] uses that page's action button even if another control
            // carries the same text.
            App.Click(Part<Panel[]>(f, "pages")[2], App.Ui(() => Part<Button>(v, "bSymAct").Text));
            string outcome = App.Ui(() => "page" + App.Get(f, "curPage") + " " + Part<TabControl>(f, "tabAdv").SelectedTab.Text + "\n" + Seen());
            Assert.True(outcome.Contains(expect[i]), i + ": " + outcome);
        }
    }

    [Fact]
    public void Job32_CopyGuideStopsAtTheGate()
    {
        MainForm f = App.Form;
        App.Reset();
        // The clipboard is primed with a known text; it must be unchanged after the gate.
        App.Ui(() => Clipboard.SetText("전"));
        App.Click(Part<Panel[]>(f, "pages")[2], "안내문 복사");
        Assert.Contains("'안내문 복사' 기능은 Pro 라이선스에서 사용할 수 있습니다.", Seen());
        Assert.Equal("전", App.Ui(() => Clipboard.GetText()));
    }

    [Fact]
    public void Job33_DiagnoseShowsEachItemsStateInItsList()
    {
        MainForm f = App.Form;
        // The hosts file and a spool file, both under the Windows folder in the state directory.
        string hosts = Path.Combine(App.State, "Windows", @"System32\drivers\etc\hosts"), spool = Path.Combine(App.State, "Windows", @"System32\spool\PRINTERS", "00002.SPL");
        string hostsText = File.ReadAllText(hosts);
        try
        {
            // Signing set to 0 makes the sign row read as not in use and show green.
            Registry.SetValue(Wks, "RequireSecuritySignature", 0);
            // One added hosts line gives the custom entry the hostscheck row counts.
            File.AppendAllText(hosts, "10.213.7.2 otherpc\r\n");
            File.WriteAllText(spool, "job");
            var lists = Part<ListView[]>(f, "lists");
            string[] tab = { "tp0", "tp1", "tp2" }, id = { "sign", "hostscheck", "spoolclear" };
            string[] state = { "사용 안 함", "항목 1개 (의도한 항목인지 확인)", "대기 파일 1개 (삭제 대상)" };
            for (int k = 0; k < 3; k++)
            {
                App.Ui(() => { foreach (ListViewItem r in lists[k].Items) r.SubItems[2].Text = "-"; });
                // Each tab has its own diagnose button.
                App.Click(Part<TabPage>(f, tab[k]), "진단");
                App.WaitIdle(f);
                Assert.Equal(state[k], RowText(f, id[k]));
                Assert.DoesNotContain("-", App.Ui(() => lists[k].Items.Cast<ListViewItem>().Select(r => r.SubItems[2].Text).ToList()));
            }
            Assert.Equal(Color.ForestGreen, App.Ui(() => Row(f, "sign").ForeColor));
            // A row that needs action, here the waiting spool file, is shown in red.
            Assert.Equal(Color.Firebrick, App.Ui(() => Row(f, "spoolclear").ForeColor));
        }
        finally
        {
            // Signing goes back to 1, the value later tests expect.
            Registry.SetValue(Wks, "RequireSecuritySignature", 1);
            File.WriteAllText(hosts, hostsText);
            File.Delete(spool);
        }
    }

    [Fact]
    public void Job34_PresetsAndSelectedItemsStopAtTheGate()
    {
        MainForm f = App.Form;
        App.Reset();
        // Confirmations are answered Yes, so each button goes on to its licence gate.
        App.On("다음 설정을 적용합니다", DialogResult.Yes);
        // A journal snapshot, compared at the end to show that nothing was changed.
        string journal = App.ReadState("appdata/changes.log");
        var presets = Part<Dictionary<string, string[]>>(f, "presets");
        var lists = Part<ListView[]>(f, "lists");
        // Each row holds a tab, a button text, and a preset key or a list index.
        string[,] buttons = { { "tp0", "기본 복구", "base" }, { "tp0", "업데이트 후 호환 설정", "compat" }, { "tp0", "구형 장치 호환 설정", "legacy" },
            { "tp1", "인터넷 연결 일괄 복구", "inet" }, { "tp2", "0x0000011b 해결", "p11b" }, { "tp2", "0x00000709 해결", "p709" },
            { "tp2", "0x00000bcb 해결", "pbcb" }, { "tp0", "선택 항목 적용", "0" }, { "tp1", "선택 항목 적용", "1" }, { "tp2", "선택 항목 적용", "2" } };
        for (int i = 0; i < buttons.GetLength(0); i++)
        {
            string key = buttons[i, 2];
            // A preset key gives the names of its items. A list index checks only row 1 of that
            // list and clears every other row in all lists, so only that row's name is expected.
            List<string> names = presets.ContainsKey(key) ? presets[key].Select(id => Item(f, id).Name).ToList()
                : App.Ui(() => { foreach (ListView l in lists) foreach (ListViewItem r in l.Items) r.Checked = r.Index == 1 && l == lists[int.Parse(key)]; return new List<string> { lists[int.Parse(key)].Items[1].Text }; });
            App.ClearDialogs();
            App.Click(Part<TabPage>(f, buttons[i, 0]), buttons[i, 1]);
            // Exactly two dialogs: the confirmation and the gate.
            Assert.Equal(2, App.Dialogs.Count);
            Assert.Equal(buttons[i, 1], App.Dialogs[0].Title);
            // The confirmation text is cut before a "\n\n※" note or the "\n\n진행" question; the
            // part left must be the bulleted item names.
            Assert.Equal("다음 설정을 적용합니다.\n\n" + string.Join("\n", names.Select(n => "• " + n)), App.Dialogs[0].Text.Split(new[] { "\n\n※", "\n\n진행" }, StringSplitOptions.None)[0]);
            Assert.StartsWith("'설정 자동 적용' 기능은 Pro 라이선스에서 사용할 수 있습니다.", App.Dialogs[1].Text);
        }
        // After ten gated runs the journal and the signing value are still as before.
        Assert.Equal(journal, App.ReadState("appdata/changes.log"));
        Assert.Equal(1, Registry.GetValue(Wks, "RequireSecuritySignature", null));
    }

    [Fact]
    public void Job34_PastTheGate_BackupEachItemsFixRollbackOfTheFailingItemRediagnosisReboot()
    {
        MainForm f = App.Form;
        App.Reset();
        var items = Part<List<FixItem>>(f, "items");
        FixItem guest = Item(f, "guest");
        // an item that fails half-way: it writes the two guest-logon values, then throws
        var failing = new FixItem { Id = "failing", Name = "도중에 실패하는 항목", Fix = delegate { guest.Fix(); throw new Exception("시험용 실패"); } };
        // Expected text per item id inside its log segment; several items end with the platform's
        // "not implemented" or "not supported" error.
        var expect = new Dictionary<string, string> {
            { "smb1", "오류: The method or operation is not implemented." }, { "sign", "클라이언트 SMB 서명 요구 해제 완료" },
            { "svc4", "- LanmanWorkstation : 이 PC에 없는 서비스 (건너뜀)" }, { "webclient", "- WebClient : 이 PC에 없는 서비스 (건너뜀)" },
            { "repair", "시스템 복구를 별도 창에서 시작했습니다" }, { "netreset", "Successfully reset the Winsock Catalog." },
            { "provider", "공급자 순서: RDPNP,LanmanWorkstation,webclient (재부팅 후 적용)" }, { "bind", "PowerShell을 찾을 수 없어" },
            { "limitblank", "빈 암호 계정의 네트워크 로그인 허용 완료" }, { "netbios", "오류: The method or operation is not implemented." },
            { "firewall", "오류: Unmanaged activation is not supported" }, { "profile", "오류: The method or operation is not implemented." },
            { "srvsvc", "- LanmanServer : 이 PC에 없는 서비스 (건너뜀)" }, { "srvsign", "서버측 SMB 서명 요구 해제 완료" },
            { "failing", "보안되지 않은 게스트 로그온 허용 완료" },
            { "inetcheck", "점검 전용 항목입니다." }, { "ipreset", "DNS / ARP / NetBIOS 캐시 초기화 완료" },
            { "adapters", "오류: The method or operation is not implemented." }, { "adaprestart", "오류: The method or operation is not implemented." },
            { "proxy", "프록시 해제 완료" }, { "hostscheck", "hosts 파일에 사용자 정의 항목이 없습니다." },
            { "rpcpriv", "RpcAuthnLevelPrivacyEnabled=0 설정 완료" }, { "pnp", "RestrictDriverInstallationToAdministrators=0 설정 완료" },
            { "defprn", "기본 프린터 자동 관리 해제 완료" }, { "spooler", "오류: The method or operation is not implemented." },
            { "spoolclear", "인쇄 대기 파일 1개 삭제, 스풀러 시작" } };
        try
        {
            // One waiting print file, so the spoolclear item reports deleting 1.
            File.WriteAllText(Path.Combine(App.State, "Windows", @"System32\spool\PRINTERS", "00001.SPL"), "job");
            for (int tab = 0; tab < 3; tab++)
            {
                // All items of the tab in list order, with guest swapped for the failing item.
                List<FixItem> run = items.Where(i => i.Tab == tab).Select(i => i == guest ? failing : i).ToList();
                ApplyPastGate(f, run, "선택 항목 적용");
                string log = App.Log(f);
                // Item k's segment, from its heading to the next one, must hold that item's
                // expected text.
                for (int k = 0; k < run.Count; k++)
                    Assert.Contains(expect[run[k].Id], Segment(log, k + 1, run.Count, run[k].Name));
                // Each run ends with a reboot prompt. ClearDialogs follows so that the next tab's
                // wait cannot match the old one.
                Assert.Contains("[재부팅 필요]", App.WaitFor(Seen, "[재부팅 필요]"));
                App.ClearDialogs();
            }
            // The failing item is item 3 of the 15 on tab 0.
            string fail = Segment(App.Log(f), 3, 15, failing.Name);
            Assert.Contains("'도중에 실패하는 항목' 적용 중 오류 → 이번 작업이 바꾼 설정 2개를 원래대로 되돌립니다", fail);
            Assert.Contains("자동 되돌리기 결과: 복원 2개 · 이미 원래 값 0개 · 건너뜀 0개 · 실패 0개", fail);
            // Signing, changed by an earlier item of the same run, stays 0, so only the failing
            // item's session was rolled back.
            Assert.Equal(0, Registry.GetValue(Wks, "RequireSecuritySignature", null));
            // The two guest values the failing item wrote are gone from both keys.
            Assert.Null(Registry.GetValue(Wks, "AllowInsecureGuestAuth", null));
            Assert.Null(Registry.GetValue(WksPol, "AllowInsecureGuestAuth", null));
            List<string> journal = Journal().Select(e => e.Target).ToList();
            Assert.Contains(@"HKLM\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters\RequireSecuritySignature", journal);
            // The journal keeps the signing change and has no guest entries.
            Assert.DoesNotContain(journal, t => t.EndsWith("AllowInsecureGuestAuth"));
            Assert.Equal("사용 안 함", RowText(f, "sign"));
            // Re-diagnosis shows the guest item as not configured in either place.
            Assert.Equal("정책:구성 안 됨 / 설정:-", RowText(f, "guest"));
            string backup = Part<string>(f, "WorkDir");
            // The backup step exported both services' keys into WorkDir.
            Assert.True(File.Exists(Path.Combine(backup, "LanmanWorkstation.reg")) && File.Exists(Path.Combine(backup, "LanmanServer.reg")));
        }
        finally { RevertJournal(f); File.Delete(Path.Combine(App.State, "Windows", @"System32\spool\PRINTERS", "00001.SPL")); }
    }

    [Fact]
    public void Job35_SelectAllThenClearAll()
    {
        MainForm f = App.Form;
        var lists = Part<ListView[]>(f, "lists");
        for (int k = 0; k < 2; k++)
        {
            // Only the first row is checked, so the first click must check all rows and the second
            // clear them all.
            App.Ui(() => { foreach (ListViewItem r in lists[k].Items) r.Checked = r.Index == 0; });
            App.Click(Part<TabPage>(f, "tp" + k), "전체 선택 / 해제");
            Assert.True(App.Ui(() => lists[k].Items.Cast<ListViewItem>().All(r => r.Checked)));
            App.Click(Part<TabPage>(f, "tp" + k), "전체 선택 / 해제");
            Assert.True(App.Ui(() => lists[k].Items.Cast<ListViewItem>().All(r => !r.Checked)));
        }
    }

    [Fact]
    public void Job36_PrinterSecurityRestoreWritesTheProtectedValues()
    {
        MainForm f = App.Form;
        App.Reset();
        App.On("프린터 보안 설정을 보호 상태로 되돌립니다", DialogResult.Yes);
        int mark = CallsMark();
        try
        {
            // Fix writes the weakened values, so the restore has something to put back.
            Item(f, "rpcpriv").Fix();
            Item(f, "pnp").Fix();
            App.Click(f, "프린터 보안 설정 원복");
            App.WaitIdle(f);
            // Both printer values read 1 after the restore.
            Assert.Equal(1, Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print", "RpcAuthnLevelPrivacyEnabled", null));
            Assert.Equal(1, Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows NT\Printers\PointAndPrint", "RestrictDriverInstallationToAdministrators", null));
            Assert.True(File.Exists(Path.Combine(Part<string>(f, "WorkDir"), "LanmanWorkstation.reg")));
            // The spooler is stopped and then started, in this order.
            Assert.Contains("net.exe stop Spooler /y\nnet.exe start Spooler\n", CallsSince(mark));
            // the spooler's state comes from ServiceController, which Mono lacks: the job stops there
            string log = App.Log(f);
            // The search starts at the newest section header of this job.
            Assert.Contains("  보호 설정 복원 완료", log = log.Substring(log.LastIndexOf("──── 프린터 보안 설정 원복 ────")));
            Assert.Contains("오류: The method or operation is not implemented.", log);
            // The job stops at the error and no new diagnosis follows.
            Assert.DoesNotContain("진단 시작", log);
        }
        finally { RevertJournal(f); }
    }

    [Fact]
    public void Job37_PasswordlessSetupForBothRolesStopsAtTheGate()
    {
        MainForm f = App.Form;
        App.Reset();
        // No connection evidence, so the plan comes only from edition, build and settings.
        App.Set(f, "lastAnonRc", null);
        bool? guestButton = null;
        App.On(s => s.Type == "PasswordlessDialog", (d, s) =>
        {
            // Only the first dialog's guest button state is kept.
            if (guestButton == null) guestButton = App.Find<Button>(d, b => b.Text == "게스트 접속 허용 (한 번에)").Enabled;
            Button apply = App.Find<Button>(d, b => b.Text.StartsWith("이 설정 "));
            // The apply button is clicked through its protected OnClick, as App.Click does.
            typeof(Button).GetMethod("OnClick", Any).Invoke(apply, new object[] { EventArgs.Empty });
            return true;
        });
        App.On("다음 설정을 적용합니다", DialogResult.Yes);
        App.Click(f, "비밀번호 없는 접속 받기");
        App.Click(f, "비밀번호 없는 공유 복구");
        // Each button shows its dialog, then a confirmation and the gate.
        Assert.Equal(new[] { "PasswordlessDialog", "MessageBoxForm", "MessageBoxForm", "PasswordlessDialog", "MessageBoxForm", "MessageBoxForm" }, App.Dialogs.Select(d => d.Type));
        Assert.Contains("이 PC 가 공유 폴더를 제공할 때", App.Dialogs[0].Text);
        // For this PC as the sharing side, the plan holds only the server signing item.
        Assert.StartsWith("다음 설정을 적용합니다.\n\n• " + Item(f, "srvsign").Name + "\n\n", App.Dialogs[1].Text);
        Assert.Contains("이 PC 가 다른 PC(Windows 10 등)의 공유에 접속할 때", App.Dialogs[3].Text);
        // For this PC as the connecting side, it holds client signing, then guest logon.
        Assert.StartsWith("다음 설정을 적용합니다.\n\n• " + Item(f, "sign").Name + "\n• " + Item(f, "guest").Name + "\n\n", App.Dialogs[4].Text);
        Assert.True(App.Dialogs[2].Text.StartsWith("'설정 자동 적용' 기능은 Pro") && App.Dialogs[5].Text.StartsWith("'설정 자동 적용' 기능은 Pro"));
        // Guest account state (WMI) and the local guest probe (ServiceController) are out of Mono's
        // reach, so the plan never enables [게스트 접속 허용 (한 번에)]; its Click is done by hand
        Assert.False(guestButton);
        App.Reset();
        // This time the dialog asks for the one-step guest opening instead of the plan.
        App.On(s => s.Type == "PasswordlessDialog", (d, s) => { ((PasswordlessDialog)d).OpenGuest = true; d.DialogResult = DialogResult.OK; return true; });
        App.On("다음 설정을 적용합니다", DialogResult.Yes);
        App.Click(f, "비밀번호 없는 접속 받기");
        Assert.Equal("게스트 접속 허용", App.Dialogs[1].Title);
        Assert.StartsWith("다음 설정을 적용합니다.\n\n• " + Item(f, "guesthost").Name + "\n\n", App.Dialogs[1].Text);
        Assert.StartsWith("'설정 자동 적용' 기능은 Pro", App.Dialogs[2].Text);
        // past the gate, the guest fix stops where the built-in Guest account is read through WMI
        ApplyPastGate(f, new List<FixItem> { Item(f, "guesthost") }, "게스트 접속 허용");
        // Past the gate the item stops with an error, because no built-in Guest account was found.
        Assert.Contains("  오류: 이 PC 에서 내장 Guest 계정을 찾지 못했습니다.", Segment(App.Log(f), 1, 1, Item(f, "guesthost").Name));
    }

    [Fact]
    public void Job38_UndoPutsAFixedValueBack()
    {
        MainForm f = App.Form;
        App.Reset();
        App.On("바꾸기 전 값으로 되돌립니다", DialogResult.Yes);
        try
        {
            // Fix writes 0 and records 1 as the value before it in the journal.
            Item(f, "sign").Fix();
            Assert.Equal(0, Registry.GetValue(Wks, "RequireSecuritySignature", null));
            App.Click(f, "원래대로 되돌리기");
            App.WaitIdle(f);
            // A journal line reads: registry target, the value now, then the value before it in
            // parentheses.
            string line = @"레지스트리 HKLM\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters\RequireSecuritySignature: 0 (바꾸기 전 1)";
            Assert.Contains("• " + line, App.Dialogs[0].Text);
            Assert.Equal(1, Registry.GetValue(Wks, "RequireSecuritySignature", null));
            Assert.Contains("✔ 복원  " + line, App.Log(f));
            // A restored entry is removed from the journal.
            Assert.DoesNotContain(Journal(), e => e.Target.EndsWith(@"Parameters\RequireSecuritySignature") && e.Target.Contains("LanmanWorkstation"));
            // The row is diagnosed again and once more asks for action.
            Assert.Equal("사용 (서명 필수) → 조치 필요", RowText(f, "sign"));
            Assert.Contains("[재부팅 필요]", App.WaitFor(Seen, "[재부팅 필요]"));
        }
        finally { RevertJournal(f); }
    }

    [Fact]
    public void Job39_FullNetworkResetStopsAtTheGate()
    {
        MainForm f = App.Form;
        App.Reset();
        App.On("모든 네트워크 어댑터를 제거 후 재설치합니다", DialogResult.Yes);
        int mark = CallsMark();
        App.Click(f, "완전 네트워크 초기화");
        // Dialogs[0] is the confirmation and Dialogs[1] the gate.
        Assert.StartsWith("'완전 네트워크 초기화' 기능은 Pro 라이선스에서 사용할 수 있습니다.", App.Dialogs[1].Text);
        // No program was run before the gate.
        Assert.Equal("", CallsSince(mark));
        // the work RunWork gets past the gate, then its reboot prompt
        App.Call(View(f), "ResetNetwork");
        // ResetNetwork, called directly, runs the winsock reset and then netcfg -d.
        Assert.Equal("netsh.exe winsock reset\nnetcfg.exe -d\n", CallsSince(mark));
        App.Ui(() => App.Call(f, "AskReboot"));
        // The reboot prompt is the third dialog seen.
        Assert.Equal("재부팅 필요", App.Dialogs[2].Title);
    }

    [Fact]
    public void Job40_SidOverrideIsSavedAndRecorded()
    {
        MainForm f = App.Form;
        App.Reset();
        App.On("SID 중복 검사 임시 해제", DialogResult.Yes);
        try
        {
            App.Click(f, "SID 중복 검사 해제");
            // The confirmation shows SidLogic's text unchanged.
            Assert.Equal(SidLogic.KirConfirmText(), App.Dialogs[0].Text);
            Assert.Equal(0, Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + SidLogic.KirKey, SidLogic.KirValueName, null));
            // The journal records the value as absent before and dword:0 after.
            Assert.Contains(Journal(), e => e.Target == @"HKLM\" + SidLogic.KirKey + @"\1517186191" && e.Before == "<없음>" && e.After == "dword:0");
            Assert.Contains("SID 중복 검사 임시 해제 값(1517186191=0)을 저장했습니다.", App.Log(f));
        }
        finally { RevertJournal(f); }
    }

    [Fact]
    public void Job41_RebootRunsShutdown()
    {
        MainForm f = App.Form;
        App.Reset();
        App.On("지금 재부팅할까요?", DialogResult.Yes);
        int mark = CallsMark();
        App.Click(f, "재부팅");
        // Shutdown is started with a restart and no delay, as the only call.
        Assert.Equal("shutdown.exe /r /t 0\n", App.WaitFor(() => CallsSince(mark), "shutdown.exe"));
    }

    [Fact]
    public void Job42_CleanSavedCredentialsStopsAtTheGate()
    {
        MainForm f = App.Form;
        App.Reset();
        string listed = null;
        // The rule keeps the checked entries joined by '|' and accepts the dialog.
        App.On(s => s.Type == "CredDialog", (d, s) => { listed = string.Join("|", ((CredDialog)d).List.CheckedItems.Cast<string>()); d.DialogResult = DialogResult.OK; return true; });
        App.Call(f, "StoreCred", "10.213.7.2", "shareuser", "share-pass-1");
        try
        {
            App.Click(f, "저장된 연결 정리");
            Assert.Contains("[도메인 암호]  10.213.7.2   (사용자: shareuser)", listed);
            Assert.StartsWith("'저장된 연결 정리' 기능은 Pro 라이선스에서 사용할 수 있습니다.", App.Dialogs[1].Text);
            // The gate stopped the job, so the stored credential is still there.
            Assert.Contains("10.213.7.2\tshareuser", App.ReadState("creds.tsv"));
        }
        finally { App.Call(f, "RunProc", "cmdkey.exe", "/delete:10.213.7.2", true, 30); }
    }

    [Fact]
    public void Job43_PasswordCheckOfMyAccount()
    {
        MainForm f = App.Form;
        App.Click(f, "내 계정 비밀번호 점검");
        App.WaitIdle(f);
        string log = App.Log(f);
        Assert.Contains("  ✔ 이 계정에는 비밀번호가 설정되어 있습니다.", log.Substring(log.LastIndexOf("──── 내 계정 비밀번호 점검: " + Environment.UserName + " ────")));
    }

    [Fact]
    public void Job44_CopyRequestTextForTheOtherPc()
    {
        MainForm f = App.Form;
        App.Reset();
        // what a connection check without an account leaves after the other PC refused it (1326)
        App.Set(f, "lastAnonRc", 1326);
        // With a refused logon on record for this host, the copied text includes that code.
        App.Set(f, "lastAnonHost", "10.213.7.2");
        try
        {
            App.Ui(() => Clipboard.SetText("전"));
            App.Click(f, "상대 PC 안내문 복사");
            // The first local address is the one the copied text is expected to name.
            string me = ((List<string>)App.Call(typeof(MainForm), "LocalIps"))[0];
            Assert.Equal(HostRequestMessage.Build(Environment.MachineName, me, "10.213.7.2", "", 1326), App.Ui(() => Clipboard.GetText()));
            // A message confirms the copy.
            Assert.StartsWith("공유하는 PC 담당자에게 보낼 안내문을 복사했습니다.", App.Dialogs[0].Text);
        }
        finally { App.Set(f, "lastAnonRc", null); App.Set(f, "lastAnonHost", ""); }
    }

    [Fact]
    public void Job45_OpenCredentialManagerNetworkSettingsHostsAndBackupFolder()
    {
        MainForm f = App.Form;
        App.Reset();
        string backup = Part<string>(f, "WorkDir");
        int mark = CallsMark();
        // Without a backup folder, the button only explains that none exists; Backup then creates
        // it and the mark moves past Backup's calls.
        if (!Directory.Exists(backup))
        {
            App.Click(f, "백업 폴더 열기");
            Assert.Equal("아직 백업이 없습니다. (설정 적용 시 바탕화면에 자동 생성)", App.Dialogs[0].Text);
            App.Call(f, "Backup");
            mark = CallsMark();
        }
        App.Click(f, "자격 증명 관리자 열기");
        // ms-settings: has no handler under Mono; the code's own catch leaves nothing to see
        App.Click(f, "네트워크 설정 열기");
        App.Click(f, "hosts 파일 열기");
        App.Click(f, "백업 폴더 열기");
        string root = Environment.GetEnvironmentVariable("SystemRoot");
        string[] expect = { "control.exe /name Microsoft.CredentialManager", "explorer.exe " + backup, "notepad.exe " + Path.Combine(root, @"System32\drivers\etc\hosts") };
        // Three lines each ending in '\n' split into four parts, so "more than three" means all
        // three calls are in.
        App.WaitFor(() => CallsSince(mark).Split('\n').Length > expect.Length ? "all" : "", "all");
        // Sorted so launch order does not matter; the expected array is already in sorted order.
        Assert.Equal(expect, CallsSince(mark).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(l => l));
    }

    [Fact]
    public void Job46_AbortFreesTheWindowWhileTheJobGoesOn()
    {
        MainForm f = App.Form;
        App.Reset();
        App.On("화면을 풀까요?", DialogResult.Yes);
        var go = new ManualResetEventSlim();
        // The work blocks for up to 30 s on go, and there is no follow-up step.
        App.Ui(() => App.Call(f, "RunWork", (Action)delegate { go.Wait(30000); }, null));
        // While work runs, busy is true and the connect button is disabled.
        Assert.True(App.Ui(() => (bool)App.Get(f, "busy") && !Part<Button>(f, "bConnect").Enabled));
        App.Click(f, "작업 중단");
        // The abort frees the window at once although the work is still blocked.
        Assert.True(App.Ui(() => !(bool)App.Get(f, "busy") && Part<Button>(f, "bConnect").Enabled));
        Assert.Contains("사용자가 [작업 중단]으로 화면을 풀었습니다", App.Log(f));
        go.Set();
        // Once released, the work finishes late; the log note is polled for up to 5 s.
        for (int i = 0; i < 50 && !App.Log(f).Contains("(중단했던 이전 작업이 뒤늦게 끝났습니다."); i++) Thread.Sleep(100);
        Assert.Contains("(중단했던 이전 작업이 뒤늦게 끝났습니다. 결과는 위 기록을 확인하세요.)", App.Log(f));
    }

    [Fact]
    public void Job47_SaveThenClearTheLog()
    {
        MainForm f = App.Form;
        // The saved file begins with a fixed two-line header (a title line and a blank line).
        string file = Path.Combine(Part<string>(f, "WorkDir"), "log.txt"), head = "ShareMedic v4.0.52 - https://gallabex.com\r\n\r\n";
        // A line is added so that the saved log is not empty.
        App.Call(f, "Log", "저장할 줄", Color.Black);
        string before = App.Log(f);
        App.Click(f, "기록 저장");
        // The file holds the header followed by the log text exactly as shown.
        Assert.Equal(head + before, File.ReadAllText(file));
        Assert.Contains("로그 저장: " + file, App.Log(f));
        App.Click(f, "기록 지우기");
        Assert.Equal("", App.Log(f));
        // A second button with another label also saves; after clearing, the file holds only the
        // header.
        App.Click(f, "로그 저장");
        Assert.Equal(head, File.ReadAllText(file));
    }

    // ---- the rules these jobs rest on ----

    [Theory]
    [InlineData("dword:1", "dword:0", "dword:5", "dword:1>dword:5")]   // a later change keeps the first before
    [InlineData("dword:1", "dword:0", "dword:1", "")]                  // back at the first value: dropped
    [InlineData("<없음>", "sz:a\tb\nc%", null, "<없음>>sz:a\tb\nc%")]  // TAB, newline and % survive the file
    [InlineData("dword:1", "dword:1", null, "")]                       // no change: nothing recorded
    public void JournalKeepsTheFirstBeforeValue(string before, string after, string again, string expect)
    {
        // Each InlineData row gives a first change, an optional second change and the journal
        // expected after a round trip.
        var journal = new List<Undo.Entry>();
        Undo.Record(journal, "reg", @"HKLM\SYSTEM\Key\Value", before, after);
        // The target differs only in case and still hits the same entry: 1→0 then 0→5 gives 1>5,
        // and 0→1 leaves nothing.
        if (again != null) Undo.Record(journal, "reg", @"hklm\system\key\VALUE", after, again);
        // Serialize and Load must carry tab, newline and % through the file unchanged.
        journal = Undo.Load(Undo.Serialize(journal));
        Assert.Equal(expect, string.Join(",", journal.Select(e => e.Before + ">" + e.After)));
    }

    [Theory]
    [InlineData("dword:0", "restored", "dword:1", "dword:1", "")]
    [InlineData("dword:0", "restored", "dword:1", "dword:5", "dword:5>dword:1")]   // an earlier job's change stays in the journal
    [InlineData("dword:1", "skipped", "dword:1", "dword:1", "")]
    [InlineData("dword:7", "changed", "dword:7", "dword:1", "dword:1>dword:0")]   // changed by hand since: left alone
    [InlineData("fails", "failed", "fails", "dword:1", "dword:1>dword:0")]
    public void RollbackUndoesOnlyTheSessionsOwnChangeAndCorrectsTheJournal(string now, string state, string left, string journalBefore, string journalLeft)
    {
        // The session changed 1 to 0; the journal's entry for the same target began at
        // journalBefore. now is the value found when rolling back.
        var session = new Undo.Session();
        session.Record("reg", @"HKLM\K\V", "dword:1", "dword:0");
        var journal = new List<Undo.Entry>();
        Undo.Record(journal, "reg", @"HKLM\K\V", journalBefore, "dword:0");
        string value = now;
        // Reading throws for "fails". Otherwise a current 0 is written back to 1 (restored), 1 is
        // skipped, and 7 is left alone as changed.
        List<Undo.Outcome> r = session.Rollback(e => value == "fails" ? throw new IOException("x") : value, (e, v) => value = v);
        // A restore with journalBefore 1 drops the entry; with 5, the entry becomes 5>1.
        session.ReconcileJournal(journal, r);
        Assert.Equal(state, r.Single().State);
        Assert.Equal(left, value);
        Assert.Equal(journalLeft, string.Join(",", journal.Select(e => e.Before + ">" + e.After)));
    }

    [Theory]
    [InlineData("host", 26100, "Professional", null, null, null, null, null, null, "srvsign")]
    [InlineData("client", 26100, "Professional", null, null, null, null, null, null, "sign,guest")]
    [InlineData("both", 26100, "Professional", null, 1, null, 1, null, null, "srvsign,sign,guest")]
    [InlineData("both", 26100, "Core", null, null, null, null, null, null, "guest")]          // 24H2 Home: no signing, guest unknown
    [InlineData("both", 22631, "Professional", null, null, null, null, null, null, "")]       // before 24H2
    [InlineData("client", 19045, "Enterprise", null, null, null, null, null, null, "guest")]  // Enterprise blocks guests since 1709
    [InlineData("both", 26100, "Professional", 0, 1, 1, 0, 1, 0, "sign")]                    // a policy wins over the service value
    [InlineData("nobody", 26100, "Professional", null, null, null, null, null, null, "")]
    public void NeededItemsFollowEditionBuildAndSettings(string role, int build, string edition, int? srvPol, int? srvSvc, int? cliPol, int? cliSvc, int? guestPol, int? guestSvc, string expect)
    {
        // Expected ids in plan order; a null stands for a setting that is not present.
        Assert.Equal(expect, string.Join(",", EditionPolicy.NeededItems(role, build, edition, srvPol, srvSvc, cliPol, cliSvc, guestPol, guestSvc)));
    }

    [Theory]
    [InlineData(1272, "srvsign,sign,guest", false)]
    [InlineData(-1067646973, "srvsign,sign,guest", false)]   // 0xC05D0003
    [InlineData(1326, "srvsign", true)]                      // the sharing PC refused: nothing to change here
    [InlineData(0, "srvsign,sign,guest", false)]
    public void ConnectionEvidenceMovesThePlan(int rc, string ids, bool hostFirst)
    {
        // The last argument is the connection result; 1326 leaves only the sharing side's item and
        // puts the host first.
        PasswordlessPlan.Plan p = PasswordlessPlan.Build("both", 26100, "Professional", null, null, null, null, null, null, null, rc);
        Assert.Equal(ids, string.Join(",", p.ItemIds));
        Assert.Equal(hostFirst, p.HostFirst);
    }

    [Fact]
    public void SymptomGuidesNameOnlyPartsOfTheWindow()
    {
        MainForm f = App.Form;
        Array syms = Part<Array>(View(f), "syms");
        var names = new List<string>();
        Action<Control> walk = null;
        // Collects the trimmed texts of every button, label and tab page in the window.
        walk = c => { foreach (Control k in c.Controls) { if (k is Button || k is Label || k is TabPage) names.Add(k.Text.Trim()); walk(k); } };
        App.Ui(() => walk(f));
        foreach (object s in syms)
        {
            // Every symptom has an action.
            Assert.NotNull(Part<Action>(s, "Action"));
            // the title line, the state and last-test headers and the diagnosed item lines are not references
            string text = string.Join("\n", Part<string>(s, "Text").Split('\n').Skip(1).Where(l => !l.StartsWith("[이 PC") && !l.StartsWith("[마지막") && !"✔✖•".Contains(l.Length > 0 ? l[0] : ' ')));
            // Each bracketed name in the remaining guide text must name something in the window.
            foreach (Match m in Regex.Matches(text, @"\[([^\]\n]+)\]"))
            {
                string name = m.Groups[1].Value;
                // A name may be a path such as "A > B". Each part must equal a collected text or
                // end one after a space.
                Assert.True(name.Split(new[] { " > " }, StringSplitOptions.None).All(n => names.Any(t => t == n || t.EndsWith(" " + n))), name);
            }
        }
    }
}
