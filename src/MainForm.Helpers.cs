/*
 * The form's remaining helpers: the edition and network category the checks read, the firewall
 * rules of file sharing and network discovery as FwDisc rules, a wait that keeps the window
 * responsive, the Workstation restart that puts SMB client settings into effect, the change-log
 * note of a registry write, the follow-up after a share is made, the rescan of missed addresses,
 * and the update check with its manual download page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

partial class MainForm : Form
{
    [DllImport("kernel32.dll")] static extern ulong GetTickCount64();

    // Windows 에디션 (Professional, Core, Enterprise ...). 읽지 못하면 빈 문자열.
    string EditionId()
    {
        return Convert.ToString(GetReg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID")) ?? string.Empty;
    }

    // 이 PC 의 컴퓨터 SID (S-1-5-21-a-b-c): 로그인한 로컬 계정 SID 의 도메인 부분. 읽지 못하면 null.
    static string GetMachineSid()
    {
        try
        {
            SecurityIdentifier s = (SecurityIdentifier)new NTAccount(Environment.MachineName, Environment.UserName).Translate(typeof(SecurityIdentifier));
            return s.AccountDomainSid == null ? null : s.AccountDomainSid.Value;
        }
        catch { return null; }
    }

    // 연결된 첫 네트워크의 범주 (0 공용, 1 개인, 2 도메인). 연결된 네트워크가 없으면 공용으로 본다.
    int CurrentNetworkCategory()
    {
        foreach (object net in (IEnumerable)Call(NetworkListManager(), "GetNetworks", 1))
            return Convert.ToInt32(Call(net, "GetCategory"));
        return 0;
    }

    // 파일 및 프린터 공유 / 네트워크 검색 규칙 전부 (모든 프로필)
    static List<object> GetShareFwRulesAll()
    {
        List<object> list = new List<object>();
        object fw = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
        foreach (object r in (IEnumerable)Prop(fw, "Rules"))
        {
            string grp = (Prop(r, "Grouping") as string ?? string.Empty).ToLowerInvariant();
            if (grp.Contains("firewallapi.dll") && (grp.EndsWith(",-32752") || grp.EndsWith(",-28502"))) list.Add(r);
        }
        return list;
    }

    static FwDisc.Rule ToFwRule(object r)
    {
        FwDisc.Rule rule = new FwDisc.Rule();
        rule.Name = Convert.ToString(Prop(r, "Name"));
        rule.Enabled = Convert.ToBoolean(Prop(r, "Enabled"));
        rule.Inbound = Convert.ToInt32(Prop(r, "Direction")) == 1;          // NET_FW_RULE_DIR_IN
        rule.Protocol = Convert.ToString(Prop(r, "Protocol"));
        rule.LocalPorts = Convert.ToString(Prop(r, "LocalPorts"));
        rule.Profiles = Convert.ToInt32(Prop(r, "Profiles"));
        return rule;
    }

    static List<FwDisc.Rule> ReadFwRules()
    {
        return GetShareFwRulesAll().Select(ToFwRule).ToList();
    }

    // 오래 걸릴 수 있는 조회를 작업 스레드에서 돌리고 ms 까지만 기다린다. UI 스레드에서 부르면 기다리는 동안 화면을 계속 그린다.
    // 시간이 넘거나 조회가 예외를 내면 fallback.
    T WaitResponsive<T>(Func<T> work, int ms, T fallback)
    {
        T result = fallback;
        bool done = false;
        Thread t = new Thread(delegate() { try { result = work(); done = true; } catch { } });
        t.IsBackground = true;
        t.Start();
        DateTime until = DateTime.Now.AddMilliseconds(ms);
        while (!t.Join(50))
        {
            if (DateTime.Now >= until) return fallback;
            if (!InvokeRequired) Application.DoEvents();
        }
        return done ? result : fallback;
    }

    // Workstation 서비스가 다시 켜지지 않았으면 한 번 더 시작해 본다.
    bool EnsureWorkstationRunning()
    {
        RunProc(Path.Combine(Sys32, "net.exe"), "start lanmanworkstation", true, 60);
        Thread.Sleep(1500);
        if (ServiceRunning("LanmanWorkstation")) return true;
        Log("  Workstation 서비스가 시작되지 않았습니다. 재부팅하면 다시 시작됩니다.", Color.Red);
        return false;
    }

    // 바꾼 SMB 클라이언트 설정을 Workstation 재시작으로 반영한다. 결과(restarted / reboot)는 smbApplyPlan 에 남긴다.
    void ApplySmbClientSettings()
    {
        bool ok = RestartWorkstation();
        smbApplyPlan = ApplyPlan.AfterSettingsChanged(true, true, ok, false);
        if (smbApplyPlan == "reboot") needReboot = true;
    }

    // 레지스트리 변경을 되돌리기 기록에 남긴다. 라이선스·체험 기록(LicRegKey)은 설정이 아니므로 남기지 않는다.
    static void NoteReg(string hive, string sub, string name, object old, bool oldIsText, object value, bool newIsText)
    {
        if (hive == "HKLM" && sub.StartsWith(LicRegKey, StringComparison.OrdinalIgnoreCase)) return;
        ChangeLog.Note("reg", hive + "\\" + sub + "\\" + name,
            old == null ? "<없음>" : Undo.EncodeReg(old, oldIsText), Undo.EncodeReg(value, newIsText));
    }

    // 자동 생성 비밀번호는 로그에 남기지 않으므로, 공유가 만들어졌으면 비밀번호를 담은 접속 코드를 바로 건넨다.
    void AfterShareCreated()
    {
        if (!autoPwPending) return;
        autoPwPending = false;
        if (lastShare == null || lastShare.Password == null) return;
        chkIncludePw.Checked = true;
        CopyShareCode();
    }

    // 첫 스캔에서 응답하지 않은 주소만 다시 확인한다.
    void RescanMissed() { view.FinishScan(); }

    // 업데이트 확인: 서명된 업데이트 정보를 받아 이 버전(4.0.52)과 비교한다. manual = false 는 시작할 때의 조용한 확인.
    void CheckUpdate(bool manual)
    {
        Thread t = new Thread(delegate()
        {
            string err;
            string text = HttpPostText(Program.ShopUrl + "/update.php", "v=4.0.52", 10000, out err);
            Upd.Info u = text == null ? null : Upd.Parse(text, SafePubKey());
            try { BeginInvoke((Action)delegate { OnUpdateInfo(u, err, manual); }); } catch { }
        });
        t.IsBackground = true;
        t.Start();
    }

    void OnUpdateInfo(Upd.Info u, string err, bool manual)
    {
        if (u == null)
        {
            if (manual) MessageBox.Show("업데이트 정보를 받지 못했습니다. 인터넷 연결을 확인하세요.\n(" + err + ")", "업데이트");
            return;
        }
        if (!u.Valid)
        {
            Log("업데이트 확인: " + u.Error, Color.DarkOrange);
            if (manual) MessageBox.Show(u.Error, "업데이트", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (Upd.CompareVersion(u.Version, "4.0.52") <= 0 || (!manual && ReadRecentValue("SkipVersion") == u.Version))
        {
            if (manual) MessageBox.Show("최신 버전(v4.0.52)을 쓰고 있습니다.", "업데이트");
            return;
        }
        string why;
        bool can = Upd.Allowed(u, isPro, lic.UpdatesUntil, out why);
        string body = "새 버전 v" + u.Version + " (배포 " + Lic.D(u.Released) + ")이 있습니다. 지금 버전: v4.0.52\n\n" + u.Notes
                    + (can ? string.Empty : "\n\n" + why);
        string choice;
        using (UpdateDialog dlg = new UpdateDialog(body, can)) { dlg.ShowDialog(this); choice = dlg.Choice; }
        if (choice == "skip") WriteRecentValue("SkipVersion", u.Version);
        else if (choice == "manual") OpenManualDownload();
        else if (choice == "install") RunWork(delegate { InstallUpdate(u); }, null);
    }

    // 받은 파일을 크기·해시로 확인한 뒤 실행 파일을 바꾼다. 다음 실행부터 새 버전이 쓰인다.
    void InstallUpdate(Upd.Info u)
    {
        Log("업데이트 v" + u.Version + " 받는 중...", Color.Navy);
        byte[] data;
        using (WebClient wc = new WebClient()) data = wc.DownloadData(u.Url);
        string bad = Upd.CheckFile(data, u);
        if (bad != null) { Log("업데이트 파일 확인 실패: " + bad + " 설치하지 않았습니다.", Color.Red); return; }
        string exe = Application.ExecutablePath;
        File.WriteAllBytes(exe + ".new", data);
        string fail = Upd.Swap(exe, exe + ".new", exe + ".old");
        if (fail != null) { Log(fail, Color.Red); return; }
        Log("업데이트 v" + u.Version + " 설치 완료. 프로그램을 다시 실행하면 새 버전이 열립니다.", Color.ForestGreen);
    }

    void OpenManualDownload() { OpenSite("/download.php", true); }
}
