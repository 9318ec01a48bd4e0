/*
 * Builds the list of repair items that the form checks and applies: file-sharing repairs on tab 0,
 * internet repairs on tab 1 and printer settings on tab 2. Each FixItem pairs a Check delegate,
 * which returns a CheckResult with a nullable verdict and a text, with a Fix delegate that writes
 * the registry, changes services, features, adapters or firewall rules, or runs a system tool
 * through RunProc. A null verdict marks items that only run, only report, or are optional, while
 * false marks a detected problem. Many Fixes set needReboot instead of restarting anything. The
 * items list is rebuilt on each call, and the guesthost entry goes into itemById only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.IO;
using Microsoft.Win32;
using System.Management;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal partial class MainForm : Form
{

    private void DefineItems()
    {
        // Tool paths are built once from Sys32 and captured by the delegates below, which run only
        // later, when a Check or Fix is invoked.
        string dism = Path.Combine(Sys32, "dism.exe");
        // The warning texts are shared: warnMitigation by the SMB1, signing and guest items,
        // warnNetReset by the resetting items, and warnPrintSec by the two printer policy items.
        string warnMitigation = "SMB1 사용·서명 해제·게스트 허용은 보안 수준을 낮춥니다. 신뢰할 수 있는 내부망에서만 사용하세요.";
        string warnNetReset = "네트워크 연결이 잠시 끊길 수 있습니다.";
        string warnPrintSec = "프린터 보안 업데이트(PrintNightmare 대응) 보호를 낮춥니다. 프린터 연결 후에는 [프린터 보안 설정 원복]을 권장합니다.";
        string ipconfig = Path.Combine(Sys32, "ipconfig.exe");
        string netsh = Path.Combine(Sys32, "netsh.exe");

        // items is replaced as a whole on each call and keeps the order written here.
        items = new List<FixItem>(new FixItem[]
        {
            new FixItem {
                Id = "smb1", Tab = 0, Group = "구형 장치", Warn = warnMitigation,
                Name = "SMB 1.0/CIFS 파일 공유 지원 + SMB 다이렉트 (appwiz.cpl)",
                Check = delegate {
                    // GetFeatures maps feature names to states; g reads a missing name as 0, so an
                    // absent feature counts as off.
                    Dictionary<string, int> f = GetFeatures();
                    Func<string, int> g = delegate(string n) { return f.ContainsKey(n) ? f[n] : 0; };
                    bool client = g("SMB1Protocol-Client") == 1;
                    bool server = g("SMB1Protocol-Server") == 1;
                    bool hasDirect = f.ContainsKey("SmbDirect");
                    // An edition without SmbDirect still passes on that point, and the text shows
                    // not-applicable instead of X.
                    bool direct = !hasDirect || g("SmbDirect") == 1;
                    bool deprecated = g("SMB1Protocol-Deprecation") == 1;
                    string txt = string.Format("클라이언트:{0} 서버:{1} 다이렉트:{2}",
                        client ? "O" : "X", server ? "O" : "X", !hasDirect ? "해당없음" : direct ? "O" : "X");
                    if (deprecated) txt += " / 자동제거 켜짐";
                    // Passing needs client, server and SmbDirect on, with the deprecation feature
                    // off. Example: client and server at 1 with deprecation at 1 fails, and the
                    // text gains the auto-removal note.
                    return new CheckResult(client && server && direct && !deprecated, txt);
                },
                Fix = delegate {
                    Log("  SMB 1.0 기능 설치 중... (1~2분 소요)");
                    ProcResult r = RunProc(dism, "/Online /Enable-Feature /FeatureName:SMB1Protocol " +
                        "/FeatureName:SMB1Protocol-Client /FeatureName:SMB1Protocol-Server /All /NoRestart", false, 1200);
                    // Exit codes 0 and 3010 are both left unlogged; any other code from the enable
                    // step is reported, but the remaining steps still run.
                    if (r.Code != 0 && r.Code != 3010) Log("  SMB1 설치 오류 코드: " + r.Code, Color.Red);
                    // Disabling the deprecation feature clears the condition that Check reports as
                    // auto-removal.
                    RunProc(dism, "/Online /Disable-Feature /FeatureName:SMB1Protocol-Deprecation /NoRestart", true, 600);
                    // SmbDirect is enabled only when GetFeatures lists it, matching the
                    // not-applicable case in Check.
                    if (GetFeatures().ContainsKey("SmbDirect")) {
                        Log("  SMB 다이렉트 활성화 중...");
                        RunProc(dism, "/Online /Enable-Feature /FeatureName:SmbDirect /All /NoRestart", false, 1200);
                    } else {
                        Log("  SMB 다이렉트: 이 에디션에는 없는 기능 (건너뜀)", Color.DarkOrange);
                    }
                    // needReboot is set even when the enable step reported an error.
                    needReboot = true;
                }
            },
            new FixItem {
                Id = "sign", Tab = 0, Group = "업데이트 호환", Warn = warnMitigation,
                Name = "MS 네트워크 클라이언트: 디지털 서명 통신(항상) → 사용 안 함 (secpol.msc)",
                Check = delegate {
                    int? v = GetRegInt(RegWks, "RequireSecuritySignature");
                    // Only an explicit 0 passes; 1 and a missing value both fail, with different
                    // texts, which is why Fix writes 0 rather than deleting the value.
                    if (v == 0) return new CheckResult(true, "사용 안 함");
                    return new CheckResult(false, v == 1 ? "사용 (서명 필수) → 조치 필요" : "구성 안 됨 → 명시적으로 해제 필요");
                },
                Fix = delegate { SetDword(RegWks, "RequireSecuritySignature", 0); needReboot = true; Log("  클라이언트 SMB 서명 요구 해제 완료", Color.ForestGreen); }
            },
            new FixItem {
                Id = "guest", Tab = 0, Group = "업데이트 호환", Warn = warnMitigation,
                Name = "Lanman 워크스테이션: 보안되지 않은 게스트 로그온 → 사용 (gpedit.msc)",
                Check = delegate {
                    int? p = GetRegInt(RegWksPolicy, "AllowInsecureGuestAuth");
                    int? l = GetRegInt(RegWks, "AllowInsecureGuestAuth");
                    // Passing needs the policy value at 1 and the local value not 0; a missing
                    // local value is accepted. Example: p = 1 with l missing passes; p = 1 with l
                    // = 0 fails.
                    return new CheckResult(p == 1 && l != 0,
                        "정책:" + (p.HasValue ? (p == 1 ? "사용" : "사용 안 함") : "구성 안 됨") +
                        " / 설정:" + (l.HasValue ? l.ToString() : "-"));
                },
                Fix = delegate { SetDword(RegWksPolicy, "AllowInsecureGuestAuth", 1); SetDword(RegWks, "AllowInsecureGuestAuth", 1); needReboot = true; Log("  보안되지 않은 게스트 로그온 허용 완료", Color.ForestGreen); }
            },
            new FixItem {
                Id = "svc4", Tab = 0, Group = "기본 복구",
                Name = "서비스 4개 자동/시작 (Workstation, NetBIOS Helper, FD Provider Host, FD Publication)",
                Check = delegate { return CheckServices("LanmanWorkstation", "lmhosts", "fdPHost", "FDResPub"); },
                Fix = delegate { FixServices("LanmanWorkstation", "lmhosts", "fdPHost", "FDResPub"); }
            },
            new FixItem {
                Id = "webclient", Tab = 0, Group = "기본 복구",
                Name = "WebClient 서비스 자동/시작",
                Check = delegate { return CheckServices("WebClient"); },
                Fix = delegate { FixServices("WebClient"); }
            },
            new FixItem {
                Id = "repair", Tab = 0, Group = "기본 복구",
                Name = "시스템 복구 (DISM RestoreHealth → SFC /scannow, 별도 창에서 진행)",
                Check = delegate { return new CheckResult(null, "실행형 항목 (점검 불가)"); },
                Fix = delegate {
                    // cmd /k keeps the window open after the commands finish, and the steps are
                    // joined with &, so the SFC scan runs after DISM whatever DISM's exit status.
                    // The process starts through the shell, its handle is kept in repairProc, and
                    // Fix returns at once.
                    string args = "/k title 시스템 복구 - 완료될 때까지 창을 닫지 마세요 & echo [1/2] DISM 복구 중... & \"" + dism + "\" /online /cleanup-image /restorehealth & echo. & echo [2/2] SFC 검사 중... & \"" + Path.Combine(Sys32, "sfc.exe") + "\" /scannow & echo. & echo ===== 완료: 이 창을 닫고 재부팅하세요 =====";
                    repairProc = Process.Start(new ProcessStartInfo(Path.Combine(Sys32, "cmd.exe"), args) { UseShellExecute = true });
                    Log("  시스템 복구를 별도 창에서 시작했습니다 (10~30분 소요). 복구가 끝나 창을 닫은 뒤에 재부팅하세요.", Color.SteelBlue);
                }
            },
            new FixItem {
                Id = "netreset", Tab = 0, Group = "기본 복구", Warn = warnNetReset,
                Name = "네트워크 초기화 (Winsock / TCP-IP 스택 / DNS 캐시)",
                Check = delegate { return new CheckResult(null, "실행형 항목 (점검 불가)"); },
                Fix = delegate {
                    // The steps run in sequence: Winsock catalog, IPv4 stack, IPv6 stack, DNS
                    // cache and then the NetBIOS name cache, with needReboot set at the end.
                    RunProc(netsh, "winsock reset", false, 180);
                    RunProc(netsh, "int ip reset", false, 180);
                    RunProc(netsh, "int ipv6 reset", true, 180);
                    RunProc(ipconfig, "/flushdns", false, 180);
                    RunProc(Path.Combine(Sys32, "nbtstat.exe"), "-R", true, 180);
                    needReboot = true;
                    Log("  네트워크 초기화 완료 (재부팅 필요)", Color.ForestGreen);
                }
            },
            new FixItem {
                Id = "provider", Tab = 0, Group = "기본 복구",
                Name = "네트워크 공급자 순서에 LanmanWorkstation 포함 (\"네트워크 이름을 찾을 수 없음\" 원인)",
                Check = delegate {
                    string order = GetReg(@"SYSTEM\CurrentControlSet\Control\NetworkProvider\Order", "ProviderOrder") as string;
                    // The order value is comma-separated; entries are trimmed and compared
                    // case-insensitively.
                    bool has = order != null && order.Split(',').Any(delegate(string x) { return x.Trim().Equals("LanmanWorkstation", StringComparison.OrdinalIgnoreCase); });
                    const string lmNp = @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\NetworkProvider";
                    // Check passes only when LanmanWorkstation is in the order and its provider
                    // key holds both Name and ProviderPath.
                    bool hasProviderInfo = GetReg(lmNp, "Name") != null && GetReg(lmNp, "ProviderPath") != null;
                    string extra = "순서: " + (order ?? "(없음)");
                    if (!hasProviderInfo) extra += " / 공급자 정보 없음";
                    return new CheckResult(has && hasProviderInfo, extra);
                },
                Fix = delegate {
                    // A missing order value becomes an empty string, so the list below starts
                    // empty.
                    string order = GetReg(@"SYSTEM\CurrentControlSet\Control\NetworkProvider\Order", "ProviderOrder") as string ?? string.Empty;
                    List<string> list = order.Split(',').Select(delegate(string x) { return x.Trim(); }).Where(delegate(string x) { return x.Length > 0; }).ToList();
                    // Entries that are a shorter prefix of LanmanWorkstation and at least four
                    // characters long are removed; exact matches, entries under four characters
                    // and anything else stay. Example: Lanman is dropped; RDPNP and
                    // LanmanWorkstation are kept; Lan is kept because it has only three
                    // characters.
                    list = list.Where(delegate(string x) { return !("LanmanWorkstation".StartsWith(x, StringComparison.OrdinalIgnoreCase) && !x.Equals("LanmanWorkstation", StringComparison.OrdinalIgnoreCase) && !(x.Length < 4)); }).ToList<string>();
                    // An empty list is replaced by a default three-entry order.
                    if (list.Count == 0) list = new List<string>(new string[] { "RDPNP", "LanmanWorkstation", "webclient" });
                    else if (!list.Any(delegate(string x) { return x.Equals("LanmanWorkstation", StringComparison.OrdinalIgnoreCase); }))
                    {
                        // LanmanWorkstation goes right after RDPNP when that is present, otherwise
                        // at the front. Example: RDPNP,webclient becomes
                        // RDPNP,LanmanWorkstation,webclient, and webclient alone becomes
                        // LanmanWorkstation,webclient.
                        int idx = list.FindIndex(delegate(string x) { return x.Equals("RDPNP", StringComparison.OrdinalIgnoreCase); });
                        list.Insert(idx >= 0 ? idx + 1 : 0, "LanmanWorkstation");
                    }
                    SetRegString(@"SYSTEM\CurrentControlSet\Control\NetworkProvider\Order", "ProviderOrder", string.Join(",", list.ToArray()), false);
                    const string lmNp = @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\NetworkProvider";
                    // 공급자 서비스에 DLL 경로가 없으면 DLL을 로드할 수 없음 ^ 재부팅 후 \\서버\공유명 접속 불가
                    if (GetReg(lmNp, "Name") == null || GetReg(lmNp, "ProviderPath") == null)
                    {
                        SetRegString(lmNp, "Name", "Microsoft Windows Network", false);
                        SetRegString(lmNp, "ProviderPath", "%SystemRoot%\\System32\\ntlanman.dll", true);
                        SetRegString(lmNp, "DeviceName", "\\Device\\LanmanRedirector", false);
                        Log("  LanmanWorkstation 공급자 정보를 복원했습니다.", Color.ForestGreen);
                    }
                    // needReboot is set even when nothing changed, as this Fix does not compare
                    // the old and new values.
                    needReboot = true;
                    Log("  공급자 순서: " + string.Join(",", list.ToArray()) + " (재부팅 후 적용)", Color.ForestGreen);
                }
            },
            new FixItem {
                Id = "bind", Tab = 0, Group = "기본 복구",
                Name = "어댑터의 'MS 네트워크용 클라이언트 / 파일 및 프린터 공유' 바인딩 켜기",
                Check = delegate {
                    // Both Linkage Bind values are read as string arrays; if either cannot be read
                    // as one, Check gives no verdict.
                    string[] wks = GetReg("SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Linkage", "Bind") as string[];
                    string[] svr = GetReg("SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Linkage", "Bind") as string[];
                    if (wks == null || svr == null) return new CheckResult(null, "바인딩 정보를 읽을 수 없음");
                    List<string> detail = new List<string>();
                    bool ok = true;
                    int n = 0;
                    // Every connected physical adapter must appear in both lists. The match itself
                    // is left to BindLogic.Judge with the adapter Id, and a null Bound counts as
                    // not bound.
                    foreach (NetworkInterface ni in PhysicalUpAdapters())
                    {
                        n++;
                        // 목록에는 어댑터에 묶인 전송 장치(\Device\Tcpip_{ID} 등)가 있으므로 ID 를 포함하는지 본다
                        bool c = BindLogic.Judge(wks, null, null, ni.Id).Bound == true;
                        bool s = BindLogic.Judge(svr, null, null, ni.Id).Bound == true;
                        if (!c || !s) ok = false;
                        detail.Add(ni.Name + ": 클라이언트 " + (c ? "O" : "X") + " / 파일공유 " + (s ? "O" : "X"));
                    }
                    // No physical adapter that is up gives no verdict rather than a pass.
                    if (n == 0) return new CheckResult(null, "연결된 물리 어댑터 없음");
                    return new CheckResult(ok, string.Join(", ", detail.ToArray()));
                },
                Fix = delegate {
                    // ComponentID ms_msclient / ms_server 바인딩 켜기
                    string ps = Path.Combine(Sys32, "WindowsPowerShell\\v1.0\\powershell.exe");
                    // Without the PowerShell executable, Fix only logs the manual steps and
                    // returns without re-checking.
                    if (!File.Exists(ps)) {
                        Log("  PowerShell을 찾을 수 없어 자동 설정이 불가합니다. Win+R → ncpa.cpl → 어댑터 속성에서 두 항목을 체크하세요.", Color.DarkOrange);
                        return;
                    }
                    // One PowerShell pipeline enables both components on every physical adapter
                    // whose status is Up. Errors are suppressed, so the outcome is judged by
                    // running Check again.
                    string cmd = "Get-NetAdapter -Physical | Where-Object { $_.Status -eq 'Up' } | ForEach-Object { Enable-NetAdapterBinding -Name $_.Name -ComponentID ms_msclient,ms_server -ErrorAction SilentlyContinue }";
                    RunProc(ps, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + cmd + "\"", true, 90);
                    // The item looks itself up in itemById, so the map must hold bind by the time
                    // this Fix runs.
                    CheckResult after = itemById["bind"].Check();
                    Log("  바인딩 재확인: " + after.Text, (after.Ok == true) ? Color.ForestGreen : Color.DarkOrange);
                    // The manual steps are logged only on a definite false, not when Check gives
                    // no verdict.
                    if (after.Ok == false)
                        Log("  자동 설정이 안 되면: Win+R → ncpa.cpl → 어댑터 우클릭 → 속성 → 'Microsoft 네트워크용 클라이언트', 'Microsoft 네트워크용 파일 및 프린터 공유' 체크", Color.DarkOrange);
                }
            },
            new FixItem {
                Id = "limitblank", Tab = 0, Group = "계정",
                Warn = "비밀번호가 없는 계정도 네트워크로 접속할 수 있게 되어 보안이 낮아집니다. 가능하면 계정에 비밀번호를 설정하는 방법을 권장합니다.",
                Name = "[선택] 빈 암호 계정의 네트워크 로그인 허용 (LimitBlankPasswordUse=0, 보안 낮춤)",
                Check = delegate { int? v = GetRegInt("SYSTEM\\CurrentControlSet\\Control\\Lsa", "LimitBlankPasswordUse"); return v == 0 ? new CheckResult(true, "허용됨 (0) - 보안 낮춤") : new CheckResult(null, "차단 (기본값) - 비밀번호 없는 계정은 접속 불가"); },
                Fix = delegate { SetDword("SYSTEM\\CurrentControlSet\\Control\\Lsa", "LimitBlankPasswordUse", 0); needReboot = true; Log("  빈 암호 계정의 네트워크 로그인 허용 완료 (재부팅 권장)", Color.ForestGreen); }
            },
            new FixItem {
                Id = "netbios", Tab = 0, Group = "기본 복구",
                Name = "NetBIOS over TCP/IP 사용 (어댑터에서 '사용 안 함'으로 된 경우 켜기)",
                Check = delegate {
                    // Adapters whose TcpipNetbiosOptions equals 2, the state the text calls
                    // disabled, are counted. Any such adapter fails the check, none passes, and no
                    // IP-enabled adapter at all gives no verdict.
                    int total = 0, off = 0;
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT TcpipNetbiosOptions FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE"))
                        foreach (ManagementObject o in s.Get()) { total++; if (o["TcpipNetbiosOptions"] != null && Convert.ToInt32(o["TcpipNetbiosOptions"]) == 2) off++; }
                    if (total == 0) return new CheckResult(null, "IP가 켜진 어댑터 없음");
                    return new CheckResult(off == 0, off == 0 ? "정상 (사용 또는 자동)" : "사용 안 함: 어댑터 " + off + "개");
                },
                Fix = delegate {
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE"))
                    foreach (ManagementObject o in s.Get())
                    {
                        // Only adapters in that same state are changed; the others are skipped.
                        if (o["TcpipNetbiosOptions"] == null || Convert.ToInt32(o["TcpipNetbiosOptions"]) != 2) continue;
                        object ret = o.InvokeMethod("SetTcpipNetbios", new object[] { 1u }); // 1 = Enable
                        int code = Convert.ToInt32(ret);
                        // Return codes 0 and 1 are both logged as success; any other code is shown
                        // as a failure with its number.
                        Log("  - " + o["Description"] + " : NetBIOS 사용 설정 " + (code == 0 || code == 1 ? "완료" : "실패(코드 " + code + ")"), (code == 0 || code == 1) ? Color.ForestGreen : Color.Red);
                    }
                }
            },
            new FixItem {
                Id = "firewall", Tab = 0, Group = "추가",
                Name = "[추가] 방화벽: 네트워크 검색 + 파일 및 프린터 공유 허용 (개인/도메인)",
                Check = delegate {
                    List<object> rules = GetShareFwRules();
                    // No matching rules gives no verdict. Disabled rules give null rather than
                    // false, so this item is never reported as a failure; only all rules enabled
                    // passes.
                    if (rules.Count == 0) return new CheckResult(null, "규칙을 찾을 수 없음");
                    int off = rules.Count(delegate(object r) { return !Convert.ToBoolean(Prop(r, "Enabled")); });
                    return new CheckResult(off == 0 ? (bool?)true : null, off == 0 ? "허용됨" : "꺼진 규칙 " + off + "개 (이 PC가 공유를 제공할 때 필요)");
                },
                Fix = delegate {
                    // Only disabled rules are switched on and n counts those, so a second run
                    // reports 0.
                    int n = 0;
                    foreach (object r in GetShareFwRules())
                        if (!Convert.ToBoolean(Prop(r, "Enabled"))) { SetProp(r, "Enabled", true); n++; }
                    Log("  방화벽 규칙 " + n + "개 허용 완료", Color.ForestGreen);
                }
            },
            new FixItem {
                Id = "profile", Tab = 0, Group = "추가",
                Name = "[추가] 현재 네트워크를 \"개인 네트워크\"로 변경",
                Check = delegate {
                    List<string> det = new List<string>();
                    bool pub = false;
                    // Category 0 is reported as public, 1 as private and anything else as domain;
                    // any public network fails the check.
                    foreach (object n in (IEnumerable)Call(NetworkListManager(), "GetNetworks", 1))
                    {
                        int cat = Convert.ToInt32(Call(n, "GetCategory"));
                        if (cat == 0) pub = true;
                        det.Add(Call(n, "GetName") + ":" + (cat == 0 ? "공용" : cat == 1 ? "개인" : "도메인"));
                    }
                    // No network returned gives no verdict.
                    if (det.Count == 0) return new CheckResult(null, "연결된 네트워크 없음");
                    return new CheckResult(!pub, string.Join(", ", det.ToArray()));
                },
                Fix = delegate {
                    foreach (object n in (IEnumerable)Call(NetworkListManager(), "GetNetworks", 1))
                    {
                        // Only public networks are changed, each in its own try, so one failure
                        // does not stop the rest.
                        if (Convert.ToInt32(Call(n, "GetCategory")) != 0) continue;
                        try { Call(n, "SetCategory", 1); Log("  " + Call(n, "GetName") + " → 개인 네트워크", Color.ForestGreen); }
                        catch (Exception ex) { Log("  변경 실패: " + ex.Message, Color.Red); }
                    }
                }
            },
            new FixItem {
                Id = "srvsvc", Tab = 0, Group = "추가",
                Name = "[추가] 공유 제공 PC용 서비스 (Server, SSDP Discovery, UPnP Device Host)",
                Check = delegate { return CheckServices("LanmanServer", "SSDPSRV", "upnphost"); },
                Fix = delegate { FixServices("LanmanServer", "SSDPSRV", "upnphost"); }
            },
            new FixItem {
                Id = "srvsign", Tab = 0, Group = "추가", Warn = warnMitigation,
                Name = "[추가] 공유 제공 PC: 서버측 SMB 서명 요구 해제 (상대가 구형 PC/NAS일 때)",
                Check = delegate { int? v = GetRegInt(RegSrv, "RequireSecuritySignature"); return new CheckResult(v != 1, v == 1 ? "서명 필수" : "사용 안 함"); },
                Fix = delegate { SetDword(RegSrv, "RequireSecuritySignature", 0); needReboot = true; Log("  서버측 SMB 서명 요구 해제 완료", Color.ForestGreen); }
            },
            new FixItem {
                Id = "inetcheck", Tab = 1, Group = "인터넷",
                Name = "인터넷 연결 상태 점검 (게이트웨이 · DNS · 외부 접속)  ※ 점검 전용",
                Check = delegate {
                    string gw = GatewayOf();
                    // The check stops at the first failing stage: no gateway, then name
                    // resolution, then the HTTP probe. The gateway ping text is shown but does not
                    // decide the verdict.
                    if (gw == null) return new CheckResult(false, "게이트웨이 없음 (연결된 네트워크 없음)");
                    string pingTxt = PingText(gw);
                    bool dns = TryResolve("www.msftconnecttest.com", 3000);
                    if (!dns) return new CheckResult(false, "게이트웨이 " + pingTxt + " / DNS 실패");
                    string code = HttpProbe("http://www.msftconnecttest.com/connecttest.txt", 4000);
                    // Only a returned text of exactly 200 passes; anything else HttpProbe returns
                    // is shown in its place.
                    return new CheckResult(code == "200", "게이트웨이 " + pingTxt + " / DNS 정상 / 외부접속 " + (code == "200" ? "정상" : code));
                },
                Fix = delegate { Log("  점검 전용 항목입니다. 문제가 있으면 [인터넷 연결 일괄 복구]를 사용하세요.", Color.SteelBlue); }
            },
            new FixItem {
                Id = "ipreset", Tab = 1, Group = "인터넷", Warn = warnNetReset,
                Name = "IP 반납/재발급 + DNS·ARP·NetBIOS 캐시 초기화",
                Check = delegate { return new CheckResult(null, "실행형 항목 (점검 불가)"); },
                Fix = delegate {
                    // The address is released before it is renewed. Then the DNS cache is flushed
                    // and registered again, and the ARP and NetBIOS caches are cleared.
                    RunProc(ipconfig, "/release", true, 180);
                    Log("  IP 반납 완료. 재발급 중... (수 초 소요)");
                    RunProc(ipconfig, "/renew", false, 180);
                    RunProc(ipconfig, "/flushdns", true, 180);
                    RunProc(ipconfig, "/registerdns", true, 180);
                    RunProc(netsh, "interface ip delete arpcache", true, 180);
                    RunProc(Path.Combine(Sys32, "nbtstat.exe"), "-R", true, 180);
                    RunProc(Path.Combine(Sys32, "nbtstat.exe"), "-RR", true, 180);
                    Log("  DNS / ARP / NetBIOS 캐시 초기화 완료", Color.ForestGreen);
                }
            },
            new FixItem {
                Id = "adapters", Tab = 1, Group = "인터넷",
                Name = "비활성화된 물리 네트워크 어댑터 켜기",
                Check = delegate {
                    // Physical adapters whose ConfigManagerErrorCode is 22, the value the text
                    // reports as disabled, are counted; no physical adapter at all gives no
                    // verdict.
                    int total = 0, down = 0;
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT ConfigManagerErrorCode FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE"))
                        foreach (ManagementObject o in s.Get()) { total++; if (o["ConfigManagerErrorCode"] != null && Convert.ToInt32(o["ConfigManagerErrorCode"]) == 22) down++; }
                    if (total == 0) return new CheckResult(null, "물리 네트워크 어댑터를 찾을 수 없음");
                    return new CheckResult(down == 0, down == 0 ? "물리 어댑터 " + total + "개 모두 사용 중" : "비활성 어댑터 " + down + "개 (전체 " + total + "개)");
                },
                Fix = delegate {
                    int n = 0;
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE"))
                        foreach (ManagementObject o in s.Get())
                        {
                            // Fix enables only adapters in that state; a failure on one is logged
                            // and the loop goes on.
                            if (o["ConfigManagerErrorCode"] == null || Convert.ToInt32(o["ConfigManagerErrorCode"]) != 22) continue;
                            try { o.InvokeMethod("Enable", null); n++; Log("  - " + o["Name"] + " : 켜기 완료", Color.ForestGreen); }
                            catch (Exception ex) { Log("  - " + o["Name"] + " : 실패 - " + ex.Message, Color.Red); }
                        }
                    if (n == 0) Log("  켤 어댑터가 없습니다.", Color.SteelBlue);
                }
            },
            new FixItem {
                Id = "adaprestart", Tab = 1, Group = "인터넷", Warn = warnNetReset,
                Name = "연결 중인 물리 네트워크 어댑터 재시작 (끄기 → 켜기)",
                Check = delegate { return new CheckResult(null, "실행형 항목 (점검 불가)"); },
                Fix = delegate {
                    // All matching adapters are collected before any is touched; the query selects
                    // physical adapters with NetConnectionStatus 2.
                    List<ManagementObject> list = new List<ManagementObject>();
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE AND NetConnectionStatus = 2"))
                        foreach (ManagementObject o in s.Get()) list.Add(o);
                    if (list.Count == 0) { Log("  연결 중인 어댑터가 없습니다.", Color.SteelBlue); return; }
                    foreach (ManagementObject o in list)
                    {
                        // Each adapter is disabled, left off for 2.5 s and enabled again; a
                        // failure on one does not stop the others.
                        try { o.InvokeMethod("Disable", null); Thread.Sleep(2500); o.InvokeMethod("Enable", null); Log("  - " + o["Name"] + " : 재시작 완료", Color.ForestGreen); }
                        catch (Exception ex) { Log("  - " + o["Name"] + " : 실패 - " + ex.Message, Color.Red); }
                    }
                    // A final 3 s pause follows the whole loop before Fix returns.
                    Thread.Sleep(3000);
                }
            },
            new FixItem {
                Id = "proxy", Tab = 1, Group = "인터넷", Warn = "프록시 설정을 해제합니다. 회사/학교처럼 프록시가 필요한 네트워크에서는 사용하지 마세요.",
                Name = "프록시 해제 (수동 프록시 · 자동 구성 스크립트 · WinHTTP)",
                Check = delegate {
                    // A missing ProxyEnable is read as 0. The check fails when a manual proxy is
                    // on (value 1) or an AutoConfigURL is set, and the text lists whichever
                    // applies.
                    int enable = GetUserRegInt(RegInet, "ProxyEnable") ?? 0;
                    string server = null, pac = null;
                    // The nested usings dispose the subkey and the key returned by HKCU together;
                    // a missing subkey leaves both values null.
                    using (RegistryKey hk = HKCU)
                    using (RegistryKey k = hk.OpenSubKey(RegInet)) { if (k != null) { server = k.GetValue("ProxyServer") as string; pac = k.GetValue("AutoConfigURL") as string; } }
                    List<string> det = new List<string>();
                    if (enable == 1) det.Add("수동 프록시: " + server);
                    if (!string.IsNullOrEmpty(pac)) det.Add("자동 구성 스크립트 사용");
                    if (det.Count == 0) return new CheckResult(true, "프록시 사용 안 함");
                    return new CheckResult(false, string.Join(" / ", det.ToArray()));
                },
                Fix = delegate {
                    // Fix turns the manual proxy off, deletes AutoConfigURL without failing when
                    // it is absent, and resets the WinHTTP proxy; ProxyServer itself is left in
                    // place.
                    SetUserDword(RegInet, "ProxyEnable", 0);
                    using (RegistryKey hk = HKCU)
                    using (RegistryKey k = hk.OpenSubKey(RegInet, true)) { if (k != null) k.DeleteValue("AutoConfigURL", false); }
                    RunProc(netsh, "winhttp reset proxy", true, 180);
                    Log("  프록시 해제 완료 (현재 로그인한 사용자 기준)", Color.ForestGreen);
                }
            },
            new FixItem {
                Id = "hostscheck", Tab = 1, Group = "인터넷",
                Name = "hosts 파일 점검 (수정하지 않고 사용자 항목만 표시)  ※ 점검 전용",
                Check = delegate {
                    List<string> h = HostsEntries();
                    // Any user entry gives no verdict rather than a failure, as the text asks the
                    // user to judge the entries.
                    return h.Count == 0 ? new CheckResult(true, "사용자 정의 항목 없음") : new CheckResult(null, "항목 " + h.Count + "개 (의도한 항목인지 확인)");
                },
                Fix = delegate {
                    List<string> h = HostsEntries();
                    if (h.Count == 0) { Log("  hosts 파일에 사용자 정의 항목이 없습니다.", Color.ForestGreen); return; }
                    Log("  hosts 파일의 사용자 정의 항목 (모르는 항목이 있다면 [도구] 탭의 hosts 파일 열기로 확인):", Color.SteelBlue);
                    // At most the first 30 entries are logged.
                    foreach (string e in h.Take(30)) Log("    " + e, Color.DimGray);
                }
            },
            new FixItem {
                Id = "rpcpriv", Tab = 2, Group = "프린터", Warn = warnPrintSec,
                Name = "[0x0000011b] 프린터 공유하는 PC: RPC 암호화 요구 해제",
                Check = delegate { int? v = GetRegInt(RegPrint, "RpcAuthnLevelPrivacyEnabled"); return v == 0 ? new CheckResult(true, "적용됨 (0) - 보안 낮춤") : new CheckResult(null, v == 1 ? "기본값 (1)" : "구성 안 됨 (기본값)"); },
                Fix = delegate { SetDword(RegPrint, "RpcAuthnLevelPrivacyEnabled", 0); Log("  RpcAuthnLevelPrivacyEnabled=0 설정 완료 (스풀러 재시작 필요)", Color.ForestGreen); }
            },
            new FixItem {
                Id = "pnp", Tab = 2, Group = "프린터", Warn = warnPrintSec,
                Name = "[0x00000709 / bcb] 연결하는 PC: 프린터 드라이버 설치 허용",
                Check = delegate { int? v = GetRegInt(RegPnP, "RestrictDriverInstallationToAdministrators"); return v == 0 ? new CheckResult(true, "적용됨 (0) - 보안 낮춤") : new CheckResult(null, v == 1 ? "관리자만 설치 (1)" : "구성 안 됨 (기본: 관리자만)"); },
                Fix = delegate { SetDword(RegPnP, "RestrictDriverInstallationToAdministrators", 0); Log("  RestrictDriverInstallationToAdministrators=0 설정 완료", Color.ForestGreen); }
            },
            new FixItem {
                Id = "defprn", Tab = 2, Group = "프린터",
                Name = "[0x00000709] 'Windows가 기본 프린터를 관리하도록 허용' 끄기 (현재 사용자)",
                Check = delegate { int? v = GetUserRegInt("Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows", "LegacyDefaultPrinterMode"); return v == 1 ? new CheckResult(true, "꺼짐 (직접 선택)") : new CheckResult(null, "켜짐 (기본값)"); },
                Fix = delegate { SetUserDword("Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows", "LegacyDefaultPrinterMode", 1); Log("  기본 프린터 자동 관리 해제 완료", Color.ForestGreen); }
            },
            new FixItem {
                Id = "spooler", Tab = 2, Group = "프린터",
                Name = "인쇄 스풀러 서비스 재시작 (설정 적용 후 필수)",
                Check = delegate { return CheckServices("Spooler"); },
                Fix = delegate {
                    // The start type is set to automatic before the restart, so the service also
                    // comes back after a reboot.
                    RunProc(Path.Combine(Sys32, "sc.exe"), "config Spooler start= auto", true, 180);
                    RestartService("Spooler");
                }
            },
            new FixItem {
                Id = "spoolclear", Tab = 2, Group = "프린터",
                Warn = "대기 중인 인쇄 작업이 모두 삭제됩니다.",
                Name = "인쇄 대기열 비우기 (멈춘 인쇄 작업 삭제)",
                Check = delegate {
                    string dir = Path.Combine(Root, "System32\\spool\\PRINTERS");
                    // Any file in the spool folder counts as a waiting job; a missing folder reads
                    // as zero.
                    int cnt = Directory.Exists(dir) ? Directory.GetFiles(dir).Length : 0;
                    return cnt == 0 ? new CheckResult(true, "대기 중인 작업 없음") : new CheckResult(false, "대기 파일 " + cnt + "개 (삭제 대상)");
                },
                Fix = delegate {
                    string net = Path.Combine(Sys32, "net.exe");
                    // The spooler is stopped before deleting and started again afterwards, even
                    // when some deletions failed; each file that fails is logged and the loop
                    // continues.
                    RunProc(net, "stop spooler /y", true, 180);
                    string dir = Path.Combine(Root, "System32\\spool\\PRINTERS");
                    int n = 0;
                    if (Directory.Exists(dir))
                        foreach (string f in Directory.GetFiles(dir))
                            try { File.Delete(f); n++; } catch (Exception ex) { Log("  삭제 실패: " + Path.GetFileName(f) + " - " + ex.Message, Color.Red); }
                    RunProc(net, "start spooler", true, 180);
                    Log("  인쇄 대기 파일 " + n + "개 삭제, 스풀러 시작", Color.ForestGreen);
                }
            }
        });
        // 목록에 없는 항목: [게스트 접속 허용 (한 번에)] 버튼(비밀번호 없는 공유 복구 창, 공유 결과 창)이 ApplyFixes 로 적용한다.
        itemById["guesthost"] = new FixItem {
            Id = "guesthost", Group = "계정", Warn = warnMitigation,
            Name = "공유 제공 PC: 게스트 접속 허용 (Guest 계정 켜기 · 네트워크 액세스 거부 목록에서 Guest 빼기, 접속 시험으로 확인)",
            Fix = GuestOpenFix
        };
    }

}
