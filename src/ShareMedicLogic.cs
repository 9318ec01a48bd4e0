/*
 * Applies rules to Windows firewall entries and to edition/build facts, working only on values the
 * caller supplies. FwBlock decides whether an enabled outbound block rule covers SMB ports 445/139
 * toward local addresses, and describes it in one line. FwDisc sorts inbound rules into name
 * resolution, discovery, inbound SMB and ICMP, and counts disabled ones for the current network
 * profile; its Summary feeds Err67.FirewallHint. EditionPolicy resolves SMB signing and guest
 * access in the order policy, then service setting, then a default from build and edition class.
 * NeededItems turns those answers into setting keys by role.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;

/// <summary>
/// 윈도우 방화벽에서 SMB(445/139) 아웃바운드를 막는 차단 규칙을 판정하고,
/// 관리자가 방화벽 콘솔에서 찾을 수 있도록 규칙을 한 줄로 설명한다.
/// </summary>
internal static class FwBlock
{
    /// <summary>포트 목록에 해당 포트가 들어 있는가. 비면 모든 포트.</summary>
    public static bool PortsInclude(string spec, int port)
    {
        // A blank value or "*" means all ports. Otherwise each comma part is a single number or an
        // inclusive from-to range. Parts that do not parse, such as keywords like RPC, are skipped
        // rather than rejected. Example: "135-139,445" includes 139 (range) and 445 (single) but
        // not 3389.
        if (string.IsNullOrWhiteSpace(spec)) return true;
        string t = spec.Trim();
        if (t == "*") return true;
        foreach (string part in t.Split(new[] { ',' }))
        {
            string pr = part.Trim();
            if (pr.Length == 0) continue;
            int dash = pr.IndexOf('-');
            int num;
            if (dash > 0)
            {
                int to;
                if (int.TryParse(pr.Substring(0, dash).Trim(), out num) && int.TryParse(pr.Substring(dash + 1).Trim(), out to)
                    && port >= num && port <= to)
                    return true;
            }
            else if (int.TryParse(pr, out num) && num == port)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>주소 목록이 이 장치의 네트워크(인터넷 전용이 아닌 것)를 포함하는가. 비면 모든 주소.</summary>
    public static bool AddressesIncludeLan(string spec)
    {
        if (string.IsNullOrWhiteSpace(spec) || spec.Trim() == "*") return true;
        string t = spec.ToLowerInvariant();
        if (t == "internet") return false; // Internet 만 → 로컬 차단이 아님
        if (t.Contains("localsubnet") || t.Contains("lan") || t.Contains("any")) return true;
        foreach (string part in t.Split(new[] { ',' }))
        {
            string v = part.Trim();
            if (v.Length == 0) continue;
            string ip = v;
            int slash = ip.IndexOf('/');
            if (slash > 0) ip = ip.Substring(0, slash);
            int dash = ip.IndexOf('-');
            if (dash > 0) ip = ip.Substring(0, dash);
            if (CredLogic.IsPrivateIPv4(ip.Trim())) return true;
            if (v == "0.0.0.0/0" || v.StartsWith("0.0.0.0")) return true;
        }
        return false;
    }

    /// <summary>이 규칙이 445/139 아웃바운드를 막고 있는가.</summary>
    public static bool BlocksSmbOut(Rule r)
    {
        // All three flags must hold. The protocol must be TCP ("6"), "256" or empty. Either SMB
        // port is enough, and then the remote addresses decide. Profiles are not consulted.
        // Example: an enabled outbound block rule for TCP 1-1024 to LocalSubnet returns true.
        if (!r.Enabled || !r.Block || !r.Outbound) return false;
        // 445 는 TCP, 139 는 TCP/UDP. ICMP 나 다른 프로토콜 번호는 포트 조건과 맞지 않는다.
        if (r.Protocol != "6" && r.Protocol != "256" && r.Protocol != string.Empty) return false;
        if (!PortsInclude(r.RemotePorts, 445) && !PortsInclude(r.RemotePorts, 139)) return false;
        return AddressesIncludeLan(r.RemoteAddresses);
    }

    /// <summary>규칙 한 줄 요약 (관리자가 방화벽 콘솔에서 확인할 수 있는 정보).</summary>
    public static string Describe(Rule r)
    {
        // Group and App are read without null checks, which is why the Rule fields default to
        // empty strings. Only the file name of App is shown, and empty ports or addresses print as
        // "모두".
        return "'" + r.Name + "'" + (r.Group.Length > 0 ? " [" + r.Group + "]" : string.Empty)
             + (r.App.Length > 0 ? " 프로그램=" + System.IO.Path.GetFileName(r.App) : string.Empty)
             + " 원격포트=" + (string.IsNullOrEmpty(r.RemotePorts) ? "모두" : r.RemotePorts)
             + " 원격주소=" + (string.IsNullOrEmpty(r.RemoteAddresses) ? "모두" : r.RemoteAddresses);
    }

    /// <summary>방화벽 차단 규칙.</summary>
    public class Rule
    {
        public string Name             = string.Empty;
        public string Group            = string.Empty;
        public string App              = string.Empty;
        public bool   Enabled;
        public bool   Outbound;
        public bool   Block;
        public string RemotePorts      = string.Empty;
        public string RemoteAddresses  = string.Empty;
        /// <summary>
        /// Defaults are TCP and all three profile bits (1|2|4), matching a rule that names neither.
        /// </summary>
        public string Protocol         = "6";
        public int    Profiles          = 7;             // 도메인|개인|공용
    }

    /// <summary>
    /// 설치된 보안 프로그램이 445/139 접속을 막을 수 있음을 알린다.
    /// 알려진 제품이 아니면 빈 문자열.
    /// </summary>
    public static string SmbBlockerHint(string productName)
    {
        // Matching is a lowercase substring test against a fixed list, so short keys such as "v3"
        // or "avg" match anywhere in the name. The first hit returns the same generic advice, and
        // null or no hit returns empty.
        string p = (productName ?? string.Empty).ToLowerInvariant();
        // 제품 표시 이름은 언어/판에 따라 달라지므로 제조사·제품명의 일부로 판단한다.
        string[] known = { "v3", "ahnlab", "안랩", "alyac", "알약", "estsoft", "kaspersky", "eset", "bitdefender",
                           "norton", "mcafee", "trend micro", "sophos", "symantec", "crowdstrike", "sentinel",
                           "malwarebytes", "avast", "avg" };
        foreach (string k in known)
        {
            if (p.Contains(k))
                return "이 제품에는 네트워크 침입 차단/공유 폴더 보호 기능이 있어 445/139 접속을 막을 수 있습니다."
                     + " 해당 프로그램의 설정에서 '파일 공유(SMB) 차단'이나 '네트워크 침입 차단'을 확인하세요.";
        }
        return string.Empty;
    }
}
/// <summary>
/// 공유에 접속하거나 공유를 제공할 때 필요한 Windows 방화벽 인바운드 규칙(이름 해석·PC 보기·수신 SMB·ping)이
/// 꺼져 있는지 한 곳에서 센다. 이름 해석 규칙이 꺼지면 PC 이름으로 접속할 때
/// "네트워크 이름을 찾을 수 없음"으로 실패할 수 있다.
/// </summary>
internal static class FwDisc
{
    /// <summary>
    /// Other also covers outbound rules and any protocol or port set that Classify does not
    /// recognize.
    /// </summary>
    public enum Kind { Other, NameResolution, Discovery, SmbIn, Icmp }

    public class Rule
    {
        public string Name          = string.Empty;
        public bool   Enabled;
        public bool   Inbound;
        public string Protocol      = string.Empty;   // "6"/"1"/"17"/"Any"
        public string LocalPorts    = string.Empty;   // 예: 137 또는 3702
        /// <summary>
        /// Compared bitwise with the value from ProfileBit.
        /// </summary>
        public int    Profiles      = 7;               // NET_FW_PROFILE 비트
    }

    /// <summary>
    /// Total fields count every classified rule in the current profile, and Off fields only the
    /// disabled ones. OtherOff has no matching total.
    /// </summary>
    public class Summary
    {
        public int  NameOff;        // 이름 해석 규칙 중 꺼진 수 (클라이언트 쪽에 필수)
        public int  DiscOff;        // PC 보기(WSD/UPnP/NetBIOS 데이터그램) 꺼진 수 (목록 표시에 도움)
        public int  SmbOff;         // 수신 445/139 규칙 꺼진 수 (공유를 제공할 때 필수)
        public int  IcmpOff;        // ping 응답 규칙 꺼진 수
        public int  NameTotal;
        public int  DiscTotal;
        public int  SmbTotal;
        public int  IcmpTotal;
        public int  OtherOff;       // 우리가 분류하지 않은 규칙 중 꺼진 수(참고용)

        /// <summary>
        /// Looks only at name-resolution and discovery counts; SmbOff and IcmpOff never make it
        /// true.
        /// </summary>
        public bool ConnectSideBroken { get { return NameOff > 0 || DiscOff > 0; } }
    }

    public static Kind Classify(Rule r)
    {
        // Outbound rules are always Other. ICMPv4/v6 is decided by protocol number alone,
        // regardless of ports. For UDP, name resolution is tested before discovery, so a rule
        // covering "137-138" counts as NameResolution. Protocol "Any" or other numbers fall to
        // Other.
        if (!r.Inbound) return Kind.Other;
        string p = (r.Protocol ?? string.Empty).Trim();
        if (p == "1" || p == "58") return Kind.Icmp; // ICMPv4 / ICMPv6

        if (p == "17") // UDP
        {
            // 포트가 비어 있거나 "*"(모든 포트)면 해당 프로토콜 전체 규칙 → 특정 기능 규칙이 아니다.
            bool all = IsAllPorts(r.LocalPorts);
            if (!all && (FwBlock.PortsInclude(r.LocalPorts, 137) || FwBlock.PortsInclude(r.LocalPorts, 5355) || FwBlock.PortsInclude(r.LocalPorts, 5353)))
                return Kind.NameResolution; // UDP 137 NetBIOS, 5355 LLMNR, 5353 mDNS
            if (!all && (FwBlock.PortsInclude(r.LocalPorts, 3702) || FwBlock.PortsInclude(r.LocalPorts, 1900) || FwBlock.PortsInclude(r.LocalPorts, 138)))
                return Kind.Discovery; // 3702 WSD, 1900 UPnP/SSDP, 138 NetBT datagram
        }
        if (p == "6") // TCP
        {
            if (!IsAllPorts(r.LocalPorts)
                && (FwBlock.PortsInclude(r.LocalPorts, 445) || FwBlock.PortsInclude(r.LocalPorts, 139)))
                return Kind.SmbIn;
        }
        return Kind.Other;
    }

    /// <summary>비었거나 "*"/RPC/RPC-EPMap 처럼 특정 포트를 가리키지 않는 로컬 포트 값인지.</summary>
    private static bool IsAllPorts(string p)
    {
        string t = (p ?? string.Empty).Trim();
        // Rules with these values open a whole protocol rather than one feature's port, so
        // Classify leaves them out of the feature counts.
        return t.Length == 0 || t == "*" || t.Equals("RPC", StringComparison.OrdinalIgnoreCase)
            || t.Equals("RPC-EPMap", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>현재 네트워크에 해당하는 인바운드 규칙을 세어 준다(진단 해설용).</summary>
    public static Summary Summarize(IEnumerable<Rule> rules, int currentProfileBit)
    {
        // A rule is skipped when its Profiles share no bit with currentProfileBit. Example:
        // Profiles=2 (private) with current bit 4 (public) is skipped. Each remaining rule is
        // counted in exactly one category.
        var s = new Summary();
        foreach (Rule r in rules)
        {
            if ((r.Profiles & currentProfileBit) == 0) continue;
            switch (Classify(r))
            {
                case Kind.NameResolution: s.NameTotal++; if (!r.Enabled) s.NameOff++; break;
                case Kind.Discovery:      s.DiscTotal++; if (!r.Enabled) s.DiscOff++; break;
                case Kind.SmbIn:          s.SmbTotal++;  if (!r.Enabled) s.SmbOff++;  break;
                case Kind.Icmp:           s.IcmpTotal++; if (!r.Enabled) s.IcmpOff++; break;
                default:                  if (!r.Enabled) s.OtherOff++; break;
            }
        }
        return s;
    }

    /// <summary>진단 한 줄(사람이 읽는 말). ok: 모두 켜져 있으면 true, 접속 쪽 규칙이 꺼졌으면 false, 그 밖에는 null.</summary>
    public static string Describe(Summary s, out bool? ok)
    {
        // 분류한 규칙(이름 해석/PC 보기/수신 SMB/ping)이 모두 켜져 있으면 정상이다. 분류하지 않은 규칙만 꺼진 경우도 정상.
        if (s.NameOff == 0 && s.DiscOff == 0 && s.SmbOff == 0 && s.IcmpOff == 0)
        {
            // Disabled rules that were not classified do not stop this result being true.
            ok = true;
            return "허용됨";
        }

        // Parts are listed in a fixed order and joined with " · ". Example: only SmbOff=1 gives
        // just the SMB part, and ok becomes null rather than false because ConnectSideBroken
        // ignores SmbOff.
        var parts = new System.Collections.Generic.List<string>();
        if (s.NameOff > 0) parts.Add("이름 해석 규칙 " + s.NameOff + "/" + s.NameTotal + "개 꺼짐"
            + " (NetBIOS/LLMNR: \\\\PC이름 으로 접속하면 '0x80070043 네트워크 이름을 찾을 수 없음'이 날 수 있음)");
        if (s.DiscOff > 0) parts.Add("PC 목록 검색 규칙 " + s.DiscOff + "/" + s.DiscTotal + "개 꺼짐 (네트워크에서 PC 가 안 보임)");
        if (s.SmbOff > 0) parts.Add("공유 제공용 SMB 규칙 " + s.SmbOff + "개 꺼짐 (이 PC가 공유를 제공할 때 필요)");
        if (s.IcmpOff > 0) parts.Add("ping 응답 규칙 " + s.IcmpOff + "개 꺼짐");

        // 클라이언트 쪽에 필수인 이름 해석이나 목록 검색이 빠지면 '허용됨'으로 표시하지 않는다(놓치지 않도록).
        ok = s.ConnectSideBroken ? (bool?)false : null;
        // ok is false only when name-resolution or discovery rules are off; other gaps leave it
        // null.
        return string.Join(" · ", parts.ToArray());
    }

    /// <summary>네트워크 분류(공용 0 → 공용 비트 4, 개인 1 → 2, 그 밖 → 도메인 비트 1).</summary>
    public static int ProfileBit(int nlmCategory)
    {
        // Any category other than 0 or 1 maps to the domain bit 1.
        return nlmCategory == 0 ? 4 : (nlmCategory == 1 ? 2 : 1); // Windows NET_FW_PROFILE_TYPE2 비트
    }
}
/// <summary>
/// 에디션/빌드/정책 값으로 SMB 서명 요구와 게스트 접속 허용 여부를 판정하고,
/// 역할에 따라 필요한 설정 항목과 설명 문구를 만든다.
/// </summary>
internal static class EditionPolicy
{
    public const string Home = "home";
    public const string Pro = "pro";
    public const string Unknown = "unknown";

    public const string GuestAllowed = "allowed";
    public const string GuestBlocked = "blocked";
    /// <summary>
    /// Holds the same text as Unknown, so comparisons must not mix edition-class values with
    /// guest-state values.
    /// </summary>
    public const string GuestUnknown = "unknown"; // 24H2 Home 의 기본

    // 공유를 제공하는 쪽(host), 접속하는 쪽(client), 둘 다(both).
    public const string RoleHost = "host";
    public const string RoleClient = "client";
    public const string RoleBoth = "both";

    /// <summary>
    /// 에디션 문자열을 지원 단계로 묶는다.
    /// 값이 다양하게 나올 수 있으므로 하위 문자열로 판단한다.
    /// </summary>
    public static string Classify(string editionId)
    {
        // The four Home IDs must match exactly and are checked first. The remaining keys are found
        // anywhere in the lowercased ID. Examples: "CoreN" is Home, "Professional" and
        // "IoTEnterpriseS" are Pro, and an empty or unrecognized ID is Unknown.
        string e = (editionId ?? string.Empty).Trim();
        if (e.Length == 0) return Unknown;
        string low = e.ToLowerInvariant();
        if (low == "core" || low == "coren" || low == "coresinglelanguage" || low == "corecountryspecific") return Home;
        foreach (string k in new[] { "professional", "enterprise", "education", "pro", "server", "iotenterprise", "cloud" })
            if (low.StartsWith(k) || low.Contains(k)) return Pro;
        return Unknown;
    }

    /// <summary>
    /// 서버 쪽 SMB 서명 요구. 정책이 있으면 정책이 이기고, 정책이 없을 때 서비스 설정을 본다.
    /// 둘 다 없으면 빌드와 에디션으로 운영체제 기본값을 세운다.
    /// </summary>
    public static bool ServerSigningRequired(int build, string edition, int? policy, int? service)
    {
        // Any non-zero policy or service value means required. Example: build 26100 with
        // "Professional" and neither value set gives true; build 22631 gives false. An Unknown
        // edition at 26100 or later counts as required because it is not Home.
        if (policy.HasValue) return policy.Value != 0;
        if (service.HasValue) return service.Value != 0;
        if (build < ClientPolicy.Build24H2) return false;    // 24H2 미만은 운영체제가 필수로 바꾸지 않았다
        return Classify(edition) != Home;                    // 24H2 Home 은 필수 아님, 그 밖의 에디션은 필수로 본다
    }

    /// <summary>클라이언트 쪽 SMB 서명 요구. 서버 쪽과 같은 정책·에디션표를 쓴다.</summary>
    public static bool ClientSigningRequired(int build, string edition, int? policy, int? service)
    {
        // Uses the same table as the server side, so identical inputs give identical answers. Only
        // the policy and service values passed in differ.
        if (policy.HasValue) return policy.Value != 0;
        if (service.HasValue) return service.Value != 0;
        if (build < ClientPolicy.Build24H2) return false;
        return Classify(edition) != Home;
    }

    /// <summary>
    /// 게스트(비밀번호 없는) 접속 허용 여부. 정책, 서비스 설정 순으로 보고, 둘 다 없으면
    /// 24H2 보다 낮은 Home 은 허용, 24H2 이상 Home 은 불명, 그 밖은 에디션/빌드 기본값을 따른다.
    /// </summary>
    public static string GuestState(int build, string edition, int? policy, int? service)
    {
        // Example with neither value set: Enterprise at 19045 is blocked, Pro at 22631 is allowed,
        // Pro at 26100 is blocked, and Home at 26100 is unknown.
        if (policy.HasValue) return policy.Value != 0 ? GuestAllowed : GuestBlocked;
        if (service.HasValue) return service.Value != 0 ? GuestAllowed : GuestBlocked;
        if (Classify(edition) == Home) return build >= ClientPolicy.Build24H2 ? GuestUnknown : GuestAllowed;  // 24H2 Home 기본은 문서화되지 않음
        return GuestBlockedByDefault(build, edition) ? GuestBlocked : GuestAllowed;
    }

    /// <summary>허용으로 판정될 때만 true. 불명은 false.</summary>
    public static bool InsecureGuestAllowed(int build, string edition, int? policy, int? service)
        { return GuestState(build, edition, policy, service) == GuestAllowed; }

    /// <summary>
    /// Home is never blocked by default. "workstation" joins the enterprise group, which starts at
    /// 16299. Pro and Unknown editions use 26100.
    /// </summary>
    public static bool GuestBlockedByDefault(int build, string edition)
    {
        // Enterprise/Education 은 1709(16299)부터, 그 밖의 에디션은 24H2(26100)부터 기본 차단으로 본다.
        string low = (edition ?? string.Empty).Trim().ToLowerInvariant();
        if (Classify(edition) == Home) return false;
        bool enterpriseClass = low.Contains("enterprise") || low.Contains("education") || low.Contains("workstation");
        if (enterpriseClass) return build >= 16299;
        return build >= ClientPolicy.Build24H2;
    }

    /// <summary>
    /// 역할에 맞는 설정 항목 목록을 만든다.
    /// 상황별 하드코딩으로 처리하면 조합이 늘어나는 대신 검증되지 않은 조치가 하나씩 끼어든다.
    /// 항목 선정은 이 함수가 맡는다.
    /// </summary>
    public static System.Collections.Generic.List<string> NeededItems(string role, int build, string edition,
        int? srvPol, int? srvSvc, int? cliPol, int? cliSvc, int? guestPol, int? guestSvc)
    {
        // Keys are "srvsign", "sign" and "guest". An unrecognized role gives an empty list. Guest
        // is added for both blocked and unknown states. Example: role both, Pro at 26100, all
        // values null gives srvsign, sign, guest.
        var list = new System.Collections.Generic.List<string>();
        if (role == RoleHost || role == RoleBoth)
        {
            if (ServerSigningRequired(build, edition, srvPol, srvSvc)) list.Add("srvsign");
        }
        if (role == RoleClient || role == RoleBoth)
        {
            if (ClientSigningRequired(build, edition, cliPol, cliSvc)) list.Add("sign");
            if (GuestState(build, edition, guestPol, guestSvc) != GuestAllowed) list.Add("guest");
        }
        return list;
    }

    /// <summary>'서버 쪽 서명 요구 상태' 설명.</summary>
    public static string DescribeServer(int build, string edition, int? policy, int? service)
    {
        bool req = ServerSigningRequired(build, edition, policy, service);
        string cls = Classify(edition);
        // The source text follows the same decision order as ServerSigningRequired (policy,
        // service, build below 26100, Home, Pro, other), so the two must change together.
        string src = policy.HasValue ? "정책(" + policy.Value + ")"
            : service.HasValue ? "서비스 설정(" + service.Value + ")"
            : (build < ClientPolicy.Build24H2 ? "설정 없음 → 기본값(필수 아님)"
                : (cls == Home ? "설정 없음 → Home 은 기본 필수 아님"
                   : (cls == Pro ? "설정 없음 → 24H2 이상 Pro/Enterprise/Education 은 기본 필수"
                      : "설정 없음 → 에디션을 확인하지 못해 필수로 봄")));
        return "받는 연결 SMB 서명 " + (req ? "필수" : "필수 아님") + " [" + src + "]";
    }

    public static string DescribeClient(int build, string edition, int? policy, int? service)
    {
        bool req = ClientSigningRequired(build, edition, policy, service);
        string cls = Classify(edition);
        string src = policy.HasValue ? "정책(" + policy.Value + ")"
            : service.HasValue ? "서비스 설정(" + service.Value + ")"
            : (build < ClientPolicy.Build24H2 ? "설정 없음 → 기본값(필수 아님)"
                : (cls == Home ? "설정 없음 → Home 은 기본 필수 아님"
                   : (cls == Pro ? "설정 없음 → 24H2 이상 Pro/Enterprise/Education 은 기본 필수"
                      : "설정 없음 → 에디션을 확인하지 못해 필수로 봄")));
        return "보내는 연결 SMB 서명 " + (req ? "필수" : "필수 아님") + " [" + src + "]";
    }

    public static string DescribeGuest(int build, string edition, int? policy, int? service)
    {
        string state = GuestState(build, edition, policy, service);
        string cls = Classify(edition);
        // Unknown can arise only when neither value is set, so this early return catches every
        // unknown state. The text at the end therefore only ever says allowed or blocked.
        if (state == GuestUnknown && !policy.HasValue && !service.HasValue)
            return "게스트(비밀번호 없는) 접속 확인 불가 [설정 없음 → Home 의 24H2 이상 기본값은 Microsoft 문서에 없습니다. 비밀번호 없는 공유에 접속이 안 되면 허용이 필요합니다]";
        string src = policy.HasValue ? "정책(" + policy.Value + ")"
            : service.HasValue ? "서비스 설정(" + service.Value + ")"
            : (cls == Home ? "설정 없음 → 24H2 보다 낮은 Home 은 기본 허용"
               : (GuestBlockedByDefault(build, edition)
                  ? "설정 없음 → 이 에디션/빌드는 기본 차단 (Pro 는 24H2 부터, Enterprise/Education 은 Windows 10 1709 부터)"
                  : "설정 없음 → 24H2 보다 낮은 Pro 는 기본 허용"));
        return "게스트(비밀번호 없는) 접속 " + (state == GuestAllowed ? "허용" : "차단") + " [" + src + "]";
    }
}
