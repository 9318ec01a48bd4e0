// Start-up and shutdown jobs (elevation, licence load, post-reboot check, leftover peer rule, close),
// the report jobs (diagnostic report, compatibility report, copied error report, about) and the
// licence jobs (licence dialog, manual activation, USB code and bundle, the Pro gate and its
// trials); then the rules they rest on: ElevateLogic, CompatReport.Build, ReportTags and the trial
// counter.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class ReportTests
{
    /// <summary>
    /// Registry path under HKLM that holds the License and Trial values these tests read and
    /// restore through Reg and SetReg.
    /// </summary>
    const string LicKey = @"SOFTWARE\ShareMedic";
    // A key with the right shape whose signature is no signature, and one with a part missing.
    static readonly string BogusKey = "SM1-" + Lic.B64U(Encoding.UTF8.GetBytes("SM1|PRO|T-1|시험|20260101|20991231|"))
                                    + "." + Lic.B64U(Enumerable.Repeat((byte)0x5a, 64).ToArray());
    const string Malformed = "SM1-U00xfFBST3xULTE";

    /// <summary>
    /// Returns null both when the key is missing and when the value is absent or not a string,
    /// because of the 'as string' cast.
    /// </summary>
    static string Reg(string name)
    {
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(LicKey)) return k == null ? null : k.GetValue(name) as string;
    }
    /// <summary>
    /// CreateSubKey makes the key if needed; a null value deletes the entry with
    /// throwOnMissingValue false, so the finally blocks can restore an entry that never existed
    /// without throwing.
    /// </summary>
    static void SetReg(string name, string value)
    {
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(LicKey))
            if (value == null) k.DeleteValue(name, false); else k.SetValue(name, value);
    }

    // ShareMedic.lic beside the exe (the test host's): its folder is overlaid in this namespace so
    // the file lives in the state folder only.
    static string LicFile()
    {
        // The overlay mount happens once per run, guarded by whether the upper folder exists;
        // after that, anything written into the exe's folder lands in the state folder's upper
        // layer while the real folder stays as it was.
        string dir = Path.GetDirectoryName(Application.ExecutablePath), up = App.StateFile("exe-up"), work = App.StateFile("exe-work");
        if (!Directory.Exists(up))
        {
            Directory.CreateDirectory(up); Directory.CreateDirectory(work);
            using (Process p = Process.Start("mount", "-t overlay overlay -o lowerdir=" + dir + ",upperdir=" + up + ",workdir=" + work + " " + dir))
            { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
        }
        // The licence path comes from MainForm's own static LicFilePath, so the test writes to
        // exactly the file LoadLicense reads.
        return (string)App.Get(typeof(MainForm), "LicFilePath");
    }

    // A modal dialog's owner object (Mono's file and folder dialogs are forms holding it).
    static T Owner<T>(Form f) where T : class
    {
        // Walks up the base types because DeclaredOnly returns only fields declared on each type
        // itself; the first instance field holding a T wins, and null comes back if no level has
        // one.
        for (Type t = f.GetType(); t != null; t = t.BaseType)
            foreach (FieldInfo fi in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                if (fi.GetValue(f) is T o) return o;
        return null;
    }

    /// <summary>
    /// Matches the button's text exactly, so a changed label makes the lookup fail.
    /// </summary>
    static Button Btn(Control root, string text) { return App.Find<Button>(root, b => b.Text == text); }

    // ---- start-up and shutdown ----

    [Fact]
    public void ElevationRunsTheWindowForAnAdministrator()
    {
        // With admin rights and no arguments, Decide must choose "run", not a relaunch.
        Assert.True(Program.IsAdmin);
        Assert.Equal("run", ElevateLogic.Decide(Program.IsAdmin, new string[0]));
    }

    [Fact]
    public void LicenceKeysBesideTheExeAndInTheRegistryAreEachRefusedWithTheirReason()
    {
        MainForm f = App.Form;
        string file = LicFile();
        try
        {
            // The file is tried first and holds the malformed key, so licNote must give the format
            // reason rather than a signature reason.
            File.WriteAllText(file, Malformed + "\r\n");
            App.Ui(() => App.Call(f, "LoadLicense"));
            Assert.Equal("키 형식이 올바르지 않습니다 (일부가 빠졌을 수 있습니다).", App.Get(f, "licNote"));
            // Deleting the file before setting the registry value makes the second LoadLicense
            // report on the registry key alone.
            File.Delete(file);
            SetReg("License", BogusKey);
            // RefreshLicenseUi is called after LoadLicense so the window title shows the
            // free-edition marker checked below.
            App.Ui(() => { App.Call(f, "LoadLicense"); App.Call(f, "RefreshLicenseUi"); });
            Assert.Equal("키의 서명이 이 프로그램과 맞지 않습니다. (이 프로그램 지문 F57B-8251-4C7E)  → [자세히 보기]에서 원인을 확인하세요.", App.Get(f, "licNote"));
            Assert.False((bool)App.Get(f, "isPro"));
            Assert.Contains(" [무료판] ", App.Ui(() => f.Text));
        }
        finally
        {
            // Removes both key sources and reloads, so later tests start from the free edition.
            File.Delete(file);
            SetReg("License", null);
            App.Ui(() => App.Call(f, "LoadLicense"));
        }
    }

    [Fact]
    public void PostRebootCheckFindsASettingThatWentBack()
    {
        MainForm f = App.Form;
        // The journal path is the static FilePath of MainForm's private nested ChangeLog type.
        string journal = (string)App.Get(typeof(MainForm).GetNestedType("ChangeLog", BindingFlags.NonPublic), "FilePath");
        string old = File.Exists(journal) ? File.ReadAllText(journal) : null;
        var boot = (DateTime)App.Call(f, "SystemBootTime");
        // Dating the entry an hour before boot marks it as a change made before this reboot, which
        // is what the post-reboot check inspects.
        var e = new Undo.Entry { Kind = "reg", Target = @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters\RequireSecuritySignature", When = boot.AddHours(-1) };
        e.Before = (string)App.Call(f, "ReadCurrent", e);
        // After is set opposite to the current value, so the live value still equals Before; for
        // example, a current dword:0 gives After dword:1, and reading dword:0 again means the
        // setting went back.
        e.After = e.Before == "dword:0" ? "dword:1" : "dword:0";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(journal));
            File.WriteAllText(journal, Undo.Serialize(new List<Undo.Entry> { e }));
            // A LastVerifiedBoot one day before the boot marks this boot as not yet verified, so
            // CheckAfterReboot runs its comparison.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\ShareMedic"))
                k.SetValue("LastVerifiedBoot", PostReboot.FormatTime(boot.AddDays(-1)));
            // Clears the recorded dialogs so Single sees only the dialog this check raises.
            App.Reset();
            App.Call(f, "CheckAfterReboot");                  // on a worker thread, as Shown starts it
            Seen d = App.Dialogs.Single();
            Assert.Equal("재부팅 후 반영 확인 - 확인이 필요한 설정 1개", d.Title);
            Assert.Contains("✖ 바꾸기 전 값으로 돌아감 (1개)", d.Text);
            Assert.Contains("재부팅 후 반영 확인: 확인이 필요한 설정이 있습니다", App.Log(f));
            // After the check, LastVerifiedBoot must be rewritten to this boot time within two
            // seconds.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\ShareMedic"))
                Assert.InRange((DateTime.Parse((string)k.GetValue("LastVerifiedBoot")) - boot).TotalSeconds, -2, 2);
        }
        finally
        {
            // Puts back the user's journal, or removes the one written here if none existed.
            if (old == null) File.Delete(journal); else File.WriteAllText(journal, old);
        }
    }

    [Fact]
    public void LeftoverPeerRuleIsRemoved()
    {
        MainForm f = App.Form;
        // netsh adds the peer rule as a previous run would have left it; firewall.tsv in the state
        // folder reflects the current rules.
        using (Process p = Process.Start(new ProcessStartInfo("netsh.exe", PeerProto.FirewallAddArgs("/x/ShareMedic.exe")) { UseShellExecute = false, RedirectStandardOutput = true }))
            p.WaitForExit();
        Assert.Contains("ShareMedic Peer (TCP 47310)", App.ReadState("firewall.tsv"));
        App.Ui(() => App.Call(f, "CleanupPeerRule"));
        Assert.DoesNotContain("ShareMedic Peer (TCP 47310)", App.ReadState("firewall.tsv"));
    }

    [Fact]
    public void CloseIsRefusedWhileBusyKeepingTheListenerAndSavesTheLogAfterABackup()
    {
        // A fresh form is used because a successful close disposes it, and the shared App.Form
        // must survive for other tests.
        MainForm f = App.NewForm();
        var hold = new ManualResetEvent(false);
        App.Reset();
        // Confirms the host dialog with StartRequested set, so turning on "receive requests"
        // actually starts the listener.
        App.On(s => s.Type == "PeerHostDialog", (d, s) => { ((PeerHostDialog)d).StartRequested = true; d.DialogResult = DialogResult.OK; return true; });
        App.On("요청 받기'를 켭니다", DialogResult.Yes);
        App.Click(f, "요청 받기 켜기");
        // RunWork with a blocking action keeps the form busy until hold is signalled.
        App.Ui(() => App.Call(f, "RunWork", (Action)(() => hold.WaitOne()), null));
        App.Ui(() => f.Close());
        // Read after the refused close: the listener must still exist.
        object listener = App.Ui(() => App.Get(f, "peerHost"));
        // Releases the blocked work only after the close attempt and the listener read.
        hold.Set();
        Assert.Contains(App.Dialogs, d => d.Text == "작업이 진행 중입니다. 완료 후 닫아주세요.");
        Assert.False(f.IsDisposed);
        Assert.NotNull(listener);
        Assert.Contains("ShareMedic Peer (TCP 47310)", App.ReadState("firewall.tsv"));
        App.WaitIdle(f);
        // Running a backup through RunWork puts the backup-complete line in the log, which the
        // successful close then saves to WorkDir/log.txt while removing the peer rule.
        App.Ui(() => App.Call(f, "RunWork", (Action)(() => App.Call(f, "Backup")), null));
        App.WaitIdle(f);
        App.Ui(() => f.Close());
        Assert.True(f.IsDisposed);
        Assert.DoesNotContain("ShareMedic Peer", App.ReadState("firewall.tsv"));
        string saved = File.ReadAllText(Path.Combine((string)App.Get(f, "WorkDir"), "log.txt"));
        Assert.Contains("프로그램 시작 - 현재 설정을 진단합니다.", saved);
        Assert.Contains("레지스트리 백업 완료: ", saved);
    }

    // ---- reports ----

    [Fact]
    public void DiagnosticReportIsGatedForAFreeUser()
    {
        MainForm f = App.Form;
        // Read before the click and compared afterwards, to show that the refused report used up
        // no trial.
        int trials = App.Ui(() => (int)App.Call(f, "TrialLeft"));
        App.Reset();
        App.Click(f, "진단 리포트 저장");
        Assert.Contains(App.Dialogs, d => d.Title == "Pro 기능" && d.Text.StartsWith("'진단 리포트 저장' 기능은 Pro 라이선스에서 사용할 수 있습니다.\n\n"));
        // No ShareMedic_Report_ file may appear on the desktop when the gate refuses.
        Assert.Empty(Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ShareMedic_Report_*"));
        Assert.Equal(trials, App.Ui(() => (int)App.Call(f, "TrialLeft")));
    }

    [Fact]
    public void CompatibilityReportProbesTheOtherPc()
    {
        MainForm f = App.Form;
        App.Reset();
        // The target box is set on the UI thread before the report button reads it.
        App.Ui(() => ((TextBox)App.Get(f, "txtTarget")).Text = "10.213.7.2");
        App.Click(f, "호환성 점검 보고서");
        // Waits for the background probe to finish before lastCompatReportText is read.
        App.WaitIdle(f);
        string report = (string)App.Get(f, "lastCompatReportText");
        Assert.Contains(App.Dialogs, d => d.Title == "호환성 점검 보고서 (복사해서 보내 주세요)");
        Assert.Contains("[3. 상대 PC 10.213.7.2]\n  SMB 방언 ", report);
        Assert.Contains("10.213.7.2: ping 응답", report);
        Assert.Contains("호환성 점검 보고서를 만들었습니다.", App.Log(f));
    }

    [Fact]
    public void ErrorReportIsCopied()
    {
        MainForm f = App.Form;
        App.Reset();
        App.Click(f, "오류 보고서 복사");
        Assert.Contains(App.Dialogs, d => d.Title == "오류 보고서" && d.Text.StartsWith("오류 보고서를 클립보드에 복사했습니다."));
        // Clipboard access goes through App.Ui so it runs on the UI thread.
        string clip = App.Ui(() => Clipboard.GetText());
        Assert.StartsWith("[ShareMedic 오류 보고서] v4.0.52 (빌드 2026-11-23)\r\n", clip);
        Assert.Contains("[에디션/라이선스] 무료판 · 서명 키 지문 F57B-8251-4C7E", clip);
    }

    [Fact]
    public void AboutOpensTheShopOnYes()
    {
        MainForm f = App.Form;
        // The shop base URL comes from the environment; ShopTests.Browser returns the URL that
        // would be opened.
        string shop = Environment.GetEnvironmentVariable("SHAREMEDIC_SHOP");
        App.Reset();
        App.On("ShareMedic 정보", DialogResult.Yes);
        // Answering Yes in the about dialog must open exactly the shop base URL.
        Assert.Equal(shop, ShopTests.Browser(() => App.Ui(() => App.Call(f, "OnAboutClick", null, EventArgs.Empty))));
        Assert.Contains("\n직접 다운로드: " + shop + "/download.php\n", App.Dialogs.Single().Text);
    }

    // ---- licence, USB and the gate ----

    [Fact]
    public void LicenceDialogJobs()
    {
        MainForm f = App.Form;
        // The machine code is read from MainForm's static MachineCode, so the copied and
        // purchase-URL values can be compared with it.
        string shop = Environment.GetEnvironmentVariable("SHAREMEDIC_SHOP"), code = (string)App.Call(typeof(MainForm), "MachineCode");
        string keyFile = App.StateFile("key.txt");
        // The file-dialog handler below loads this malformed key as the second key tried.
        File.WriteAllText(keyFile, Malformed);
        var seen = new List<string>();
        Exception error = null;
        App.Reset();
        App.On(s => s.Title == "키가 적용되지 않는 이유", (d, s) => { seen.Add(((TextDialog)d).Box.Text); return false; });
        App.On(s => s.Title == "라이선스 파일 선택", (d, s) =>
        {
            var o = Owner<OpenFileDialog>(d);                  // as its Open button does: the close is not a cancel
            typeof(FileDialog).GetField("disable_form_closed_event", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, true);
            o.FileName = keyFile;
            d.DialogResult = DialogResult.OK;
            return true;
        });
        App.On("라이선스 삭제", DialogResult.Yes);
        App.On(s => s.Title == "연결된 USB 고르기", (d, s) => { seen.Add(((Label)App.Get(d, "lblEmpty")).Text); return false; });
        App.On(s => s.Type == "LicenseDialog", (d, s) =>
        {
            // The result label is looked up once and read again after each press, since the same
            // label shows each outcome.
            Label result = (Label)App.Get(d, "lblResult");
            seen.Add(((Label)App.Get(d, "lblStatus")).Text);
            ShopTests.Press(Btn(d, "복사"));
            seen.Add(Clipboard.GetText());
            ((LicenseDialog)d).TxtKey.Text = BogusKey;
            ShopTests.Press(Btn(d, "키 적용"));
            seen.Add(result.Text);
            // The remaining presses are queued with BeginInvoke so they run after this handler
            // returns and the dialog is shown; any exception goes into error, and the finally
            // cancels the dialog so the Click call returns.
            d.BeginInvoke((Action)delegate
            {
                try
                {
                    ShopTests.Press(Btn(d, "자세히 보기 (원인 확인)"));
                    // Uses the file-dialog handler above, which sets keyFile as the chosen file.
                    ShopTests.Press(Btn(d, "파일에서 불러오기..."));
                    ShopTests.Press(Btn(d, "키 적용"));
                    seen.Add(result.Text);
                    // The Yes answer registered for the delete prompt lets the deletion go
                    // through, so License ends up absent from the registry.
                    ShopTests.Press(Btn(d, "라이선스 삭제"));
                    seen.Add(result.Text);
                    seen.Add(ShopTests.Browser(() => ShopTests.Press(Btn(d, "gallabex.example에서 발급/구매"))));
                    seen.Add(ShopTests.Browser(() => ShopTests.Press(Btn(d, "이 PC로 구매하기"))));
                    ShopTests.Press(Btn(d, "연결된 USB 고르기 · 구매하기..."));
                }
                catch (Exception ex) { error = ex; }
                finally { d.DialogResult = DialogResult.Cancel; }
            });
            return true;
        });
        App.Click(f, "라이선스");
        Assert.Null(error);
        // Nine entries in this order: status, copied code, bad-signature result, detail text,
        // malformed-key result, delete result, two URLs and the empty USB label.
        Assert.Equal(9, seen.Count);
        Assert.StartsWith("에디션: 무료판\n", seen[0]);
        Assert.Equal(code, seen[1]);
        Assert.StartsWith("✖ 키의 서명이 이 프로그램과 맞지 않습니다.", seen[2]);
        Assert.StartsWith("이 키의 서명이 이 프로그램의 서명 키와 맞지 않습니다.", seen[3]);
        Assert.Equal("✖ 키 형식이 올바르지 않습니다 (일부가 빠졌을 수 있습니다).", seen[4]);
        Assert.Equal("라이선스를 삭제했습니다. 무료판으로 동작합니다.", seen[5]);
        Assert.Equal(shop + "/buy.php", seen[6]);
        // The hwid parameter is the machine code with its hyphens removed.
        Assert.Equal(shop + "/buy.php?kind=pc&hwid=" + code.Replace("-", ""), seen[7]);
        Assert.Equal("연결된 USB 가 없습니다. USB 를 꽂고 [새로 고침]을 누르세요.", seen[8]);
        Assert.Null(Reg("License"));
    }

    [Fact]
    public void ManualActivationIsRefusedWithoutAnActivationKey()
    {
        App.Reset();
        App.Click(App.Form, "증표 직접 입력");
        Assert.Equal("PC 등록(활성화)이 필요한 라이선스가 적용되어 있지 않습니다.", App.Dialogs.Single().Text);
    }

    [Fact]
    public void UsbCodeShowsWhyItCannotBeRead()
    {
        MainForm f = App.Form;
        App.Reset();
        App.Click(f, "이 USB 의 코드 확인");
        Assert.StartsWith("이 USB 의 코드를 읽을 수 없습니다.\n사유: 드라이브 문자를 확인할 수 없습니다 (네트워크 경로에서는 사용할 수 없습니다)\n", App.Dialogs.Single().Text);
        Assert.Contains("USB 코드를 읽지 못했습니다: 드라이브 문자를 확인할 수 없습니다", App.Log(f));
    }

    [Fact]
    public void UsbBundleToAChosenFolderIsRefused()
    {
        // A plain folder in the state area stands in as the chosen USB folder; it must stay empty
        // because the bundle is refused.
        string dir = App.StateFile("usb");
        Directory.CreateDirectory(dir);
        App.Reset();
        // Fills in the folder browser's owner object with the path and closes it as OK.
        App.On(s => s.Title == "Browse For Folder", (d, s) => { Owner<FolderBrowserDialog>(d).SelectedPath = dir; d.DialogResult = DialogResult.OK; return true; });
        App.Click(App.Form, "USB용 묶음 만들기");
        Assert.StartsWith("이 USB 는 USB 전용 라이선스에 쓸 수 없습니다.\n사유: 드라이브 문자를 확인할 수 없습니다", App.Dialogs.Last().Text);
        Assert.Empty(Directory.GetFileSystemEntries(dir));
    }

    [Fact]
    public void GateGivesThreeTrialsThenTheLicenceDialog()
    {
        MainForm f = App.Form;
        // Saves the current trial value so the finally block can restore it.
        string old = Reg("Trial");
        try
        {
            // Deleting Trial starts the counter as if no trial had been used.
            SetReg("Trial", null);
            App.Reset();
            // Yes to the Pro prompt accepts a trial while trials remain.
            App.On("Pro 기능", DialogResult.Yes);
            for (int n = 1; n <= 3; n++)
            {
                Assert.True(App.Ui(() => (bool)App.Call(f, "ProGate", "공유 폴더 만들기", true)));
                // After the nth use the stored value starts with "n.", so it counts the trials
                // used.
                Assert.StartsWith(n + ".", Reg("Trial"));
            }
            // The third use logs that zero trials remain.
            Assert.Contains("무료 체험 1회를 사용했습니다 (공유 폴더 만들기). 남은 체험: 0회", App.Log(f));
            // The fourth call is refused; its prompt says all three trials are used, and the next
            // recorded dialog is the licence dialog.
            Assert.False(App.Ui(() => (bool)App.Call(f, "ProGate", "공유 폴더 만들기", true)));
            Assert.Contains("(무료 체험 3회를 모두 사용했습니다)", App.Dialogs[0].Text);
            Assert.Equal("LicenseDialog", App.Dialogs[1].Type);
        }
        finally { SetReg("Trial", old); }
    }

    // ---- rules ----

    [Fact]
    public void ElevationRelaunchesOnceThenReportsBeingStuck()
    {
        // Without admin and without the marker, Decide relaunches; BuildArgs appends --elevated,
        // and seeing that marker again without admin gives "stuck", so only one relaunch is tried.
        Assert.Equal("relaunch", ElevateLogic.Decide(false, new[] { "/x" }));
        string again = ElevateLogic.BuildArgs(new[] { "/x" });
        Assert.Equal("/x --elevated", again);
        Assert.Equal("stuck", ElevateLogic.Decide(false, again.Split(' ')));
        Assert.StartsWith("관리자 권한으로 다시 실행했는데도 관리자 권한을 얻지 못했습니다.", ElevateLogic.Message("stuck", null));
    }

    [Theory]
    [InlineData(1223, "local", "cancel", true, "[아니요]를 눌러 취소")]
    [InlineData(2, "mapped", "notfound", false, "네트워크 드라이브(또는 네트워크 경로)")]
    [InlineData(3, "archive", "notfound", false, "압축 파일 안이나 임시 폴더")]
    [InlineData(740, "local", "denied", false, "보안 프로그램(백신)")]
    [InlineData(1155, "local", "other", true, "다시 실행하지 못했습니다")]
    public void ElevationFailureGetsItsOwnMessage(int code, string where, string kind, bool retry, string words)
    {
        // Each row maps an error code to a kind, whether it may be retried, and words in its
        // message; for example 1223 gives "cancel", which can be retried.
        Assert.Equal(kind, ElevateLogic.Classify(code));
        Assert.Equal(retry, ElevateLogic.CanRetry(kind));
        Assert.Contains(words, ElevateLogic.Message(kind, where));
    }

    [Theory]
    [InlineData(@"\\PC1\tools\ShareMedic.exe", false, false, "unc")]
    [InlineData(@"Z:\tools\ShareMedic.exe", true, false, "mapped")]
    [InlineData(@"C:\Users\kim\AppData\Local\Temp\Rar$EXa1\ShareMedic.exe", false, false, "archive")]
    [InlineData(@"E:\ShareMedic.exe", false, true, "usb")]
    public void ElevationLocationKind(string exe, bool network, bool removable, string kind)
    {
        // UNC paths, mapped drives, archive temp folders and removable drives each get their own
        // kind, based on the path and the two flags passed in.
        Assert.Equal(kind, ElevateLogic.LocationKind(exe, network, removable));
    }

    [Fact]
    public void ElevationArgsAreQuotedForTheCommandLine()
    {
        // The trailing backslash is doubled before the closing quote, the inner quote is escaped,
        // and the empty argument becomes "". Because --elevated is already present, it appears
        // only once.
        Assert.Equal("\"C:\\My Files\\\\\" \"a\\\"b\" \"\" --elevated", ElevateLogic.BuildArgs(new[] { @"C:\My Files\", "a\"b", "", "--elevated" }));
    }

    [Fact]
    public void CompatReportWithoutATargetFindsNoCause()
    {
        // With no target, section 3 asks for an IP; with no event input the event log line says it
        // could not be read; and the cause section ends with the no-cause text.
        string r = CompatReport.Build(new CompatReport.Input { WindowsName = "Windows 11 Pro", Build = 22631, BlockRulesRead = true });
        Assert.Contains("[3. 상대 PC (입력 안 함)]\n  상대 PC 의 IP 를 입력하면 SMB 협상 결과(방언/서명)를 확인합니다.", r);
        Assert.Contains("\n  (이벤트 로그를 읽지 못했습니다)\n", r);
        Assert.EndsWith("[4. 가능성이 높은 원인 (측정값 기준)]\n  측정값에서 뚜렷한 원인이 발견되지 않았습니다. 연결하기 로그(오류 코드)와 이 보고서를 함께 보내 주세요.", r);
    }

    [Fact]
    public void CompatReportNumbersTheCausesItMeasured()
    {
        // Five measured problems are given: no port 445 connection, a public network, sharing
        // rules off, a pending reboot and a block rule.
        string r = CompatReport.Build(new CompatReport.Input { Build = 22631, TargetHost = "10.213.7.9", Probe = new SmbProbe.Result { Error = "시간 초과" },
            NetworkPrivate = false, FirewallSharingOn = false, RebootPending = true, BlockRulesRead = true, BlockRuleLines = new List<string> { "Block SMB" } });
        Assert.Contains("[3. 상대 PC 10.213.7.9]\n  연결 실패: 시간 초과", r);
        Assert.Contains("\n  1) 상대 PC 의 445 포트에 연결되지 않습니다.", r);
        Assert.Contains("\n  2) 이 PC 의 네트워크가 '공용'입니다.", r);
        Assert.Contains("\n  3) 이 PC 의 '파일 및 프린터 공유/네트워크 검색' 방화벽 규칙이 꺼져 있습니다.", r);
        Assert.Contains("\n  4) 설정을 바꾼 뒤 재부팅하지 않았습니다.", r);
        Assert.Contains("\n  5) LAN 으로 나가는 SMB(445/139)를 막는 방화벽 규칙이 있습니다", r);
        // Causes are numbered only for what was measured, so there is no sixth.
        Assert.DoesNotContain("\n  6) ", r);
    }

    [Fact]
    public void CompatReportOn24H2ProHedgesTheSigningDefaults()
    {
        // Build 26100 with the Professional edition triggers the 24H2 signing note and hedges
        // cause 1 because the other PC was not probed.
        string r = CompatReport.Build(new CompatReport.Input { Build = 26100, EditionId = "Professional", BlockRulesRead = true });
        Assert.Contains("※ 24H2 이후: Pro/Enterprise/Education 은 SMB 서명이", r);
        Assert.Contains("1) (상대 PC 를 확인하지 못해 단정할 수 없음) 이 PC(Pro/Enterprise/Education)는", r);
        Assert.Contains("2) 이 PC 가 공유를 제공할 때, 받는 연결의 SMB 서명이 기본 필수입니다", r);
    }

    [Theory]
    [InlineData("CMDKEY 실패 (86)", "86")]
    [InlineData("net use 액세스 거부 (5)", "5")]
    [InlineData("net use 오류 1219 · 0x80070035", "53,1219")]
    [InlineData("빌드 22621 이상 · PowerShell v5.1 · (1060)", "")]
    public void ReportTagsTakeOnlyKnownErrorCodes(string log, string codes)
    {
        // Only known codes are kept: 22621, 1060 and the PowerShell version are ignored, and the
        // hex value yields 53, which is listed before 1219 even though 1219 appears first.
        Assert.Equal(codes, string.Join(",", ReportTags.ErrorCodes(log)));
    }

    [Theory]
    [InlineData("──── 연결 점검\n✖ 접속 실패\n원래대로 되돌렸습니다", "rolledback")]
    [InlineData("공유 만들기 시작\n✖ 접속 실패\n✔ 복구 완료", "failed")]
    [InlineData("──── 진단 시작\n✔ 복구 완료", "ok")]
    public void ReportTagsOutcomeRollbackBeforeFailureBeforeSuccess(string log, string outcome)
    {
        // Rollback wins over failure and failure over success, whatever order the lines come in.
        Assert.Equal(outcome, ReportTags.Outcome(log));
    }

    [Fact]
    public void ReportTagsSituationAndTags()
    {
        // A share creation that logged error 64 and then rolled back; the Windows line supplies
        // build 26100 and edition Professional.
        string log = "공유 만들기 시작\n오류 64\n──── 이번 작업이 바꾼 설정 1개를 원래대로 되돌립니다 ────";
        string build, edition;
        ReportTags.WindowsInfo("Windows: Windows 11 Pro 24H2 (에디션 Professional, 빌드 26100)", out build, out edition);
        List<string> feats = ReportTags.Features(log);
        List<int> codes = ReportTags.ErrorCodes(log);
        Assert.Equal("공유 만들기 되돌림 · 오류 64 · Win 26100 Professional", ReportTags.Situation(feats, ReportTags.Outcome(log), codes, build, edition));
        Assert.Equal("E64,F:share,O:rolledback,B:26100,ED:Professional", ReportTags.TagString(feats, ReportTags.Outcome(log), codes, build, edition));
    }

    [Theory]
    [InlineData("0.00000000")]
    [InlineData("1")]
    public void TrialCounterRefusesATamperedValue(string value)
    {
        MainForm f = App.Form;
        string old = Reg("Trial");
        try
        {
            // A value that has not been written by the counter, such as "1" or "0.00000000", must
            // leave zero trials.
            SetReg("Trial", value);
            Assert.Equal(0, App.Ui(() => (int)App.Call(f, "TrialLeft")));
        }
        finally { SetReg("Trial", old); }
    }
}
