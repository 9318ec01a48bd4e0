/*
 * Runs the form's read-only probes of this PC and its network: WMI lookups of optional features
 * and shares, firewall rule filtering, DNS, HTTP and ping reachability checks, a default gateway
 * lookup and hosts file parsing. The helpers are static, share no state and need no call order.
 * TryResolve, HttpProbe, PingText and ShareExists catch their errors and return false or "실패"
 * instead of throwing.
 */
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
    // 선택적 기능 상태: SmbDirect + SMB1Protocol 계열 (WMI 1회 조회)
    static Dictionary<string, int> GetFeatures()
    {
        // Keys compare case-insensitively, and a repeated feature name keeps the last InstallState
        // read.
        Dictionary<string, int> d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        using (ManagementObjectSearcher q = new ManagementObjectSearcher("SELECT Name, InstallState FROM Win32_OptionalFeature WHERE Name LIKE 'SMB1Protocol%' OR Name = 'SmbDirect'"))
            foreach (ManagementObject o in q.Get())
                d[Convert.ToString(o["Name"])] = Convert.ToInt32(o["InstallState"]);
        return d;
    }

    static List<object> GetShareFwRules()
    {
        // 파일 및 프린터 공유 / 네트워크 검색 (@FirewallAPI.dll,-32752 / -28502) 중 도메인·개인 프로필 규칙
        return GetShareFwRulesAll().Where(r => (Convert.ToInt32(Prop(r, "Profiles")) & 3) != 0).ToList();
    }

    // 네트워크 범주 Private ↔ Public (NAS 네트워크 검색이 '공용'에서 막히는 증상)
    static object NetworkListManager()
    {
        // The COM object is created late-bound from this fixed CLSID, so callers reach its members
        // through reflection or dynamic calls.
        Type t = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
        return Activator.CreateInstance(t);
    }
    static bool TryResolve(string host, int ms)
    {
        try
        {
            IAsyncResult ar = Dns.BeginGetHostAddresses(host, null, null);
            // The wait stops after ms milliseconds and returns false, even if the lookup is still
            // running.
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
            // With redirects off, a 3xx reply comes back as its own code, for example "302".
            req.Timeout = ms; req.ReadWriteTimeout = ms; req.AllowAutoRedirect = false;
            req.UserAgent = "Microsoft NCSI";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                return ((int)resp.StatusCode).ToString();
        }
        catch (WebException we)
        {
            // An HTTP error status still arrives as a response, so a 404 returns "404". Only a
            // failure with no response at all returns "실패".
            using (HttpWebResponse hr = we.Response as HttpWebResponse)
                return hr != null ? ((int)hr.StatusCode).ToString() : "실패";
        }
        catch { return "실패"; }
    }

    // 연결된 어댑터의 IPv4 기본 게이트웨이 (없으면 null)
    static string GatewayOf()
    {
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            // The first IPv4 gateway of the first up adapter wins, so the result depends on the
            // adapter enumeration order.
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
                // The wait is 1500 ms. A timeout returns the status name, while an exception
                // returns "실패".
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
        // A failed WMI query also ends here, so it reads the same as a name that is not in use.
        return false;
    }
}
