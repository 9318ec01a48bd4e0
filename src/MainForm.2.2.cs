using System;
using System.IO;
using System.Drawing;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Security.Principal;
using System.Linq;
using System.Runtime.InteropServices;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

using System.Collections;


partial class MainForm : Form
{
    // 로컬 IP가 속한 IPv4 대역들(중복 제거). 이 PC에서 스캔할 네트워크 범위 목록.
    static List<NetRange> LocalRanges()
    {
        List<NetRange> list = new List<NetRange>();
        HashSet<string> seen = new HashSet<string>();
        List<NetworkInterface> adapters = PhysicalUpAdapters();
        if (adapters.Count == 0)          // 가상 이더넷 스위치만 쓰는 VM → 전체 어댑터로 보완
        {
            foreach (NetworkInterface any in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (any.OperationalStatus != OperationalStatus.Up) continue;
                if (any.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (any.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                adapters.Add(any);
            }
        }
        foreach (NetworkInterface ni in adapters)
        {
            foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (ua.IPv4Mask == null) continue;
                string ipStr = ua.Address.ToString();
                if (ipStr.StartsWith("169.254.")) continue;   // 자동할당(APIPA)은 공유망이 아님
                uint network, last; int prefix;
                if (!RangeOf(ua.Address, ua.IPv4Mask, out network, out last, out prefix)) continue;
                string key = network + "/" + prefix;
                if (!seen.Add(key)) continue;
                NetRange r = new NetRange();
                r.First = network; r.Last = last; r.Prefix = prefix;
                r.Text = FromU(network - 1) + "/" + prefix;   // 표시용: 네트워크 주소 "/비트"
                list.Add(r);
            }
        }
        return list;
    }

    // host:port 로 TCP 연결 시도. ms 안에 연결되면 true. (ping과 달리 ICMP 차단의 영향 없음)
    static bool TcpOpen(string host, int port, int ms)
    {
        try
        {
            using (TcpClient c = new TcpClient())
            {
                IAsyncResult ar = c.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(ms)) return false;
                c.EndConnect(ar);
                return c.Connected;
            }
        }
        catch { return false; }
    }

    // ICMP 에코 한 번. 성공하면 왕복 시간(ms), 실패(차단/타임아웃/무응답)는 -1.
    static long PingMs(string host, int ms)
    {
        try
        {
            using (Ping p = new Ping())
            {
                PingReply r = p.Send(host, ms);
                return r.Status == IPStatus.Success ? r.RoundtripTime : -1L;
            }
        }
        catch { return -1L; }
    }

    // 역방향 DNS 조회 (Primary DNS에 PTR 레코드가 있어야 이름이 나옴, 보통 DC).
    static string ReverseDns(string ip, int ms)
    {
        try
        {
            IAsyncResult ar = Dns.BeginGetHostEntry(ip, null, null);    // PTR
            if (!ar.AsyncWaitHandle.WaitOne(ms)) return null;
            string fq = Dns.EndGetHostEntry(ar).HostName;
            if (string.IsNullOrEmpty(fq) || fq == ip) return null;
            int dot = fq.IndexOf('.');
            return dot > 0 ? fq.Substring(0, dot) : fq;
        }
        catch { return null; }
    }

    // NetBIOS Name Service(UDP 137)에 NBSTAT 조회 → 장치가 직접 알려주는 이름 + 워크그룹/도메인.
    static byte[] BuildNbQuery()
    {
        byte[] q = new byte[50];
        q[0] = 0x80; q[1] = 0x94;       // Transaction ID
        q[5] = 1;                       // QDCOUNT=1
        q[12] = 0x20; q[13] = (byte)'C'; q[14] = (byte)'K';
        for (int i = 15; i <= 44; i++) q[i] = (byte)'A';   // "*"을 NetBIOS 4비트→문자로 인코딩한 32바이트
        q[45] = 0;                                          // Root label
        q[47] = 0x21;                   // QTYPE=NBSTAT
        q[49] = 1;                      // QCLASS=INTERNET
        return q;
    }

    static string ParseNbResponse(byte[] r, Encoding enc, out string workgroup)
    {
        workgroup = null;
        string unique = null;
        if (r == null || r.Length < 58) return null;
        int count = r[56];
        for (int i = 0; i < count; i++)
        {
            int off = 57 + i * 18;
            if (off + 18 > r.Length) break;
            byte type = r[off + 15];
            bool group = (r[off + 16] & 0x80) != 0;
            if (type != 0x00) continue;     // 0x00 Workstation/Redirector 이름만 본다
            string nm = enc.GetString(r, off, 15).Trim().TrimEnd('\0');
            if (nm.Length == 0) continue;
            if (!group && unique == null) unique = nm;             // 장치 이름
            else if (group && workgroup == null) workgroup = nm;   // 워크그룹/도메인 이름
        }
        return unique;
    }

    static string NbName(string ip, int ms, Encoding enc, out string workgroup)
    {
        workgroup = null;
        try
        {
            using (UdpClient u = new UdpClient())
            {
                u.Client.ReceiveTimeout = ms;
                u.Connect(ip, 137);
                byte[] q = BuildNbQuery();
                u.Send(q, q.Length);
                IPEndPoint remote = null;
                byte[] r = u.Receive(ref remote);
                return ParseNbResponse(r, enc, out workgroup);
            }
        }
        catch { return null; }
    }
    static string LicFilePath
    {
        get
        {
            try { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ShareMedic.lic"); }
            catch { return null; }
        }
    }
    static string MachineCode()
    {
        string guid = null;
        try { guid = GetReg(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid") as string; } catch { }
        if (string.IsNullOrEmpty(guid)) guid = Environment.MachineName;
        string h = Lic.Base32(P256.Sha(Encoding.UTF8.GetBytes("ShareMedic|" + guid)), 10);
        return h.Substring(0,4) + "-" + h.Substring(4,4) + "-" + h.Substring(8,4) + "-" + h.Substring(12,4);
    }
    // UI 표시용 1줄 — USB 라이선스 발급 시 식별 코드로 쓸 값
    static string UsbCodeLine()
    {
        string info;
        string code = UsbCodeForExe(out info);
        return code == null ? string.Empty : UsbId.Pretty(code);
    }
    // exe가 들어 있는 디스크의 USB 식별 코드. 읽은 코드·정보는 프로세스 동안 캐시한다.
    public static string UsbCodeForExe(out string info)
    {
        if (!usbCodeDone)
        {
            usbCodeDone = true;
            usbCodeCache = null;
            try
            {
                string root = Path.GetPathRoot(Application.ExecutablePath) ?? string.Empty;
                string code, disk, reason;
                if (UsbId.TryRead(root, out code, out disk, out reason))
                {
                    usbCodeCache = UsbId.Code(code);
                    usbInfoCache = disk;
                }
                else
                {
                    usbInfoCache = reason;
                }
            }
            catch (Exception e) { usbInfoCache = e.Message; }
        }
        info = usbInfoCache ?? string.Empty;
        return usbCodeCache;
    }

    // 라이선스 고정 대상 판정:
    //   업체/개인(scope != USB) → HWID 비어 있으면 어느 PC든 가능, 있으면 이 PC 코드와 일치해야 함
    //   USB(scope = USB)       → 이 exe가 들어 있는 이동식 디스크의 코드와 일치해야 함
    bool EvalPro(LicenseInfo li, out string why)
    {
        why = string.Empty;
        if (!li.Valid) { why = li.Error; return false; }
        if (li.Edition != "PRO") { why = "Pro 키가 아닙니다."; return false; }
        if (li.UpdatesUntil < Program.BuildNum)
        {
            why = "이 키의 업데이트 기간(~" + Lic.D(li.UpdatesUntil) + ") 이후에 만들어진 버전(2026-10-13)이라 Pro가 적용되지 않습니다. 업데이트 기간 안의 버전을 쓰거나 키를 갱신하세요.";
            return false;
        }
        if (li.Scope == "USB")
        {
            // USB 전용 키 → 이 exe가 들어 있는 이동식 디스크와 발급기가 읽은 코드가 일치해야 적용
            string info;
            string thisCode = UsbCodeForExe(out info);
            if (thisCode == null) { why = "이 라이선스는 USB 전용입니다. 해당 USB 안의 ShareMedic.exe를 실행하세요. (" + info + ")"; return false; }
            if (thisCode != li.Hwid)
            { why = "다른 USB용으로 발급된 키입니다. 이 프로그램이 들어 있는 USB의 라이선스가 아닙니다."; return false; }
            return true;
        }
        if (li.Hwid.Length > 0 && li.Hwid != Lic.NormHwid(MachineCode()))
        { why = "다른 PC용으로 발급된 키입니다. (이 PC의 장치 코드와 다릅니다)"; return false; }
        return true;
    }
    // 저장된 키들(exe 옆 파일, PC 저장본) 중 이 빌드/PC에 맞는 것을 Pro로 채택
    void LoadLicense()
    {
        List<string> cands = new List<string>();
        try
        {
            string fp = LicFilePath;
            if (fp != null && File.Exists(fp)) cands.Add(File.ReadAllText(fp, Encoding.UTF8));
        }
        catch { }
        try
        {
            string k = GetReg(LicRegKey, "License") as string;
            if (!string.IsNullOrEmpty(k)) cands.Add(k);
        }
        catch { }
        byte[] pub = Lic.PubKey();
        LicenseInfo best = null; bool bestPro = false; string bestWhy = string.Empty;
        foreach (string c in cands)
        {
            LicenseInfo li = Lic.Parse(c, pub);
            string why;
            bool ok = EvalPro(li, out why);
            // Pro로 채택될 것을 우선, 없으면 유효한 것, 그것도 없으면 첫 번째.
            if (best == null || (ok && !bestPro) || (!bestPro && !best.Valid && li.Valid))
            {
                best = li; bestPro = ok; bestWhy = why;
            }
        }
        lic = best ?? new LicenseInfo();
        isPro = bestPro;
        licNote = bestWhy;
    }
    string ApplyLicenseKey(string key, bool alsoFile)
    {
        LicenseInfo li = Lic.Parse(key, Lic.PubKey());
        if (!li.Valid) return "✖ " + li.Error;
        string why;
        bool proOk = EvalPro(li, out why);
        string msg = string.Empty;
        try
        {
            SetRegString(LicRegKey, "License", key.Trim(), false);
            msg += "이 PC에 저장했습니다. ";
        }
        catch (Exception e)
        {
            msg += "(PC 저장 실패: " + e.Message + ") ";
        }
        if (alsoFile)
        {
            try
            {
                File.WriteAllText(LicFilePath, key.Trim() + "\r\n", Encoding.UTF8);
                msg += "exe 폴더에도 저장했습니다. ";
            }
            catch (Exception e)
            {
                msg += "(파일 저장 실패: " + e.Message + ") ";
            }
        }
        LoadLicense();
        RefreshLicenseUi();
        return proOk ? "✔ Pro 라이선스가 적용되었습니다 (" + li.Name + "). " + msg
                     : "⚠ 유효한 키이지만 이 버전에는 Pro가 적용되지 않습니다: " + why + " " + msg;
    }
    string RemoveLicense()
    {
        try                                          // PC 저장본 ([HKLM\SOFTWARE\ShareMedic].License) 제거
        {
            using (RegistryKey hk = HKLM)
            using (RegistryKey k = hk.OpenSubKey(LicRegKey, true))
                if (k != null) k.DeleteValue("License", false);
        }
        catch { }
        string fp = LicFilePath;                     // exe 옆 라이선스 파일도 정리
        try { if (fp != null && File.Exists(fp)) File.Delete(fp); } catch { }
        LoadLicense(); RefreshLicenseUi();
        return "라이선스를 삭제했습니다. 무료판으로 동작합니다.";
    }

    // 체험 횟수: [HKLM\SOFTWARE\ShareMedic].Trial = "횟수.서명" (서명이 맞지 않으면 모두 사용한 것으로 본다)
    static string TrialSig(int n)
    {
        return Lic.ToHex(P256.Sha(Encoding.UTF8.GetBytes("SMT1|" + n + "|" + MachineCode()))).Substring(0, 8);
    }
    int TrialUsedCount()
    {
        string v = null;
        try { v = GetReg(LicRegKey, "Trial") as string; } catch { }
        if (string.IsNullOrEmpty(v)) return 0;
        string[] parts = v.Split('.');
        int n;
        if (parts.Length != 2 || !int.TryParse(parts[0], out n) || parts[1] != TrialSig(n)) return 3;
        return Math.Min(Math.Max(n, 0), 3);
    }
    int TrialLeft()
    {
        return 3 - TrialUsedCount();
    }
    // Pro 기능 게이트: true를 반환하면 진행. 무료판인 경우 체험 1회 사용, 소진 시 라이선스 화면 안내
    bool ProGate(string feature, bool allowTrial)
    {
        if (isPro) return true;
        int left = TrialLeft();
        if (allowTrial && left > 0)
        {
            int used = 3 - left + 1;
            try { SetRegString(LicRegKey, "Trial", used + "." + TrialSig(used), false); } catch { }
            Log("무료 체험 1회를 사용했습니다 (" + feature + "). 남은 체험: " + (left - 1) + "회", Color.DarkOrange);
            RefreshLicenseUi();
            return true;
        }
        string text =
            "'" + feature + "' 기능은 Pro 라이선스에서 사용할 수 있습니다." +
            (allowTrial ? "\n(무료 체험 " + 3 + "회를 모두 사용했습니다)" : string.Empty) +
            "\n\n• 무료판: 점검, PC 찾기, 연결하기, 안내·해결은 계속 무료입니다." +
            "\n• Pro: 설정 자동 적용, 공유 폴더 만들기, 리포트·안내문 복사 등" +
            "\n\n라이선스 화면을 열까요?";
        if (MessageBox.Show(text, "Pro 기능", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            ShowLicenseDialog();
        return isPro;
    }
    // 라이선스 화면에 표시할 상태 문구
    string LicenseStatusText()
    {
        StringBuilder s = new StringBuilder();
        if (isPro)
        {
            s.AppendLine("에디션: Pro (정식)");
            s.AppendLine("사용자/업체: " + lic.Name + "      라이선스 ID: " + lic.Id);
            s.AppendLine("발급일: " + Lic.D(lic.Issued) + "      업데이트 기간: ~ " + Lic.D(lic.UpdatesUntil));
            s.AppendLine("이 프로그램 빌드 2026-10-13 → Pro 적용됨");
            s.AppendLine(lic.Scope == "USB" ? "사용 범위: 이 USB 전용 (복사본에서는 무료판)"
                       : (lic.Hwid.Length > 0 ? "사용 범위: 이 PC 전용" : "사용 범위: 업체 라이선스 (여러 PC에서 사용 가능)"));
            s.AppendLine("※ 키의 업데이트 기간이 지나도 이 버전은 계속 Pro로 사용할 수 있습니다.");
        }
        else
        {
            s.AppendLine("에디션: 무료판");
            s.AppendLine("무료 체험: 남은 " + TrialLeft() + "회 / " + 3 + "회  (설정 자동 적용, 공유 폴더 만들기 등에 사용)");
            s.AppendLine("무료 기능: 점검, PC 찾기, 연결하기, 안내·해결");
            if (lic.Valid) s.AppendLine("※ 유효한 키가 있지만 적용되지 않았습니다: " + licNote);
            else if (Lic.PubKey() == null) s.AppendLine("※ 이 빌드에는 라이선스 공개키가 없어 키를 확인할 수 없습니다 (미설정 빌드).");
        }
        string usb = UsbCodeLine();
        if (usb != string.Empty) s.AppendLine("이 프로그램이 실행 중인 USB 코드: " + usb);
        return s.ToString();
    }
    // 라이선스 UI: 에디션 배지 + 창 제목
    void RefreshLicenseUi()
    {
        if (lblEdition != null)
        {
            if (isPro) { lblEdition.Text = "Pro  ·  " + lic.Name; lblEdition.ForeColor = Theme.SideOk; }
            else
            {
                int left = TrialLeft();
                lblEdition.Text = "무료판  ·  체험 " + left + "회 남음";
                lblEdition.ForeColor = left > 0 ? Theme.SideWarn : Color.FromArgb(255, 140, 140);
            }
        }
        this.Text = "ShareMedic v4.0.4" + (isPro ? " [Pro]" : " [무료판]") + " (2026-10-13) - Windows 공유/네트워크/프린터 오류 응급처치  |  helpdesk.example";
    }
    void ShowLicenseDialog()
    {
        using (LicenseDialog dlg = new LicenseDialog(LicenseStatusText, MachineCode(), ApplyLicenseKey, RemoveLicense,
                                                     () => OpenSite("/buy.php", true)))
        {
            dlg.ShowDialog(this);
        }
        RefreshLicenseUi();
    }
    // 서비스들이 자동 시작 + 실행 중인지 점검
    CheckResult CheckServices(params string[] names)
    {
        List<string> bad = new List<string>();
        foreach (string n in names)
        {
            try
            {
                using (ServiceController s = new ServiceController(n))
                {
                    ServiceControllerStatus st = s.Status;
                    int? start = GetRegInt(@"SYSTEM\CurrentControlSet\Services\" + n, "Start");
                    if (start != 2 || st != ServiceControllerStatus.Running)
                        bad.Add(s.DisplayName + "[" + StartName(start) + "/" + (st == ServiceControllerStatus.Running ? "실행 중" : "중지") + "]");
                }
            }
            catch { bad.Add(n + "(없음)"); }
        }
        return bad.Count == 0 ? new CheckResult(true, "정상 (자동 / 실행 중)")
                              : new CheckResult(false, "조치 필요: " + string.Join(", ", bad));
    }
    static string StartName(int? v)
    {
        if (v.HasValue)
        {
            switch (v.Value)
            {
                case 2: return "자동";
                case 3: return "수동";
                case 4: return "사용 안 함";
            }
        }
        return "?";
    }
    void FixServices(params string[] names)
    {
        string scExe = Path.Combine(Sys32, "sc.exe");
        foreach (string n in names)
        {
            string display = n;
            try { using (ServiceController tmp = new ServiceController(n)) display = tmp.DisplayName; }
            catch { Log("  - " + n + " : 이 PC에 없는 서비스 (건너뜀)", Color.DarkOrange); continue; }
            try
            {
                RunProc(scExe, "config " + n + " start= auto", true, 180);
                using (ServiceController s = new ServiceController(n))
                {
                    if (s.Status != ServiceControllerStatus.Running)
                    {
                        if (s.Status != ServiceControllerStatus.StartPending) s.Start();
                        s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    }
                }
                Log("  - " + display + " : 자동 / 시작됨", Color.ForestGreen);
            }
            catch (Exception ex) { Log("  - " + display + " : 실패 - " + ex.Message, Color.Red); }
        }
    }

    void RestartService(string name)
    {
        string netExe = Path.Combine(Sys32, "net.exe");
        RunProc(netExe, "stop " + name + " /y", true, 180);
        RunProc(netExe, "start " + name, true, 180);
        using (ServiceController s = new ServiceController(name))
        {
            try { s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20)); } catch { }
            s.Refresh();
            Log("  - " + s.DisplayName + " : " + (s.Status == ServiceControllerStatus.Running
                ? "재시작 완료" : "시작 실패 (" + s.Status + ")"), s.Status == ServiceControllerStatus.Running ? Color.ForestGreen : Color.Red);
        }
    }

    // 선택적 기능 상태: SmbDirect + SMB1Protocol 계열 (WMI 1회 조회)
    static Dictionary<string, int> GetFeatures()
    {
        Dictionary<string, int> d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        using (ManagementObjectSearcher q = new ManagementObjectSearcher("SELECT Name, InstallState FROM Win32_OptionalFeature WHERE Name LIKE 'SMB1Protocol%' OR Name = 'SmbDirect'"))
            foreach (ManagementObject o in q.Get())
                d[Convert.ToString(o["Name"])] = Convert.ToInt32(o["InstallState"]);
        return d;
    }

    static List<object> GetShareFwRules()
    {
        List<object> list = new List<object>();
        object fw = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
        foreach (object r in (IEnumerable)Prop(fw, "Rules"))
        {
            string grp = Prop(r, "Grouping") as string;
            if (string.IsNullOrEmpty(grp)) continue;                // 그룹 없는 규칙은 건너뜀
            grp = grp.ToLowerInvariant();
            if (!grp.Contains("firewallapi.dll")) continue;         // 파일 및 프린터 공유 / 네트워크 검색 (@FirewallAPI.dll,-32752 / -28502)
            if (!grp.EndsWith(",-32752") && !grp.EndsWith(",-28502")) continue;
            int profiles = Convert.ToInt32(Prop(r, "Profiles"));
            if ((profiles & 3) != 0) list.Add(r);
        }
        return list;
    }

    // 네트워크 범주 Private ↔ Public (NAS 네트워크 검색이 '공용'에서 막히는 증상)
    static object NetworkListManager()
    {
        Type t = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
        return Activator.CreateInstance(t);
    }
    static bool TryResolve(string host, int ms)
    {
        try
        {
            IAsyncResult ar = Dns.BeginGetHostAddresses(host, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(ms)) return false;
            IPAddress[] ips = Dns.EndGetHostAddresses(ar);
            return ips != null && ips.Length > 0;
        }
        catch { return false; }
    }
    static string HttpProbe(string url, int ms)
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = ms; req.ReadWriteTimeout = ms; req.AllowAutoRedirect = false;
            req.UserAgent = "Microsoft NCSI";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                return ((int)resp.StatusCode).ToString();
        }
        catch (WebException we)
        {
            HttpWebResponse hr = we.Response as HttpWebResponse;
            return hr != null ? ((int)hr.StatusCode).ToString() : "실패";
        }
        catch { return "실패"; }
    }

    // 연결된 어댑터의 IPv4 기본 게이트웨이 (없으면 null)
    static string GatewayOf()
    {
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
            foreach (GatewayIPAddressInformation gw in ni.GetIPProperties().GatewayAddresses)
            {
                if (gw.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (gw.Address.Equals(IPAddress.Any)) continue;
                return gw.Address.ToString();
            }
        }
        return null;
    }

    static string PingText(string host)
    {
        try
        {
            using (Ping p = new Ping())
            {
                PingReply r = p.Send(host, 1500);
                return r.Status == IPStatus.Success ? "응답 " + r.RoundtripTime + "ms" : r.Status.ToString();
            }
        }
        catch { return "실패"; }
    }

    // hosts 파일의 유효 항목 (주석 제거, 기본 루프백 127.0.0.1 localhost / ::1 localhost 제외)
    static List<string> HostsEntries()
    {
        List<string> list = new List<string>();
        string path = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"),
                                   "System32\\drivers\\etc\\hosts");
        if (!File.Exists(path)) return list;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw;
            int c = line.IndexOf('#');
            if (c >= 0) line = line.Substring(0, c);
            line = line.Trim();
            if (line.Length == 0) continue;
            string[] toks = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (toks.Length >= 2 && (toks[0] == "127.0.0.1" || toks[0] == "::1")
                && toks.Skip(1).All(delegate(string x) { return x.Equals("localhost", StringComparison.OrdinalIgnoreCase); }))
                continue;
            list.Add(line);
        }
        return list;
    }

    // 공유 이름 중복 확인 용 — 현재 공유 목록
    static bool ShareExists(string name)
    {
        try
        {
            using (ManagementObjectSearcher q = new ManagementObjectSearcher("SELECT Name FROM Win32_Share"))
                foreach (ManagementObject o in q.Get())
                    if (string.Equals(Convert.ToString(o["Name"]), name, StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch { }
        return false;
    }
}
