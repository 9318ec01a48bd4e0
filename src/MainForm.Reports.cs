/*
 * Gathers diagnostics from this PC and from peer hosts, builds a compatibility report and a
 * support report from them, and sends or stores the support report. BuildCompatReport reads
 * registry values, services, network category, firewall rules, SID data, event counts and block
 * rules, each in its own guard so a failed read only leaves that field unset. It then probes every
 * target host on its own thread through ReachabilityReport and SmbProbe.Run, and hands everything
 * to CompatReport.Build. ToolCompatReport runs this off the UI thread and stores the text in
 * lastCompatReportText, which BuildReportText and ReportMeta read later, so a compatibility report
 * must be run before it can appear in a support report. Support reports go out through
 * SendReportOnline; failed ones are written under PendingDir by SavePendingReport and retried by
 * SendAllPending.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary> 메인 창 — 진단·보고서. </summary>
internal partial class MainForm : Form
{
    /// <summary>CountDuplicateSidEvents 작업.</summary>
    private int CountDuplicateSidEvents(out DateTime? last)
    {
        // The out parameter must be assigned on every path, including the -1 exits, so it starts
        // as null and only gets a real value just before the normal return.
        last = null;
        try
        {
            // The event-log reader types are loaded by name from System.Core and used late-bound;
            // if any type is missing, the method returns -1, which callers can tell apart from a
            // real count of 0.
            Assembly core = Assembly.Load("System.Core, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            Type queryType = core.GetType("System.Diagnostics.Eventing.Reader.EventLogQuery");
            Type readerType = core.GetType("System.Diagnostics.Eventing.Reader.EventLogReader");
            Type pathType = core.GetType("System.Diagnostics.Eventing.Reader.PathType");
            if (queryType == null || readerType == null || pathType == null)
            {
                return -1;
            }
            // PathType.LogName makes the constructor treat "System" as a log name instead of a
            // file path.
            object logName = Enum.Parse(pathType, "LogName");
            // The XPath filter keeps only events whose provider is LsaSrv and whose ID is 6167.
            object query = Activator.CreateInstance(queryType, new object[] { "System", logName,
                "*[System[Provider[@Name='LsaSrv'] and (EventID=6167)]]" });
            object reader = Activator.CreateInstance(readerType, new object[] { query });

            int count = 0;
            DateTime? latest = null;
            MethodInfo readMethod = readerType.GetMethod("ReadEvent", Type.EmptyTypes);
            // The count is capped at 2000: with 2500 matching events it returns 2000, and latest
            // is the newest among those 2000 read.
            while (count < 2000)
            {
                object evt = readMethod.Invoke(reader, null);
                if (evt == null)
                {
                    break;
                }
                count++;
                try
                {
                    // A failed TimeCreated read only skips that timestamp and the event still
                    // counts; latest keeps the maximum, so the reading order does not matter.
                    object when = evt.GetType().GetProperty("TimeCreated").GetValue(evt, null);
                    if (when is DateTime)
                    {
                        DateTime d = (DateTime)when;
                        if (!latest.HasValue || d > latest.Value)
                        {
                            latest = d;
                        }
                    }
                }
                catch
                {
                }
                // Each event is disposed as soon as it has been read, and a failed dispose is
                // ignored so counting continues.
                try
                {
                    ((IDisposable)evt).Dispose();
                }
                catch
                {
                }
            }
            try
            {
                ((IDisposable)reader).Dispose();
            }
            catch
            {
            }
            last = latest;
            return count;
        }
        catch
        {
            // Any failure in loading, querying or reading gives -1, with last still null.
            return -1;
        }
    }

    /// <summary>SMB 를 막는 방화벽 차단 규칙을 읽는다 (ShareMedic 이 보고서에 남길 정보).</summary>
    private List<FwBlock.Rule> SmbBlockRules()
    {
        // At most ten rules are returned; an empty list can mean either that no rule matched or
        // that the firewall policy could not be read, because the outer catch also falls through
        // to this list.
        List<FwBlock.Rule> found = new List<FwBlock.Rule>();
        try
        {
            // The firewall policy is reached through COM by ProgID, and every rule property is
            // read late-bound through Prop.
            object policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            foreach (object r in (IEnumerable)Prop(policy, "Rules"))
            {
                // A rule whose properties fail to read or convert is skipped on its own, so one
                // bad rule does not end the scan.
                try
                {
                    FwBlock.Rule rule = new FwBlock.Rule();
                    rule.Name = Convert.ToString(Prop(r, "Name"));
                    rule.Group = Convert.ToString(Prop(r, "Grouping"));
                    rule.App = Convert.ToString(Prop(r, "ApplicationName"));
                    rule.RemotePorts = Convert.ToString(Prop(r, "RemotePorts"));
                    rule.RemoteAddresses = Convert.ToString(Prop(r, "RemoteAddresses"));
                    rule.Protocol = Convert.ToString(Prop(r, "Protocol"));
                    rule.Enabled = Convert.ToBoolean(Prop(r, "Enabled"));
                    // In the firewall API enums, Direction 2 means outbound and Action 0 means
                    // block; FwBlock.BlocksSmbOut then decides from these fields whether the rule
                    // counts.
                    rule.Outbound = Convert.ToInt32(Prop(r, "Direction")) == 2;
                    rule.Block = Convert.ToInt32(Prop(r, "Action")) == 0;
                    if (FwBlock.BlocksSmbOut(rule))
                    {
                        found.Add(rule);
                        if (found.Count >= 10)
                        {
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        return found;
    }

    /// <summary> 설치된 보안 제품(백신·방화벽) 이름. 보고서의 안내 문장에만 쓴다. </summary>
    private List<string> SecurityProducts()
    {
        // Both Security Center classes are queried in turn; a class that fails to query is
        // skipped, so the list may hold names from only one of them.
        List<string> list = new List<string>();
        foreach (string cls in new string[] { "AntiVirusProduct", "FirewallProduct" })
        {
            try
            {
                using (ManagementObjectSearcher q = new ManagementObjectSearcher(@"root\SecurityCenter2",
                    "SELECT displayName FROM " + cls))
                {
                    foreach (ManagementObject o in q.Get())
                    {
                        string name = Convert.ToString(o["displayName"]);
                        // Empty names are dropped, and so are duplicates across the two classes,
                        // so a product registered as both antivirus and firewall appears once.
                        if (name.Length > 0 && !list.Contains(name))
                        {
                            list.Add(name);
                        }
                    }
                }
            }
            catch
            {
            }
        }
        return list;
    }

    /// <summary>상대 PC(IPv4)까지의 도달성(ping·ARP·445)과 이 PC 의 IP 주소/서브넷을 측정해 보고서 문장으로 돌려준다.</summary>
    private string ReachabilityReport(string host, out ReachDiag.Input inp)
    {
        // inp is always assigned; for a host that is not an IPv4 literal, the method returns an
        // empty string with a default Input, and no name resolution is tried here.
        inp = new ReachDiag.Input();
        IPAddress target;
        if (!IPAddress.TryParse(host, out target) || target.AddressFamily != AddressFamily.InterNetwork)
        {
            return string.Empty;
        }
        // The target is turned into a uint so it can be compared against each local address and
        // mask in ReachDiag.InSubnet.
        uint t = ToUInt(target);
        List<string> mine = new List<string>();
        bool onLocal = false;
        bool hasGateway = false;
        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only adapters that are up and are not loopback count toward this PC's addresses
                // and gateways.
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                IPInterfaceProperties ip = nic.GetIPProperties();
                // 등록된 기본 게이트웨이(0.0.0.0 은 등록 안 된 경우 자리값일 뿐이라 "없음"으로 친다)
                foreach (GatewayIPAddressInformation g in ip.GatewayAddresses)
                {
                    if (g.Address != null && g.Address.AddressFamily == AddressFamily.InterNetwork
                        && g.Address.ToString() != "0.0.0.0")
                    {
                        hasGateway = true;
                    }
                }
                foreach (UnicastIPAddressInformation ua in ip.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null)
                    {
                        continue;
                    }
                    // Link-local 169.254 addresses are skipped, so they are neither listed as this
                    // PC's IP nor able to make a target look local.
                    if (ua.Address.ToString().StartsWith("169.254."))
                    {
                        continue;
                    }
                    int bits = 0;
                    uint m = ToUInt(ua.IPv4Mask);
                    for (int i = 0; i < 32; i++)
                    {
                        if ((m & (1u << i)) != 0)
                        {
                            bits++;
                        }
                    }
                    mine.Add(nic.Name + " " + ua.Address + "/" + bits);
                    // onLocal becomes true if the subnet of any usable address contains the
                    // target.
                    if (ReachDiag.InSubnet(t, ToUInt(ua.Address), m))
                    {
                        onLocal = true;
                    }
                }
            }
        }
        catch
        {
        }
        inp.OnLocalSubnet = onLocal;
        inp.HasGateway = hasGateway;
        inp.MyAddresses = mine.Count > 0 ? string.Join(", ", mine.ToArray()) : "(IP 없음)";
        // A negative PingMs result means no reply within 1200.
        inp.Ping = PingMs(host, 1200) >= 0;
        // ArpTried is set before the native call, so an exception from Native.ArpAlive turns it
        // false and the text shows "확인 불가" instead of "무응답".
        inp.ArpTried = true;
        try
        {
            inp.ArpAlive = Native.ArpAlive(target);
        }
        catch
        {
            inp.ArpTried = false;
        }
        // The TCP 445 result chooses the wording below; any kind not listed falls to "기타".
        inp.Tcp445 = TcpKindOf.Probe(host, 445, 2500);
        string tcpText = inp.Tcp445 == ReachDiag.TcpKind.Open ? "열림"
            : inp.Tcp445 == ReachDiag.TcpKind.Refused ? "즉시 거부"
            : inp.Tcp445 == ReachDiag.TcpKind.Timeout ? "응답 없음(시간 초과)"
            : inp.Tcp445 == ReachDiag.TcpKind.Unreachable ? "경로 없음"
            : "기타";
        string gw = hasGateway ? "있음" : "없음";
        string arp = !inp.ArpTried ? "확인 불가" : inp.ArpAlive ? "응답" : "무응답";
        // The result has two lines, split at the \n: addresses and gateway first, then the
        // measurements.
        return "[이 PC의 IP] " + inp.MyAddresses + "   [기본 게이트웨이] " + gw
            + "\n[측정] ping " + (inp.Ping ? "응답" : "무응답")
            + " · ARP " + arp
            + " · 445 " + tcpText
            + " · 상대는 이 PC 의 네트워크 " + (onLocal ? "안" : "밖");
    }

    /// <summary>호환성 점검 보고서를 만들어 창으로 보여 준다.</summary>
    private void ToolCompatReport()
    {
        // Only one job runs at a time; while busy is set, a second request is refused with a
        // message.
        if (busy)
        {
            MessageBox.Show("다른 작업이 진행 중입니다. 끝난 뒤 다시 시도하세요.", "ShareMedic");
            return;
        }
        // The target text is read on the UI thread before RunWork, and the worker uses this
        // captured copy rather than the control.
        string target = string.Empty;
        try { target = txtTarget.Text.Trim(); } catch { }
        Log("──── 호환성 점검 보고서 ────" + (target.Length > 0 ? " 상대 PC: " + target : " (상대 PC 를 입력하지 않아 이 PC 항목만)"), Color.Navy);
        Log("  측정 중입니다 (최대 약 30초). 오래 걸리면 [작업 중단]으로 화면을 풀 수 있습니다.", Color.DimGray);
        RunWork(delegate
        {
            string report;
            // An exception while building becomes the report text itself, so the dialog still
            // opens and shows the error.
            try { report = BuildCompatReport(target); }
            catch (Exception ex) { report = "보고서를 만드는 중 오류가 났습니다: " + ex.Message; }
            // BuildReportText and ReportMeta read this stored text later for the support report.
            lastCompatReportText = report;
            // The dialog is a form, so Ui runs its creation and display on the UI thread.
            Ui(delegate
            {
                using (TextDialog dlg = new TextDialog("호환성 점검 보고서 (복사해서 보내 주세요)", 800, 640, null, null, null))
                {
                    // The text is filled in once the dialog is shown, and the caret is set to the
                    // start so the box opens at the top of the report.
                    dlg.Shown += delegate(object s2, EventArgs e2) { dlg.Box.Text = report; dlg.Box.SelectionStart = 0; };
                    dlg.ShowDialog(this);
                }
            });
            Log("호환성 점검 보고서를 만들었습니다.", Color.SteelBlue);
        }, null);
    }

    /// <summary>호환성 점검 보고서 본문 — 이 PC 의 설정·서비스·방화벽 상태와 상대 PC 측정 결과를 모은다.</summary>
    private string BuildCompatReport(string target)
    {
        // Each source below sits in its own try block; a failing read leaves that Input field at
        // its default and the rest go on.
        CompatReport.Input inp = new CompatReport.Input();
        inp.Build = Build;
        try
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                if (k != null)
                {
                    inp.WindowsName = Convert.ToString(k.GetValue("ProductName"));
                    inp.Edition = Convert.ToString(k.GetValue("EditionID")) + " " + Convert.ToString(k.GetValue("DisplayVersion"));
                    inp.EditionId = EditionId();
                }
            }
        }
        catch
        {
        }
        try
        {
            // LocalRanges() is called for its effect, and lastRangeReport is read right after it;
            // SystemSummaryForReport reads the same list later.
            LocalRanges();
            inp.AdapterLines.AddRange(lastRangeReport);
        }
        catch (Exception ex)
        {
            inp.AdapterLines.Add("어댑터 정보를 읽지 못했습니다: " + ex.Message);
        }
        try
        {
            // The server-side signing value is read in a separate guard from the client-side
            // policy and service values, so a failure on one side does not lose the other.
            inp.SrvSignService = GetRegInt(RegSrv, "RequireSecuritySignature");
        }
        catch
        {
        }
        try
        {
            inp.SignPolicy = GetRegInt(RegWksPolicy, "RequireSecuritySignature");
            inp.SignService = GetRegInt(RegWks, "RequireSecuritySignature");
            inp.GuestPolicy = GetRegInt(RegWksPolicy, "AllowInsecureGuestAuth");
            inp.GuestService = GetRegInt(RegWks, "AllowInsecureGuestAuth");
        }
        catch
        {
        }
        // For each service, the report shows its run state and its start type from the registry.
        string[] svcNames = { "LanmanWorkstation", "LanmanServer", "lmhosts", "fdPHost", "FDResPub", "SSDPSRV", "upnphost" };
        foreach (string sname in svcNames)
        {
            try
            {
                using (ServiceController sc = new ServiceController(sname))
                {
                    string st = string.Empty;
                    try
                    {
                        using (RegistryKey k = HKLM)
                        {
                            using (RegistryKey sk = k.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + sname))
                            {
                                int start = Convert.ToInt32(sk.GetValue("Start"));
                                // Start 2 is automatic, 3 manual and 4 disabled; any other value
                                // gives "?", and a missing key throws into the catch, leaving st
                                // empty so the line ends in "()".
                                st = start == 2 ? "자동" : start == 3 ? "수동" : start == 4 ? "사용 안 함" : "?";
                            }
                        }
                    }
                    catch
                    {
                    }
                    // Reading sc.Status throws for a service that does not exist, which lands in
                    // the outer catch and records "없음/읽을 수 없음".
                    inp.ServiceLines.Add("서비스 " + sname + ": " + (sc.Status == ServiceControllerStatus.Running ? "실행 중" : "중지") + " (" + st + ")");
                }
            }
            catch
            {
                inp.ServiceLines.Add("서비스 " + sname + ": 없음/읽을 수 없음");
            }
        }
        try
        {
            // The network category comes through the NetworkListManager COM object, under a 4000
            // cap from WaitResponsive, and only the first network that GetNetworks(1) returns is
            // used.
            string kindText = WaitResponsive(delegate
            {
                try
                {
                    object net = Call(NetworkListManager(), "GetNetworks", 1);
                    foreach (object o in (IEnumerable)net)
                    {
                        return Convert.ToString(Call(o, "GetCategory"));
                    }
                }
                catch
                {
                }
                return null;
            }, 4000, null);
            // A category of "0" makes NetworkPrivate false and any other value true; null, from a
            // timeout or an error, leaves the field unset.
            if (kindText != null)
            {
                inp.NetworkPrivate = kindText != "0";
            }
        }
        catch
        {
        }
        try
        {
            List<object> shareRules = GetShareFwRules();
            int disabled = 0, n = 0;
            foreach (object r in shareRules)
            {
                n++;
                if (!Convert.ToBoolean(Prop(r, "Enabled")))
                {
                    disabled++;
                }
            }
            // Sharing counts as on only when every share rule is enabled: 12 rules with one
            // disabled gives false, and with no rules the field stays unset.
            if (n > 0)
            {
                inp.FirewallSharingOn = (disabled == 0);
            }
        }
        catch
        {
        }
        // needReboot is set elsewhere in the form, for example after ToolSidKir writes its value.
        inp.RebootPending = needReboot;
        try
        {
            inp.MachineSid = WaitResponsive(delegate { return GetMachineSid(); }, 4000, null);
        }
        catch
        {
        }
        try
        {
            // A timeout gives -1, the same value CountDuplicateSidEvents uses for its own failures, so
            // the report treats both the same way.
            inp.Events6167 = WaitResponsive(delegate
            {
                DateTime? last;
                int count = CountDuplicateSidEvents(out last);
                lastSid6167 = last;
                return count;
            }, 8000, -1);
            inp.Last6167 = lastSid6167;
        }
        catch
        {
        }
        try
        {
            // This is the same registry value ToolSidKir checks and writes, and
            // SidLogic.KirApplied decides from the raw value whether it counts as applied.
            int? kirVal = GetRegInt(@"SYSTEM\CurrentControlSet\Policies\Microsoft\FeatureManagement\Overrides", "1517186191");
            inp.KirApplied = SidLogic.KirApplied(kirVal);
        }
        catch
        {
        }
        try
        {
            inp.SecurityProducts = WaitResponsive(delegate { return SecurityProducts(); }, 6000, null);
        }
        catch
        {
        }
        try
        {
            List<FwBlock.Rule> blocks = WaitResponsive(delegate { return SmbBlockRules(); }, 8000, null);
            // A null, from a timeout, leaves BlockRulesRead false, while an empty list still marks
            // the rules as read with no lines.
            if (blocks != null)
            {
                inp.BlockRulesRead = true;
                inp.BlockRuleLines = new List<string>();
                foreach (FwBlock.Rule r in blocks)
                {
                    inp.BlockRuleLines.Add(FwBlock.Describe(r));
                }
            }
        }
        catch
        {
        }
        // Up to 20 hosts are parsed; if none parse but text was entered, the text before the first
        // backslash is used, so "PC1\docs" becomes "PC1".
        List<string> hosts = TargetList.Parse(target, 20);
        if (hosts.Count == 0 && target.Length > 0)
        {
            hosts.Add(target.Split(new char[] { '\\' })[0]);
        }
        if (hosts.Count > 0)
        {
            // With more than one host, the summary shows the count and the first three names, so
            // five hosts give "5대 (a, b, c …)".
            inp.TargetHost = hosts.Count == 1 ? hosts[0] : hosts.Count + "대 ("
                + string.Join(", ", (new List<string>(hosts)).GetRange(0, Math.Min(3, hosts.Count)).ToArray()) + (hosts.Count > 3 ? " …" : string.Empty) + ")";
            string[] lines = new string[hosts.Count];
            SmbProbe.Result[] probes = new SmbProbe.Result[hosts.Count];
            List<Thread> threads = new List<Thread>();
            // Each host gets its own thread, which writes only its own slot of lines and probes,
            // so the threads never touch the same element.
            for (int idx = 0; idx < hosts.Count; idx++)
            {
                int slot = idx;
                string host = hosts[idx];
                Thread th = new Thread(delegate()
                {
                    try
                    {
                        ReachDiag.Input rin;
                        string rrep = ReachabilityReport(host, out rin);
                        // SMB negotiation is probed only when port 445 answered as open; otherwise
                        // the probe stays null.
                        SmbProbe.Result probe = rin.Tcp445 == ReachDiag.TcpKind.Open ? SmbProbe.Run(host, 445, 3000) : null;
                        probes[slot] = probe;
                        string smb = rin.Tcp445 == ReachDiag.TcpKind.Open ? "445 열림" + (probe != null && probe.Responded ? " · SMB " + probe.Dialect + " 서명 " + (probe.SigningRequired ? "필수" : probe.SigningEnabled ? "지원" : "미지원") : string.Empty)
                            : rin.Tcp445 == ReachDiag.TcpKind.Refused ? "445 즉시 거부(상대는 켜져 있고 Server 서비스 꺼짐)"
                            : rin.Tcp445 == ReachDiag.TcpKind.Timeout ? "445 응답 없음" : rin.Tcp445 == ReachDiag.TcpKind.Unreachable ? "경로 없음(이 PC 쪽)" : "445 확인 불가";
                        lines[slot] = host + ": ping " + (rin.Ping ? "응답" : "무응답") + " · ARP " + (!rin.ArpTried ? "확인불가" : rin.ArpAlive ? "응답" : "무응답") + " · " + smb + " · 이 PC 네트워크 " + (rin.OnLocalSubnet ? "안" : "밖");
                    }
                    catch (Exception ex) { lines[slot] = host + ": 점검 오류 - " + ex.Message; }
                });
                // The threads are background threads, so one that is still running after the
                // deadline does not keep the process alive.
                th.IsBackground = true;
                th.Start();
                threads.Add(th);
            }
            // All joins share one 15000 budget: each Join waits only for what is left, at least 1,
            // so the total wait stays about the same however many hosts there are.
            Stopwatch deadline = Stopwatch.StartNew();
            foreach (Thread th in threads)
            {
                int remain = (int)Math.Max(1, 15000 - deadline.ElapsedMilliseconds);
                th.Join(remain);
            }
            for (int i = 0; i < hosts.Count; i++)
            {
                // A host whose thread has not yet written a line gets the not-finished text.
                lines[i] = lines[i] ?? (hosts[i] + ": 15초 안에 점검이 끝나지 않았습니다");
                inp.HostLines.Add(lines[i]);
            }
            // With one host, its probe is used even if null; with several, the first probe that
            // responded is used, or null if none did.
            inp.Probe = hosts.Count == 1 ? probes[0] : Array.Find(probes, delegate(SmbProbe.Result p) { return p != null && p.Responded; });
        }
        return CompatReport.Build(inp);
    }

    /// <summary>이 PC 의 서명 요구, 상대 PC 의 SMB 방언·서명 요구와 판정을 색과 함께 여러 줄로 돌려준다.</summary>
    private List<KeyValuePair<string, Color>> SmbNegotiationLines(string host)
    {
        // lastProbe is cleared first, so a failure before the probe cannot leave an earlier host's
        // result behind.
        lastProbe = null;
        List<KeyValuePair<string, Color>> lines = new List<KeyValuePair<string, Color>>();
        Action<string, Color> add = delegate(string t, Color c) { lines.Add(new KeyValuePair<string, Color>(t, c)); };
        int? wksPol = GetRegInt(RegWksPolicy, "RequireSecuritySignature");
        int? wksSvc = GetRegInt(RegWks, "RequireSecuritySignature");
        // Whether this PC must sign is computed from the build, the edition, and both the policy
        // and service registry values.
        bool clientMust = EditionPolicy.ClientSigningRequired(Build, EditionId(), wksPol, wksSvc);
        add("  [이 PC] Windows 빌드 " + Build + (Build >= ClientPolicy.Build24H2 ? " (24H2 이상)" : string.Empty)
            + " · " + EditionPolicy.DescribeClient(Build, EditionId(), wksPol, wksSvc), Color.DimGray);
        SmbProbe.Result probe = null;
        try
        {
            // SmbProbe.Run has its own 3000 limit inside a 6000 WaitResponsive cap; null means a
            // timeout or an exception.
            probe = WaitResponsive(delegate { return SmbProbe.Run(host, 445, 3000); }, 6000, null);
        }
        catch
        {
        }
        lastProbe = probe;
        // The checks run from coarse to fine: no result, no connection, connected but no SMB
        // answer, and only then the negotiated details.
        if (probe == null)
        {
            add("  [상대 PC 협상] 응답 시간이 초과되어 확인하지 못했습니다.", Color.DarkOrange);
            return lines;
        }
        if (!probe.Reached)
        {
            add("  [상대 PC 협상] 연결 실패: " + probe.Error, Color.DarkOrange);
            return lines;
        }
        if (!probe.Responded)
        {
            add("  [상대 PC 협상] 포트 445 는 열려 있으나 SMB 협상에 응답하지 않습니다: " + probe.Error, Color.DarkOrange);
            return lines;
        }
        add("  [상대 PC 협상] SMB 방언 " + probe.Dialect + " · 서명 " + (probe.SigningRequired ? "필수" : probe.SigningEnabled ? "지원" : "미지원")
            + (probe.Encryption ? " · 암호화 지원" : string.Empty), Color.SteelBlue);
        string verdict = SmbProbe.SigningVerdict(clientMust, probe);
        // The verdict is shown in red when the peer speaks only SMB1, or when this PC requires
        // signing and the peer neither supports nor requires it; otherwise it is green, and an
        // empty verdict adds no line.
        bool blocked = probe.Smb1Only || (clientMust && !probe.SigningEnabled && !probe.SigningRequired);
        if (verdict.Length > 0)
        {
            add("  ▶ " + verdict, blocked ? Color.Firebrick : Color.ForestGreen);
        }
        return lines;
    }

    /// <summary> "SID 중복 검사 임시 해제" — 위험 안내를 띄우고 동의하면 기능 재정의 값을 저장한다. </summary>
    private void ToolSidKir()
    {
        // Builds below 26100 get only a message and nothing is written.
        if (Build < ClientPolicy.Build24H2)
        {
            MessageBox.Show("이 PC(빌드 " + Build + ")는 Windows 11 24H2 보다 낮아 SID 중복 검사가 적용되지 않습니다."
                + " 이 설정은 필요하지 않습니다.", "SID 중복 검사 임시 해제");
            return;
        }
        int? kirCur = GetRegInt(@"SYSTEM\CurrentControlSet\Policies\Microsoft\FeatureManagement\Overrides", "1517186191");
        // If the override already counts as applied, nothing is written again.
        if (SidLogic.KirApplied(kirCur))
        {
            MessageBox.Show("이미 적용되어 있습니다. 재부팅하지 않았다면 재부팅하세요."
                + "\n되돌리려면 [원래대로 되돌리기]를 사용하세요.", "SID 중복 검사 임시 해제");
            return;
        }
        // The default button is the second one, so pressing Enter declines and nothing is written
        // unless the user picks Yes.
        if (MessageBox.Show(SidLogic.KirConfirmText(), "SID 중복 검사 임시 해제", MessageBoxButtons.YesNo,
            MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        try
        {
            // After the DWORD is written, needReboot is set so the compatibility report shows a
            // pending reboot; a failed write usually comes from missing rights, which the message
            // points to.
            SetDword(@"SYSTEM\CurrentControlSet\Policies\Microsoft\FeatureManagement\Overrides", "1517186191", 0);
            needReboot = true;
            Log("SID 중복 검사 임시 해제 값(1517186191=0)을 저장했습니다. 재부팅한 뒤 다시 연결해 보세요.", Color.ForestGreen);
            MessageBox.Show("저장했습니다. PC를 재부팅한 뒤 다시 연결해 보세요."
                + "\n\n※ 이것은 임시 방편입니다. 근본 해결은 PC마다 컴퓨터 SID를 고유하게 만드는 것입니다(재설치/sysprep).",
                "SID 중복 검사 임시 해제");
        }
        catch (Exception ex)
        {
            Log("저장하지 못했습니다: " + ex.Message, Color.Red);
            MessageBox.Show("저장하지 못했습니다: " + ex.Message + "\n관리자 권한으로 실행했는지 확인하세요.", "SID 중복 검사 임시 해제");
        }
    }

    /// <summary>보낼 진단 보고서</summary>
    private static string PendingDir
    {
        // The folder is under the machine-wide application data folder, so every user of the PC
        // sees the same pending reports.
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ShareMedic", "reports"); }
    }
    /// <summary>보내지 않은 보고서</summary>
    private List<string> PendingReports()
    {
        // Only .smr files whose names ReportLogic.IsPendingName accepts are listed; any error
        // leaves the list empty, and the ordinal sort gives SendAllPending a fixed order.
        List<string> list = new List<string>();
        try
        {
            if (Directory.Exists(PendingDir))
            {
                foreach (string path in Directory.GetFiles(PendingDir, "*.smr"))
                {
                    if (ReportLogic.IsPendingName(Path.GetFileName(path)))
                    {
                        list.Add(path);
                    }
                }
            }
        }
        catch
        {
        }
        list.Sort(StringComparer.Ordinal);
        return list;
    }
    /// <summary>보고서 끝점</summary>
    private string ReportEndpoint()
    {
        // Trailing slashes are trimmed, so a base URL ending in '/' still gives a single slash
        // before report_upload.php.
        return Program.ShopUrl.TrimEnd(new char[] { '/' }) + "/report_upload.php";
    }

    /// <summary>공유 역할 해석에 쓴 측정값(보고서에 남긴다).</summary>
    private string RoleLinesForReport()
    {
        // Every measurement here is optional: a failed read stays null or empty and is passed to
        // RoleHint.Lines as it is.
        string texForHint = string.Empty;
        try
        {
            texForHint = logBox.Text + "\n" + (repairReport ?? string.Empty);
        }
        catch
        {
        }
        int? sharesHint = null;
        try
        {
            ProcResult shHint = RunProc(Path.Combine(Sys32, "net.exe"), "share", true, 15);
            // The number of shares is the count of entries Unshare.Parse finds in the net share
            // output.
            sharesHint = Unshare.Parse(shHint.Output).Count;
        }
        catch
        {
        }
        bool? srvRunning = null;
        try
        {
            srvRunning = ServiceRunning("LanmanServer");
        }
        catch
        {
        }
        bool? guestEnabled = null;
        try
        {
            GuestAcct ga = GuestAccountInfo();
            if (ga != null)
            {
                guestEnabled = !ga.Disabled;
            }
        }
        catch
        {
        }
        // No recorded result gives an empty string, 0 gives the success label, and any other code
        // is labeled by NtText.RcLabel.
        string anonResult = lastAnonRc == null ? string.Empty : (lastAnonRc.Value == 0 ? "성공(0)" : NtText.RcLabel(lastAnonRc.Value));
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        // peerHostRunning is true only when peerHost exists and is running.
        bool peerHostRunning = peerHost != null && peerHost.Running;
        foreach (string l in RoleHint.Lines(texForHint, sharesHint, srvRunning, guestEnabled, peerHostRunning, lastAnonHost, anonResult))
        {
            sb.AppendLine(l);
        }
        return sb.ToString();
    }

    /// <summary>시스템 요약</summary>
    private string SystemSummaryForReport()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        try
        {
            // If the key is missing, no Windows line is written; if reading throws, a fallback
            // line with only the build number is written instead.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                if (k != null)
                {
                    sb.AppendLine("Windows: " + ShareGuide.WindowsName(Convert.ToString(k.GetValue("ProductName")), Build)
                        + " " + Convert.ToString(k.GetValue("DisplayVersion"))
                        + " (에디션 " + Convert.ToString(k.GetValue("EditionID")) + ", 빌드 " + Build + ")");
                }
            }
        }
        catch
        {
            sb.AppendLine("Windows 빌드: " + Build);
        }
        sb.AppendLine("컴퓨터 이름: " + Environment.MachineName
            + "    관리자 권한: " + (Program.IsAdmin ? "예" : "아니요")
            + "    64비트 Windows: " + Environment.Is64BitOperatingSystem);
        try
        {
            foreach (string line in lastRangeReport)
            {
                sb.AppendLine("어댑터: " + line);
            }
        }
        catch
        {
        }
        try
        {
            // Only the first line of the license status is kept, with carriage returns removed.
            sb.AppendLine("라이선스: " + LicenseStatusText().Replace("\r", string.Empty).Split('\n')[0].Trim());
        }
        catch
        {
        }
        try
        {
            // The server description gets null for the policy value and reads only the RegSrv
            // service value.
            sb.AppendLine("SMB 서명: " + EditionPolicy.DescribeClient(Build, EditionId(), GetRegInt(RegWksPolicy, "RequireSecuritySignature"),
                GetRegInt(RegWks, "RequireSecuritySignature")) + "  /  "
                + EditionPolicy.DescribeServer(Build, EditionId(), null, GetRegInt(RegSrv, "RequireSecuritySignature")));
        }
        catch
        {
        }
        return sb.ToString();
    }

    /// <summary>보고서의 상황 요약과 태그를 만든다.</summary>
    private void ReportMeta(out string situation, out string tags)
    {
        string tailAll = string.Empty;
        try
        {
            tailAll = logBox.Text;
        }
        catch
        {
        }
        // The log, the repair report and the compatibility report are scanned together, so error
        // codes, features and the outcome can come from any of them.
        string body = tailAll + "\n" + (repairReport ?? string.Empty) + "\n" + (lastCompatReportText ?? string.Empty);
        List<int> errs = ReportTags.ErrorCodes(body);
        List<string> feats = ReportTags.Features(body);
        string outcome = ReportTags.Outcome(body);
        string winVer;
        string ubr;
        // The Windows version and UBR are taken back out of the summary text, so they depend on
        // the format SystemSummaryForReport produces.
        ReportTags.WindowsInfo(SystemSummaryForReport(), out winVer, out ubr);
        situation = ReportTags.Situation(feats, outcome, errs, winVer, ubr);
        tags = ReportTags.TagString(feats, outcome, errs, winVer, ubr);
    }

    /// <summary>보고서 본문을 만든다. maskUser=true 이면 사용자 계정 이름을 가린다.</summary>
    private string BuildReportText(bool maskUser)
    {
        // Sections go in a fixed order, and the role lines are appended to the system summary
        // section.
        List<ReportLogic.Section> secs = new List<ReportLogic.Section>();
        secs.Add(new ReportLogic.Section("시스템 요약", SystemSummaryForReport() + RoleLinesForReport()));
        secs.Add(new ReportLogic.Section("호환성 점검 보고서", lastCompatReportText));
        secs.Add(new ReportLogic.Section("업데이트 후 공유 복구 보고서", repairReport ?? string.Empty));
        string steps = string.Empty;
        try
        {
            // A missing or unreadable steps file gives an empty section rather than an error.
            string sp = Path.Combine(WorkDir, "share_steps.txt");
            if (File.Exists(sp))
            {
                steps = File.ReadAllText(sp, Encoding.UTF8);
            }
        }
        catch
        {
        }
        secs.Add(new ReportLogic.Section("공유 만들기 단계 기록", steps));
        string body = ReportLogic.Build("4.0.52", DateTime.Now, secs, logBox.Text, 389120);
        // Redaction runs last, over the whole assembled body, so the masking covers every section
        // and the log text.
        return ReportLogic.Redact(body, maskUser, Environment.UserName);
    }

    /// <summary>보고서 1건을 서버로 보낸다.</summary>
    private string SendReportOnline(string body, string contact, string note, out string message,
        string situation = "", string tags = "")
    {
        string error;
        Dictionary<string, string> form = new Dictionary<string, string>();
        form["body"] = body;
        // Null contact, note, situation and tags are sent as empty strings, so every form field is
        // always present.
        form["contact"] = contact ?? string.Empty;
        form["note"] = note ?? string.Empty;
        form["v"] = "4.0.52";
        form["situation"] = situation ?? string.Empty;
        form["tags"] = tags ?? string.Empty;
        string resp = HttpPostText(ReportEndpoint(), FormEncode.Build(form), 25000, out error);
        string id;
        // Interpret sets the outcome, the message and the id from the reply; when no reply came
        // and an error was set, the message is replaced with a connection-failure text, but the
        // outcome from Interpret is still returned.
        string outcome = ReportLogic.Interpret(resp, out message, out id);
        if (resp == null && error != null)
        {
            message = "서버에 연결하지 못했습니다 (" + error + ")";
        }
        return outcome;
    }

    /// <summary>보고서를 보내지 못했을 때 디스크에 보관한다.</summary>
    private string SavePendingReport(string body, string contact, string note, out string error,
        string situation = "", string tags = "")
    {
        error = null;
        try
        {
            // The folder is created if it is missing, so saving does not depend on an earlier run.
            Directory.CreateDirectory(PendingDir);
            string path = Path.Combine(PendingDir, ReportLogic.FileName(DateTime.Now));
            int n = 1;
            // If the name is taken, a counter is inserted before ".smr", so "x.smr" becomes
            // "x_1.smr", then "x_2.smr", until a free name is found.
            while (File.Exists(path))
            {
                path = Path.Combine(PendingDir, ReportLogic.FileName(DateTime.Now).Replace(".smr", "_" + (n++) + ".smr"));
            }
            // The file is written as UTF-8 with a byte-order mark, and SendAllPending reads it
            // back as UTF-8.
            File.WriteAllText(path, ReportLogic.PackPending(contact, note, situation, tags, body), new UTF8Encoding(true));
            return path;
        }
        catch (Exception ex)
        {
            // On failure the method returns null and the exception message is passed back through
            // error.
            error = ex.Message;
            return null;
        }
    }

    /// <summary>보관해 둔 보고서를 다시 보내 본다.</summary>
    private int SendAllPending(out string summary)
    {
        int sent = 0, left = 0;
        string lastError = string.Empty;
        // Files are sent in the order PendingReports returns them.
        foreach (string path in PendingReports())
        {
            try
            {
                string contact, note, situation, tags, body;
                // The fields come back in the order they were packed, and contact and note are passed
                // to SendReportOnline as its contact and note.
                ReportLogic.UnpackPending(File.ReadAllText(path, Encoding.UTF8), out contact, out note, out situation, out tags, out body);
                string msg;
                string outcome = SendReportOnline(body, contact, note, out msg, situation, tags);
                if (outcome == "ok")
                {
                    sent++;
                    try
                    {
                        // A sent file is renamed in the same folder to the name from
                        // ReportLogic.SentName; a failed rename is ignored and still counts as
                        // sent.
                        File.Move(path, Path.Combine(Path.GetDirectoryName(path), ReportLogic.SentName(Path.GetFileName(path))));
                    }
                    catch
                    {
                    }
                }
                else
                {
                    left++;
                    lastError = msg;
                    // A "retry" outcome stops the loop: with five files, where the first sends and
                    // the second returns retry, the result is 1 sent and 1 left, and three files
                    // are never tried.
                    if (outcome == "retry")
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A file that cannot be read or unpacked counts as left, and the loop moves on to
                // the next file.
                left++;
                lastError = ex.Message;
            }
        }
        summary = sent + "건 보냈습니다." + (left > 0
            ? " " + left + "건은 아직 보내지 못했습니다" + (lastError.Length > 0 ? " (" + lastError + ")" : string.Empty) + ". 보관한 파일은 그대로 남아 있습니다."
            : string.Empty);
        return sent;
    }
}
