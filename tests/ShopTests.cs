// The jobs that reach the shop (Program.ShopUrl): the online licence check at start, sending an
// error report (also while the shop is down), activating this PC, the update check, and the shop
// pages handed to the browser.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Most tests drive the shared App.Form through App helpers, then check both what the window shows
/// and what the shop stub recorded in its request log and state files.
/// </summary>
public class ShopTests
{
    static readonly string Shop = Environment.GetEnvironmentVariable("SHAREMEDIC_SHOP");
    /// <summary>
    /// The log is read again on every call, so a check made after an action sees the requests that
    /// action caused.
    /// </summary>
    static string Requests() { return App.ReadState("shop/requests.log"); }

    internal static void Press(Button b)
    {
        // Invoking the protected OnClick raises Click even on a disabled button, so this assert
        // keeps a test from pressing a button a user could not press.
        Assert.True(b.Enabled, "'" + b.Text + "' is disabled");
        typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, new object[] { EventArgs.Empty });
    }

    // What the browser stand-in (explorer.exe) is given by the action (it starts asynchronously).
    internal static string Browser(Action act)
    {
        // Only calls.log lines that begin with "explorer.exe " count as browser openings.
        Func<string[]> calls = () => App.ReadState("calls.log").Split('\n').Where(l => l.StartsWith("explorer.exe ")).ToArray();
        // The count is taken before the action, so a new opening is noticed even when the same
        // address was opened before.
        int n = calls().Length;
        act();
        // Polls up to 50 times at 100 ms, about 5 s; if nothing new appears it falls through,
        // returning an older line, or throwing from Last() when there is none.
        for (int i = 0; i < 50 && calls().Length == n; i++) Thread.Sleep(100);
        return calls().Last().Substring(13);
    }

    // The shop of this state folder, stopped and started again as stubs/start starts it.
    static void StopShop()
    {
        // In /proc, entries whose names begin with a digit are process ids.
        foreach (string d in Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0])))
        {
            // A process can exit between the listing and the reads; the resulting IOException just
            // skips that entry.
            try
            {
                // Entries in environ end with a NUL, so the trailing "\0" keeps another state
                // folder whose path merely starts with this one from matching.
                if (File.ReadAllText(d + "/cmdline").Contains("shop.py") && File.ReadAllText(d + "/environ").Contains("SHAREMEDIC_STATE=" + App.State + "\0"))
                    using (Process p = Process.GetProcessById(int.Parse(Path.GetFileName(d)))) { p.Kill(); p.WaitForExit(5000); }
            }
            catch (IOException) { }
        }
    }
    static void StartShop()
    {
        // The stub is restarted on the port of the configured shop address, where the program
        // expects it.
        int port = new Uri(Shop).Port;
        Process.Start(new ProcessStartInfo("python3", Environment.GetEnvironmentVariable("SHAREMEDIC_STUBS") + "/shop.py " + port) { UseShellExecute = false });
        // Tries to connect every 100 ms, up to 50 times, and returns on the first success; after
        // about 5 s it gives up without an error.
        for (int i = 0; i < 50; i++, Thread.Sleep(100))
            try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) { }
    }

    [Fact]
    public void OnlineLicenceCheckAtStartStopsWithoutAValidKey()
    {
        MainForm f = App.Form;
        App.Ui(() => App.Call(f, "StartOnlineCheck"));
        // The request is not awaited; the test relies on a fixed one-second pause.
        Thread.Sleep(1000);
        Assert.Contains("POST /update.php", Requests());          // the start-up jobs of Shown ran
        Assert.DoesNotContain("license_check.php", Requests());
        Assert.False(((LicenseInfo)App.Get(f, "lic")).Valid);
        Assert.Equal("", App.Get(f, "onlineState"));
        // A missing key and a missing value both mean that no OnlineBlock was written.
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ShareMedic"))
            Assert.Null(k == null ? null : k.GetValue("OnlineBlock"));
    }

    [Fact]
    public void ErrorReportIsSentAndItsReceiptShown()
    {
        MainForm f = App.Form;
        string status = null;
        App.Reset();
        // The handler works the modal dialog while it is open: it agrees, sends, records the
        // status text, then closes the dialog with Cancel.
        App.On(s => s.Type == "ReportDialog", (d, s) =>
        {
            var r = (ReportDialog)d;
            r.ChkAgree.Checked = true;
            Press(r.BtnSend);
            status = r.LblStatus.Text;
            r.DialogResult = DialogResult.Cancel;
            return true;
        });
        App.Click(f, "오류 보고서 보내기");
        // The receipt has the form SM-, eight digits, -, four digits, for example
        // SM-12345678-0001.
        Assert.Matches(@"^✔ 보고서를 보냈습니다\. \(접수번호 SM-\d{8}-\d{4}\)$", status);
        string receipt = Regex.Match(status, @"SM-\d{8}-\d{4}").Value;
        Assert.Contains("\n[ShareMedic 오류 보고서]\n", App.ReadState("shop/report_" + receipt + ".txt"));
        Assert.Contains("오류 보고서를 보냈습니다. 보고서를 보냈습니다. (접수번호 " + receipt + ")", App.Log(f));
    }

    [Fact]
    public void ErrorReportKeptWhileTheShopIsDownIsSentByTheNextSend()
    {
        MainForm f = App.Form;
        string kept = null, sent = null;
        App.Reset();
        App.On(s => s.Type == "ReportDialog", (d, s) =>
        {
            var r = (ReportDialog)d;
            r.ChkAgree.Checked = true;
            // With the shop stopped, the first send fails and the report is kept as an .smr file;
            // the shop is restarted before the pending send.
            StopShop();
            Press(r.BtnSend);
            kept = r.LblStatus.Text;
            StartShop();
            Press(r.BtnPending);
            sent = r.LblStatus.Text;
            r.DialogResult = DialogResult.Cancel;
            return true;
        });
        // This count shows that exactly one report reached the shop: the failed send stored none.
        int before = Directory.GetFiles(App.StateFile("shop"), "report_*").Length;
        App.Click(f, "오류 보고서 보내기");
        Assert.StartsWith("⚠ 서버에 연결하지 못했습니다 (", kept);
        string smr = Regex.Match(kept, @"파일로 보관했습니다: (.+\.smr)").Groups[1].Value;
        Assert.StartsWith("✔ 1건 보냈습니다.", sent);
        // A report that has been sent no longer exists as .smr, only under the same name with
        // .sent.
        Assert.False(File.Exists(smr));
        Assert.True(File.Exists(Path.ChangeExtension(smr, ".sent")));
        Assert.Equal(before + 1, Directory.GetFiles(App.StateFile("shop"), "report_*").Length);
    }

    [Fact]
    public void ActivationIsRefusedBeforeTheShopWithoutAnActivationKey()
    {
        App.Reset();
        App.Click(App.Form, "이 PC 활성화");
        Assert.Contains(App.Dialogs, d => d.Title == "PC 등록 (활성화)" && d.Text.StartsWith("PC 등록(활성화)이 필요한 라이선스가 적용되어 있지 않습니다."));
        // The refusal comes before any request, so the shop never sees activate.php.
        Assert.DoesNotContain("activate.php", Requests());
    }

    [Fact]
    public void UpdateCheckShowsTheSignatureRefusal()
    {
        MainForm f = App.Form;
        App.Reset();
        App.Click(f, "업데이트 확인");
        Seen d = App.WaitDialog(x => x.Title == "업데이트");
        Assert.StartsWith("업데이트 정보의 서명이 이 프로그램의 서명 키(지문 F57B-8251-4C7E)와 맞지 않습니다.", d.Text);
        Assert.Contains("업데이트 확인: 업데이트 정보의 서명이", App.Log(f));
    }

    [Fact]
    public void UpdateOfferTakesEnterAsInstallWhenInstallIsAllowed()
    {
        App.Reset();
        // Clicking the AcceptButton stands in for pressing Enter.
        App.On(s => s.Type == "UpdateDialog", (d, s) => { ((Button)d.AcceptButton).PerformClick(); return true; });
        // The second argument allows installing, so Enter must give the choice "install".
        Assert.Equal("install", App.Ui(() => { using (var d = new UpdateDialog("새 버전 v9.0.0", true)) { d.ShowDialog(); return d.Choice; } }));
    }

    [Fact]
    public void ManualDownloadOpensTheDownloadPage()
    {
        Assert.Equal(Shop + "/download.php", Browser(() => App.Click(App.Form, "웹에서 직접 받기")));
    }

    [Fact]
    public void SiteLinkOpensTheShop()
    {
        MainForm f = App.Form;
        // OnSiteClick is called directly on the UI thread with a null sender.
        Assert.Equal(Shop, Browser(() => App.Ui(() => App.Call(f, "OnSiteClick", null, EventArgs.Empty))));
        Assert.Contains("브라우저로 " + Shop + " 을(를) 열었습니다 (탐색기).", App.Log(f));
    }
}
