/*
 * Implements the advanced repair and check routines for file sharing, internet settings and
 * printing, plus the form's button, list and text-box handlers. Fix routines read the current
 * state and, where an undo is wanted, record the old and new values with ChangeLog.Note before
 * changing anything. They then write registry values, flip firewall rule properties through Prop
 * and SetProp, call WMI methods or run system tools through RunProc, and report each outcome with
 * a colored Log line. CheckBinding stores per-adapter evidence in lastBindEvidence, and FixBinding
 * prints that evidence first. Event handlers send work through RunWork or ApplyFixes and keep
 * pickedIp and pickedMachine in step with the target box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal partial class MainForm
{
    #region 고급 도구 - 네트워크

    /// <summary>
    /// Turns on only firewall rules that cover the current network's profile, are disabled, and
    /// classify as name resolution or discovery. It does nothing on a public network. Each rule
    /// sits in its own try, so one rule that throws is skipped and the loop goes on.
    /// </summary>
    void FWProfilesOn()
    {
        int cat = CurrentNetworkCategory();
        // Category 0 is treated as public here, matching FixCategoryPrivate, which moves networks
        // from 0 to 1 (private).
        if (cat == 0)
        {
            Log("  현재 네트워크가 '공용'이라 규칙을 켜지 않았습니다. 먼저 '개인'으로 바꾸세요 (보안상 공용에서는 켜지 않습니다).", Color.DarkOrange);
            return;
        }
        int prof = FwDisc.ProfileBit(cat);
        int n = 0;
        foreach (object r in GetShareFwRulesAll())
        {
            try
            {
                FwDisc.Rule rule = ToFwRule(r);
                // This is a bitmask test: a rule is kept when any of its profile bits overlaps the
                // current profile's bit. A rule covering two profiles, one of them current,
                // passes. A rule covering only other profiles gives 0 and is skipped.
                if ((rule.Profiles & prof) == 0) continue;
                if (rule.Enabled) continue;
                FwDisc.Kind k = FwDisc.Classify(rule);
                if (k != FwDisc.Kind.NameResolution && k != FwDisc.Kind.Discovery) continue;      // 보안 규칙은 켜지 않습니다
                // 설정 원복을 위해 꺼져 있던 규칙을 켠다고 기록합니다
                try { ChangeLog.Note("fw", Convert.ToString(Prop(r, "Name")), "False", "True"); } catch { }
                // n counts only rules whose SetProp returned without throwing, so the final
                // message reports rules actually switched.
                SetProp(r, "Enabled", true);
                n++;
            }
            catch { }
        }
        Log("  이름 해석·PC 검색 방화벽 규칙 " + n + "개를 켰습니다 (개인 네트워크). 이제 \\\\PC이름 으로 접속하고 네트워크에서 PC 를 찾을 수 있습니다.", Color.ForestGreen);
    }
    /// <summary>
    /// Enables every disabled rule from GetShareFwRules, with no profile, category or kind filter.
    /// There is no per-rule try, so an exception on one rule ends the loop and propagates to the
    /// caller.
    /// </summary>
    void FWFixAll()
    {
        int n = 0;
        foreach (object r in GetShareFwRules())
        {
            if (!Convert.ToBoolean(Prop(r, "Enabled")))
            {
                // 설정 원복을 위해 꺼져 있던 규칙을 켠다고 기록합니다
                try { ChangeLog.Note("fw", Convert.ToString(Prop(r, "Name")), "False", "True"); } catch { }
                SetProp(r, "Enabled", true);
                n++;
            }
        }
        Log("  방화벽 규칙 " + n + "개 허용 완료", Color.ForestGreen);
    }
    /// <summary>
    /// Moves every listed network whose category is 0 (public) to 1 (private) and leaves other
    /// networks untouched. A failure on one network is logged in red and the loop continues. The
    /// GetNetworks call itself is outside any try.
    /// </summary>
    void FixCategoryPrivate()
    {
        object nlm = NetworkListManager();
        foreach (object net in (System.Collections.IEnumerable)Call(nlm, "GetNetworks", 1))
        {
            if (Convert.ToInt32(Call(net, "GetCategory")) == 0)
            {
                try
                {
                    // 설정 원복을 위해 원래 범주(공용)를 기록합니다
                    try { ChangeLog.Note("net", Convert.ToString(Call(net, "GetNetworkId")), "0", "1"); } catch { }
                    Call(net, "SetCategory", 1);   // NLM_NETWORK_CATEGORY_PRIVATE
                    Log("  " + Call(net, "GetName") + " → 개인 네트워크", Color.ForestGreen);
                }
                catch (Exception ex) { Log("  변경 실패: " + ex.Message, Color.Red); }
            }
        }
    }

    /// <summary>
    /// Check and fix take the same three service names, so the check result and the fix stay
    /// aligned.
    /// </summary>
    CheckResult CheckDiscovery() { return CheckServices("LanmanServer", "SSDPSRV", "upnphost"); }
    void FixDiscovery() { FixServices("LanmanServer", "SSDPSRV", "upnphost"); }
    /// <summary>
    /// A missing RequireSecuritySignature value reaches EditionPolicy as null. The item passes when
    /// EditionPolicy says signing is not required, and its text comes from the same inputs.
    /// </summary>
    CheckResult CheckServerSig()
    {
        int? v = GetRegInt(RegSrv, "RequireSecuritySignature");
        bool needs = EditionPolicy.ServerSigningRequired(Build, EditionId(), null, v);
        return new CheckResult(!needs, EditionPolicy.DescribeServer(Build, EditionId(), null, v));
    }
    void FixServerSig()
    {
        // Writes 0 and flags a reboot, because the change is not applied to the running server
        // service.
        SetDword(RegSrv, "RequireSecuritySignature", 0); needReboot = true; Log("  서버측 SMB 서명 요구 해제 완료", Color.ForestGreen);
    }

    #endregion

    #region 고급 도구 - 캐시/프록시/hosts

    void InetCheckOnly()
    {
        Log("  점검 전용 항목입니다. 문제가 있으면 [인터넷 연결 일괄 복구]를 사용하세요.", Color.SteelBlue);
    }
    /// <summary>
    /// Rebuilds the network provider order so LanmanWorkstation is present, then restores its
    /// provider keys if they are missing. The result is always written back, even when it is
    /// unchanged.
    /// </summary>
    void FixProviderOrder()
    {
        string order = GetReg(@"SYSTEM\CurrentControlSet\Control\NetworkProvider\Order", "ProviderOrder") as string ?? "";
        List<string> list = order.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        // Drops truncated copies of LanmanWorkstation: entries of four or more characters that are
        // a case-insensitive prefix of it but not the full name. "Lanman" and "LanmanWork" are
        // removed, while "Lan" (three characters) and "RDPNP" stay.
        list = list.Where(x => !("LanmanWorkstation".StartsWith(x, StringComparison.OrdinalIgnoreCase)
                                 && !x.Equals("LanmanWorkstation", StringComparison.OrdinalIgnoreCase)
                                 && x.Length >= 4)).ToList();
        // An empty or fully filtered list falls back to the default three providers. Otherwise a
        // missing LanmanWorkstation goes right after RDPNP, or first if there is no RDPNP.
        // "RDPNP,webclient" becomes "RDPNP,LanmanWorkstation,webclient", and "Lanman,webclient"
        // becomes "LanmanWorkstation,webclient".
        if (list.Count == 0)
            list = new List<string> { "RDPNP", "LanmanWorkstation", "webclient" };
        else if (!list.Any(x => x.Equals("LanmanWorkstation", StringComparison.OrdinalIgnoreCase)))
        {
            int rdp = list.FindIndex(x => x.Equals("RDPNP", StringComparison.OrdinalIgnoreCase));
            list.Insert(rdp >= 0 ? rdp + 1 : 0, "LanmanWorkstation");
        }
        SetRegString(@"SYSTEM\CurrentControlSet\Control\NetworkProvider\Order", "ProviderOrder", string.Join(",", list), false);
        string prov = @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\NetworkProvider";
        // The provider keys are rewritten only when Name or ProviderPath is absent. DeviceName is
        // written in the same step so the three values stay together.
        if (GetReg(prov, "Name") == null || GetReg(prov, "ProviderPath") == null)
        {
            SetRegString(prov, "Name", "Microsoft Windows Network", false);
            SetRegString(prov, "ProviderPath", @"%SystemRoot%\System32\ntlanman.dll", true);
            SetRegString(prov, "DeviceName", @"\Device\LanmanRedirector", false);
            Log("  LanmanWorkstation 공급자 정보를 복원했습니다.", Color.ForestGreen);
        }
        needReboot = true;
        Log("  공급자 순서: " + string.Join(",", list) + " (재부팅 후 적용)", Color.ForestGreen);
    }
    /// <summary>
    /// Reads the Bind, Route and Export linkage lists of the client and server services. A value
    /// that is missing or is not a string array comes back null. Each connected physical adapter is
    /// then judged against those lists by its Id.
    /// </summary>
    CheckResult CheckBinding()
    {
        Func<string, string, string[]> linkage = (svc, val) => GetReg(@"SYSTEM\CurrentControlSet\Services\" + svc + @"\Linkage", val) as string[];
        string[] wsBind = linkage("LanmanWorkstation", "Bind");
        string[] wsRoute = linkage("LanmanWorkstation", "Route");
        string[] wsExport = linkage("LanmanWorkstation", "Export");
        string[] svBind = linkage("LanmanServer", "Bind");
        string[] svRoute = linkage("LanmanServer", "Route");
        string[] svExport = linkage("LanmanServer", "Export");
        Func<bool?, string> mark = b => b == true ? "O" : (b == false ? "X" : "?");
        List<string> parts = new List<string>();
        int count = 0;
        // ok is three-state. Any adapter that combines to false makes it false for good. An
        // unknown result downgrades true to null but never lifts false. For example, adapters
        // giving true, null, false end as false, and true, null end as null.
        bool? ok = true;
        List<string> evidence = new List<string>();
        foreach (NetworkInterface ni in PhysicalUpAdapters())
        {
            count++;
            BindLogic.State cli = BindLogic.Judge(wsBind, wsRoute, wsExport, ni.Id);
            BindLogic.State srv = BindLogic.Judge(svBind, svRoute, svExport, ni.Id);
            bool? both = BindLogic.Combine(cli.Bound, srv.Bound);
            if (both == false) ok = false;
            else if (!both.HasValue && ok == true) ok = null;
            parts.Add(ni.Name + ": 클라이언트 " + mark(cli.Bound) + " / 파일공유 " + mark(srv.Bound));
            evidence.Add("[근거] " + ni.Name + " 어댑터 ID=" + ni.Id + " | 클라이언트: " + cli.Evidence + " | 서버: " + srv.Evidence);
        }
        // lastBindEvidence is replaced first, so with no adapters FixBinding prints no evidence
        // from an earlier check.
        lastBindEvidence = evidence;
        if (count == 0) return new CheckResult(null, "연결된 물리 어댑터 없음");
        return new CheckResult(ok, string.Join(", ", parts) + (!ok.HasValue ? "  (목록을 읽지 못해 판정 불가)" : ""));
    }
    /// <summary>
    /// Prints the evidence from the last check, runs PowerShell to enable the client and server
    /// bindings on connected physical adapters, logs its output, then checks again through the item
    /// registered as "bind".
    /// </summary>
    void FixBinding()
    {
        foreach (string ev in lastBindEvidence) Log("  " + ev, Color.DimGray);
        string ps = Path.Combine(Sys32, @"WindowsPowerShell\v1.0\powershell.exe");
        if (!File.Exists(ps)) { Log("  PowerShell을 찾을 수 없어 자동 설정이 불가합니다. Win+R → ncpa.cpl → 어댑터 속성에서 두 항목을 체크하세요.", Color.DarkOrange); return; }
        // Only single quotes appear inside the script, because the whole script is wrapped in
        // double quotes as one -Command argument on the next line.
        string cmd = "$ErrorActionPreference='Continue'; Get-NetAdapter -Physical | Where-Object { $_.Status -eq 'Up' } | ForEach-Object { $n=$_.Name; try { Enable-NetAdapterBinding -Name $n -ComponentID ms_msclient,ms_server -ErrorAction Stop; 'OK ' + $n } catch { 'FAIL ' + $n + ' : ' + $_.Exception.Message } }; Get-NetAdapterBinding -ComponentID ms_msclient,ms_server | ForEach-Object { 'STATE ' + $_.Name + ' ' + $_.ComponentID + ' enabled=' + $_.Enabled }";
        ProcResult r = RunProc(ps, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + cmd + "\"", true, 90);
        foreach (string line in (r.Output ?? "").Split('\n'))
        {
            string t = line.Trim();
            // The script labels its lines OK, FAIL or STATE. FAIL lines are shown in a warning
            // color and the rest in gray.
            if (t.Length > 0) Log("    PowerShell: " + t, t.StartsWith("FAIL") ? Color.Firebrick : Color.DimGray);
        }
        // A non-zero exit with no output means the script never reported anything, so a hint about
        // blocked PowerShell is shown instead.
        if (r.Code != 0 && string.IsNullOrWhiteSpace(r.Output))
            Log("    PowerShell 가 결과 없이 종료되었습니다 (코드 " + r.Code + "). 보안 프로그램이나 그룹 정책이 PowerShell 실행을 막고 있을 수 있습니다.", Color.DarkOrange);
        CheckResult after = itemById["bind"].Check();
        Log("  바인딩 재확인: " + after.Text, (after.Ok == true) ? Color.ForestGreen : Color.DarkOrange);
        // The three-state result picks the follow-up: false gives manual steps, and null points
        // the user to the STATE lines as the real state.
        if (after.Ok == false)
            Log("  자동 설정이 안 되면: Win+R → ncpa.cpl → 어댑터 우클릭 → 속성 → 'Microsoft 네트워크용 클라이언트', 'Microsoft 네트워크용 파일 및 프린터 공유' 체크", Color.DarkOrange);
        else if (!after.Ok.HasValue)
            Log("  ※ 이 PC에서는 바인딩 상태를 정확히 읽을 수 없습니다. 위 PowerShell 의 STATE 줄(enabled=True)이 실제 상태입니다. 연결이 되면 이 항목은 무시해도 됩니다.", Color.DarkOrange);
    }
    /// <summary>
    /// Writing 0 lets accounts with a blank password log on over the network. A reboot is flagged
    /// for it.
    /// </summary>
    void FixBlankPwd() { SetDword(@"SYSTEM\CurrentControlSet\Control\Lsa", "LimitBlankPasswordUse", 0); needReboot = true; Log("  빈 암호 계정의 네트워크 로그인 허용 완료 (재부팅 권장)", Color.ForestGreen); }
    /// <summary>
    /// Only IP-enabled adapter configurations with TcpipNetbiosOptions equal to 2 are changed, to
    /// 1. Configurations with a null value or any other value are left alone. Return codes 0 and 1
    /// both count as success.
    /// </summary>
    void FixNetBios()
    {
        using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE"))
        foreach (ManagementObject mo in s.Get())
        {
            if (mo["TcpipNetbiosOptions"] == null) continue;
            if (Convert.ToInt32(mo["TcpipNetbiosOptions"]) != 2) continue;
            int code = Convert.ToInt32(mo.InvokeMethod("SetTcpipNetbios", new object[] { (uint)1 }));
            Log("  - " + mo["Description"] + " : NetBIOS 사용 설정 " + (code == 0 || code == 1 ? "완료" : "실패(코드 " + code + ")"), (code == 0 || code == 1) ? Color.ForestGreen : Color.Red);
        }
    }

    /// <summary>
    /// The release runs before the renew so the adapter asks for a fresh lease. After that, the
    /// DNS, ARP and NetBIOS name caches are flushed, and DNS registration and NetBIOS names are
    /// refreshed. Exit codes are not checked.
    /// </summary>
    void ResetCache()
    {
        RunProc(ipconfig, "/release", true);
        Log("  IP 반납 완료. 재발급 중... (수 초 소요)");
        RunProc(ipconfig, "/renew", false);
        RunProc(ipconfig, "/flushdns", true);
        RunProc(ipconfig, "/registerdns", true);
        RunProc(netsh, "interface ip delete arpcache", true);
        RunProc(Path.Combine(Sys32, "nbtstat.exe"), "-R", true);
        RunProc(Path.Combine(Sys32, "nbtstat.exe"), "-RR", true);
        Log("  DNS / ARP / NetBIOS 캐시 초기화 완료", Color.ForestGreen);
    }
    /// <summary>
    /// Only enables physical adapters whose ConfigManagerErrorCode is 22, the Config Manager code
    /// for a disabled device. Adapters that are running are not restarted here.
    /// </summary>
    void EnableDisabledAdapters()
    {
        int done = 0;
        using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE"))
        foreach (ManagementObject mo in s.Get())
        {
            if (mo["ConfigManagerErrorCode"] == null) continue;
            if (Convert.ToInt32(mo["ConfigManagerErrorCode"]) == 22)
            {
                try { mo.InvokeMethod("Enable", null); done++; Log("  - " + mo["Name"] + " : 켜기 완료", Color.ForestGreen); }
                catch (Exception ex) { Log("  - " + mo["Name"] + " : 실패 - " + ex.Message, Color.Red); }
            }
        }
        if (done == 0) Log("  켤 어댑터가 없습니다.", Color.SteelBlue);
    }

    /// <summary>
    /// Connected adapters are collected into a list first, so disabling one does not change the set
    /// being enumerated. Each adapter is disabled, left down for 2.5 seconds, then enabled, and a
    /// final 3-second wait lets links come back up. The sleeps block the calling thread.
    /// </summary>
    void RestartAdapterConnected()
    {
        List<ManagementObject> list = new List<ManagementObject>();
        using (ManagementObjectSearcher s = new ManagementObjectSearcher(
            "SELECT * FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE AND NetConnectionStatus = 2"))
        foreach (ManagementObject mo in s.Get()) list.Add(mo);
        if (list.Count == 0) { Log("  연결 중인 어댑터가 없습니다.", Color.SteelBlue); return; }
        foreach (ManagementObject mo in list)
        {
            try
            {
                mo.InvokeMethod("Disable", null);
                Thread.Sleep(2500);
                mo.InvokeMethod("Enable", null);
                Log("  - " + mo["Name"] + " : 재시작 완료", Color.ForestGreen);
            }
            catch (Exception ex) { Log("  - " + mo["Name"] + " : 실패 - " + ex.Message, Color.Red); }
        }
        Thread.Sleep(3000);
    }
    /// <summary>
    /// Only the current user's proxy settings are changed: ProxyEnable goes to 0 and AutoConfigURL
    /// is deleted without error if it is absent. The WinHTTP proxy reset that follows is
    /// machine-wide.
    /// </summary>
    void ProxyReset()
    {
        SetUserDword(RegInet, "ProxyEnable", 0);
        using (RegistryKey cu = HKCU)
        using (RegistryKey k = cu.OpenSubKey(RegInet, true)) { if (k != null) k.DeleteValue("AutoConfigURL", false); }
        RunProc(netsh, "winhttp reset proxy", true);
        Log("  프록시 해제 완료 (현재 로그인한 사용자 기준)", Color.ForestGreen);
    }
    void CheckHosts()
    {
        List<string> found = HostsEntries();
        // At most 30 entries are listed, so a large hosts file does not flood the log.
        if (found.Count == 0) { Log("  hosts 파일에 사용자 정의 항목이 없습니다.", Color.ForestGreen); return; }
        Log("  hosts 파일의 사용자 정의 항목 (모르는 항목이 있다면 [도구] 탭의 hosts 파일 열기로 확인):", Color.SteelBlue);
        foreach (string s in found.Take(30)) Log("    " + s, Color.DimGray);
    }

    #endregion

    #region 고급 도구 - 프린터 보안/스풀러

    /// <summary>
    /// Each of these three fixes writes a single DWORD and has no change-log entry. The first one
    /// only takes effect after the spooler restarts.
    /// </summary>
    void AllowPrintHandles() { SetDword(RegPrint, "RpcAuthnLevelPrivacyEnabled", 0); Log("  RpcAuthnLevelPrivacyEnabled=0 설정 완료 (스풀러 재시작 필요)", Color.ForestGreen); }
    void AllowPointPrint() { SetDword(RegPnP, "RestrictDriverInstallationToAdministrators", 0); Log("  RestrictDriverInstallationToAdministrators=0 설정 완료", Color.ForestGreen); }
    void DisableManageDefaultPrinter() { SetUserDword(@"Software\Microsoft\Windows NT\CurrentVersion\Windows", "LegacyDefaultPrinterMode", 1); Log("  기본 프린터 자동 관리 해제 완료", Color.ForestGreen); }

    CheckResult CheckSpooler() { return CheckServices("Spooler"); }
    /// <summary>
    /// If reading the old Start value or the service status throws, no change-log entry is made,
    /// but the fix still runs. A missing service key is recorded as "?".
    /// </summary>
    void FixSpooler()
    {
        // 설정 원복 목록에 남습니다 — 스풀러를 '자동 시작'으로 바꾸므로, 되돌릴 때 원래 값으로 돌리기 위해 먼저 읽어 둡니다
        try
        {
            string oldStart = null; bool run = false;
            using (RegistryKey lm = HKLM)
            using (RegistryKey k = lm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Spooler"))
            { if (k != null) oldStart = Convert.ToString(k.GetValue("Start")); }
            using (System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController("Spooler"))
            { run = sc.Status == System.ServiceProcess.ServiceControllerStatus.Running; }
            ChangeLog.Note("svc", "Spooler", (oldStart ?? "?") + "/" + (run ? "Running" : "Stopped"), "2/Running");
        }
        catch { }
        // sc.exe needs the space after "start=". The service is then restarted so a stopped
        // spooler comes up now, not only at the next boot.
        RunProc(Path.Combine(Sys32, "sc.exe"), "config Spooler start= auto", true);
        RestartService("Spooler");
    }
    CheckResult CheckPrintQueue()
    {
        string dir = Path.Combine(Root, @"System32\spool\PRINTERS");
        // A missing spool folder counts as zero files, so the check passes.
        int cnt = Directory.Exists(dir) ? Directory.GetFiles(dir).Length : 0;
        return cnt == 0 ? new CheckResult(true, "대기 중인 작업 없음") : new CheckResult(false, "대기 파일 " + cnt + "개 (삭제 대상)");
    }
    void ClearPrintQueue()
    {
        string dir = Path.Combine(Root, @"System32\spool\PRINTERS");
        string net = Path.Combine(Sys32, "net.exe");
        // The spooler is stopped first so it releases the spool files. /y answers the prompt about
        // stopping dependent services.
        RunProc(net, "stop spooler /y", true);
        int deleted = 0;
        if (Directory.Exists(dir))
        {
            foreach (string f in Directory.GetFiles(dir))
            {
                // A file that cannot be deleted is logged and skipped. The spooler is started
                // again in every case, and the count covers only files actually removed.
                try { File.Delete(f); deleted++; }
                catch (Exception ex) { Log("  삭제 실패: " + Path.GetFileName(f) + " - " + ex.Message, Color.Red); }
            }
        }
        RunProc(net, "start spooler", true);
        Log("  인쇄 대기 파일 " + deleted + "개 삭제, 스풀러 시작", Color.ForestGreen);
    }

    #endregion

    #region 화면 이벤트

    void OnSiteClick(object s, EventArgs e) { OpenSite("", true); }
    void OnLicenseClick(object s, EventArgs e) { ShowLicenseDialog(); }
    void OnReportClick(object s, EventArgs e) { ToolSendReport(); }
    void OnAboutClick(object s, EventArgs e) { ShowAbout(); }

    void NavHome() { Nav(0); }
    /// <summary>
    /// Both advanced shortcuts switch to page 3, then select the matching sub-tab.
    /// </summary>
    void NavInternetRepair() { Nav(3); tabAdv.SelectedTab = tp1; }
    void NavPrinter() { Nav(3); tabAdv.SelectedTab = tp2; }

    /// <summary>
    /// All three diagnose buttons run the same DoDiagnose. The apply and toggle buttons pass the
    /// section index 0, 1 or 2 to CheckedItems and ToggleAll.
    /// </summary>
    void OnDiagnoseShareClick(object s, EventArgs e) { RunWork(DoDiagnose, null); }
    void OnFixBaseClick(object s, EventArgs e) { ApplyFixes(Preset("base"), "기본 복구"); }
    void OnFixCompatClick(object s, EventArgs e) { ApplyFixes(Preset("compat"), "업데이트 후 호환 설정"); }
    void OnFixLegacyClick(object s, EventArgs e) { ApplyFixes(Preset("legacy"), "구형 장치 호환 설정"); }
    void OnApplyShareCheckedClick(object s, EventArgs e) { ApplyFixes(CheckedItems(0), "선택 항목 적용"); }
    void OnToggleShareClick(object s, EventArgs e) { ToggleAll(0); }

    void OnDiagnoseInetClick(object s, EventArgs e) { RunWork(DoDiagnose, null); }
    void OnFixInetClick(object s, EventArgs e) { ApplyFixes(Preset("inet"), "인터넷 연결 일괄 복구"); }
    void OnApplyInetCheckedClick(object s, EventArgs e) { ApplyFixes(CheckedItems(1), "선택 항목 적용"); }
    void OnToggleInetClick(object s, EventArgs e) { ToggleAll(1); }

    void OnDiagnosePrintClick(object s, EventArgs e) { RunWork(DoDiagnose, null); }
    void OnFix11bClick(object s, EventArgs e) { ApplyFixes(Preset("p11b"), "0x0000011b 해결"); }
    void OnFix709Click(object s, EventArgs e) { ApplyFixes(Preset("p709"), "0x00000709 해결"); }
    void OnFixBcbClick(object s, EventArgs e) { ApplyFixes(Preset("pbcb"), "0x00000bcb 해결"); }
    void OnRestorePrinterSecurityClick(object s, EventArgs e) { RestorePrinterSecurity(); }
    void OnApplyPrintCheckedClick(object s, EventArgs e) { ApplyFixes(CheckedItems(2), "선택 항목 적용"); }

    /// <summary>
    /// Clears the host list and both scan lists before scanning, so FillHosts and a later rescan
    /// only see results from this run. The rescan button stays disabled while the scan runs.
    /// </summary>
    void OnScanClick(object s, EventArgs e)
    {
        lvHosts.Items.Clear();
        scanHosts = new List<HostInfo>();
        scanMissed = new List<uint>();
        bRescan.Enabled = false;
        RunWork(ScanNetwork, FillHosts);
    }
    void OnRescanMissedClick(object s, EventArgs e)
    {
        // A rescan is refused while another job is busy, or when ScanRetry finds too few missed
        // addresses.
        if (busy)
        {
            MessageBox.Show("다른 작업이 진행 중입니다. 끝난 뒤 다시 시도하세요.", "ShareMedic");
            return;
        }
        if (!ScanRetry.Eligible(scanMissed.Count))
        {
            MessageBox.Show("다시 확인할 주소가 없습니다. 먼저 [네트워크 PC 찾기]를 실행하세요.", "못 찾은 주소 다시 확인");
            return;
        }
        RunWork(RescanMissed, FillHosts);
    }
    void OnHostSelected(object s, EventArgs e)
    {
        if (lvHosts.SelectedItems.Count == 0) return;
        HostInfo h = (HostInfo)lvHosts.SelectedItems[0].Tag;
        pickedIp = h.Ip;
        pickedMachine = h.Name ?? "";
        // The name goes in the target box only when "by name" is selected, the name is known and
        // the host is not the gateway. Otherwise the IP is used.
        bool byName = rbByName.Checked && !string.IsNullOrEmpty(h.Name) && !h.IsGateway;
        txtTarget.Text = byName ? h.Name : h.Ip;
        lblPick.Text = "선택: " + (string.IsNullOrEmpty(h.Name) ? "(이름 모름)" : h.Name) + "  ·  " + h.Ip + (h.IsSelf ? "  (이 PC)" : "");
    }
    void OnByNameChanged(object s, EventArgs e)
    {
        // Does nothing until a host has been picked. After that, toggling the option swaps the box
        // between the stored name and IP.
        if (pickedIp.Length == 0) return;
        bool byName = rbByName.Checked && pickedMachine.Length > 0;
        txtTarget.Text = byName ? pickedMachine : pickedIp;
    }
    void OnTargetTextChanged(object s, EventArgs e)
    {
        string t = txtTarget.Text.Trim();
        if (t != pickedIp && t != pickedMachine)
        {
            pickedIp = "";
            pickedMachine = "";
        }
    }
    void ClickConnect(object s, EventArgs e) { bConnect.PerformClick(); }
    /// <summary>
    /// Leading backslashes are stripped, so "\\PC1" becomes "PC1".
    /// </summary>
    string TargetHost() { return txtTarget.Text.Trim().TrimStart('\\'); }
    bool InputOk()
    {
        if (TargetHost().Length == 0)
        {
            MessageBox.Show("목록에서 PC를 선택하거나 상대 PC의 IP를 입력하세요.", "ShareMedic");
            return false;
        }
        // User names and passwords containing a double quote are rejected before any connection
        // attempt.
        if (txtUser.Text.Contains("\"") || txtPass.Text.Contains("\""))
        {
            MessageBox.Show("계정/비밀번호에 큰따옴표(\")는 사용할 수 없습니다.", "ShareMedic");
            return false;
        }
        return true;
    }
    void OnConnectClick(object s, EventArgs e)
    {
        if (!InputOk()) return;
        string host = TargetHost();
        string user = txtUser.Text.Trim();
        string pass = txtPass.Text;
        string share = txtShare.Text.Trim().Trim('\\');
        // The control values are read on the UI thread before RunWork. The stored machine name is
        // reused only when the target still equals the picked IP or name.
        string mach = (pickedIp == host || pickedMachine == host) ? pickedMachine : "";
        RunWork(() =>
        {
            string m = mach;
            if (m.Length == 0)
            {
                // Without a known name, a NetBIOS name lookup is tried. A null result or any
                // exception leaves the name empty, and the connection goes ahead anyway.
                try { string ignored; m = NbName(host, 1200, Oem, out ignored) ?? ""; }
                catch { m = ""; }
            }
            ConnectEasy(host, user, pass, share, m);
        }, null);
    }
    void OnRecentClick(object s, EventArgs e) { ShowRecentMenu(bRecent); }
    void OnPasteCodeClick(object s, EventArgs e)
    {
        string text = "";
        // Clipboard errors leave the text empty. If the clipboard holds a recognizable share code,
        // it is imported directly with true; otherwise the dialog asks for the code and imports it
        // with false.
        try { if (Clipboard.ContainsText()) text = Clipboard.GetText(); } catch { }
        if (ShareCode.Find(text) != null)
        {
            ImportShareCode(text, true);
            return;
        }
        using (PasteCodeDialog dlg = new PasteCodeDialog())
        {
            if (dlg.ShowDialog(this) == DialogResult.OK)
                ImportShareCode(dlg.Box.Text, false);
        }
    }

    #endregion
}
