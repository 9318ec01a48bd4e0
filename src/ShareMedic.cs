/*
 * Turns the results of failed file-share attempts into plain-language Korean explanations, and
 * holds the pure decision helpers behind them. TcpKindOf.Probe tries TCP 445 and classifies the
 * outcome. ReachDiag.Explain combines that outcome with ping, ARP and subnet facts, first
 * splitting on whether the target is on this PC's subnet and then narrowing the cause. Err67
 * explains the "network name not found" error from an SMB negotiation result and adds a hint built
 * from a firewall summary made by FwDisc. SidLogic extracts and fingerprints the machine SID and
 * assembles the duplicate-identity report. TargetList expands typed addresses and last-octet
 * ranges into a capped list with no duplicates.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

/// <summary>
/// 대상 445 에 연결되지 않을 때 원인을 갈라 해설한다.
///   다른 네트워크에 있음     → 공유기를 거쳐 가야 하는 경로라 같은 네트워크에 연결해야 한다
///   같은 네트워크인데 막힘   → 거부/도달 불가/ping/ARP 결과로 상대 PC 쪽 원인을 좁힌다
/// </summary>
internal static class ReachDiag
{
    /// <summary>
    /// Explain treats Refused and Unreachable as causes on their own. Other is what FromSocketError
    /// returns for any error it does not list, and what Probe returns for unexpected exceptions.
    /// </summary>
    public enum TcpKind { Open, Refused, Timeout, Unreachable, Other }

    /// <summary>
    /// One snapshot of probe results for a single target, filled by the caller before Explain. The
    /// defaults mean "nothing known", and since OnLocalSubnet defaults to false, an unfilled input
    /// gets the off-network explanation.
    /// </summary>
    public class Input
    {
        public TcpKind Tcp445      = TcpKind.Other;
        public bool    Ping        = false;
        public bool    ArpAlive    = false;
        /// <summary>
        /// Separates "ARP was never looked up" from "ARP looked up and found nothing". Explain
        /// reads ArpAlive only together with this flag.
        /// </summary>
        public bool    ArpTried    = false;     // ARP 조회를 시도했는지
        /// <summary>
        /// This is the first split in Explain. InSubnet is one way to compute it from this PC's
        /// address and mask.
        /// </summary>
        public bool    OnLocalSubnet = false;
        public bool    HasGateway  = false;
        /// <summary>
        /// Only shown as text inside parentheses in both opening lines of the report; never parsed.
        /// </summary>
        public string  MyAddresses = string.Empty;
    }

    /// <summary>
    /// Returns a multi-line report with the trailing newline trimmed. Branch order matters: Refused
    /// and Unreachable depend on the TCP result alone and are tested before the ping/ARP
    /// combinations. The ping-with-failed-ARP case is tested before plain ping, so it is not
    /// absorbed by the firewall explanation. Example: Tcp445=Timeout, Ping=true, ArpTried=true,
    /// ArpAlive=false gives the router/duplicate-address line, not the firewall line.
    /// </summary>
    public static string Explain(Input i, string target)
    {
        if (i.Tcp445 == TcpKind.Open) return string.Empty;   // 열려 있으면 호출하지 않지만 방어적으로
        var sb = new System.Text.StringBuilder();

        if (!i.OnLocalSubnet)
        {
            sb.AppendLine("▶ 상대(" + target + ")는 이 PC 의 네트워크(" + i.MyAddresses + ") 밖에 있습니다.");
            // HasGateway only picks which follow-up line appears. Both versions end by advising
            // the user to join the same router.
            sb.AppendLine(i.HasGateway
                ? "   공유기를 거쳐 가야 하는데 공유기가 그 방향의 접속을 막거나 경로가 없을 수 있습니다. 같은 공유기(같은 네트워크)에 연결해서 다시 시도하세요."
                : "   이 PC 에는 기본 게이트웨이가 없어 다른 네트워크로 갈 수 없습니다. 같은 공유기에 연결되어 있는지 확인하세요.");
            sb.AppendLine("   ※ 사무실/집처럼 네트워크를 바꿔 가며 쓰는 PC 라면, 지금 연결된 네트워크가 상대와 같은 곳인지 먼저 확인하세요.");
            return sb.ToString().TrimEnd();
        }

        sb.AppendLine("▶ 상대(" + target + ")는 이 PC 와 같은 네트워크(" + i.MyAddresses + ")에 있습니다. 그런데 445 포트에 연결되지 않습니다.");

        if (i.Tcp445 == TcpKind.Refused)
        {
            sb.AppendLine("   상대가 연결을 '즉시 거부'했습니다. 상대 PC 는 켜져 있고 도달할 수 있지만 445 포트에서 듣는 서비스가 없습니다."
                + " → 상대 PC 의 Server 서비스/파일 및 프린터 공유가 꺼져 있습니다. 상대 PC 에서 ShareMedic [공유하기]로 공유를 만들거나 [필수 설정]을 적용하세요.");
        }
        else if (i.Tcp445 == TcpKind.Unreachable)
        {
            sb.AppendLine("   이 PC 가 '네트워크에 연결할 수 없음'으로 즉시 실패했습니다. 이 PC 쪽 네트워크 경로나 어댑터 문제일 수 있습니다. 어댑터가 올바른 네트워크에 연결되어 있는지 확인하세요.");
        }
        else if (i.Ping && !i.ArpAlive && i.ArpTried)
        {
            sb.AppendLine("   ping 은 응답하지만 ARP 로는 확인되지 않습니다. 이 PC 와 상대 사이에 라우터가 있거나(서브넷이 다름) 주소가 겹칠 수 있습니다.");
        }
        else if (i.Ping)
        {
            sb.AppendLine("   ping 은 응답하는데 445 포트만 응답이 없습니다. → 상대 PC 방화벽이 445 를 막고 있습니다. 상대 PC 의 네트워크 유형이 '공용'이거나 '파일 및 프린터 공유' 규칙이 꺼져 있을 가능성이 큽니다.");
        }
        else if (i.ArpTried && i.ArpAlive)
        {
            sb.AppendLine("   상대는 같은 네트워크에서 응답하지만(ARP) ping 과 445 에는 응답이 없습니다. → 상대 PC 방화벽이 막고 있을 가능성이 큽니다. (상대 PC 의 네트워크 유형을 '개인'으로)");
        }
        else if (i.ArpTried && !i.ArpAlive)
        {
            sb.AppendLine("   상대가 같은 네트워크에서 전혀 응답하지 않습니다(ARP 없음). → 상대 PC 가 꺼져 있거나, 다른 네트워크(다른 공유기/Wi-Fi 게스트망/AP 격리)에 있거나, IP 주소가 바뀌었을 수 있습니다.");
        }
        else
        {
            // ArpTried=false: 아예 조회하지 않았다. ArpAlive=false 로 구분해서는 안 된다.
            sb.AppendLine("   응답이 없습니다. 상대가 꺼져 있거나, 방화벽이 막거나, 다른 네트워크에 있을 수 있습니다. (ARP 를 확인하지 못해 더 구분할 수 없습니다)");
        }

        // Appended in every same-network case, after whichever cause line was chosen above.
        sb.AppendLine("   ※ 같은 PC 에서 다른 Windows 버전으로는 이 상대에 연결됐다면, 이 PC 의 Windows 설정(방화벽 아웃바운드 규칙, 가상 스위치, VPN, 보안 프로그램)이 막고 있을 수 있습니다. 호환성 점검 보고서와 함께 보내 주세요.");
        return sb.ToString().TrimEnd();
    }

    /// <summary>대상이 이 PC 의 서브넷 안에 있는지(자기 자신은 제외).</summary>
    public static bool InSubnet(uint target, uint myIp, uint mask)
    {
        return (target & mask) == (myIp & mask) && target != myIp;
    }
}

/// <summary>TCP 연결 시도 결과를 ReachDiag.TcpKind 로 나눈다.</summary>
internal static class TcpKindOf
{
    /// <summary>
    /// Matches the enum member's name as a string, exactly and case-sensitively, because Probe
    /// passes SocketErrorCode.ToString(). Null becomes empty and lands in Other, as does any code
    /// not listed.
    /// </summary>
    public static ReachDiag.TcpKind FromSocketError(string name)
    {
        switch (name ?? string.Empty)
        {
            case "ConnectionRefused":
                return ReachDiag.TcpKind.Refused;
            case "TimedOut":
                return ReachDiag.TcpKind.Timeout;
            case "HostUnreachable":
            case "NetworkUnreachable":
            case "HostDown":
            case "NetworkDown":
                return ReachDiag.TcpKind.Unreachable;
            default:
                return ReachDiag.TcpKind.Other;
        }
    }

    /// <summary>
    /// Starts an asynchronous connect and waits at most timeoutMs on its wait handle. If that wait
    /// expires, the result is Timeout and the using block disposes the client, abandoning the
    /// pending attempt. Otherwise EndConnect raises any connection error, which is mapped by name.
    /// A SocketException thrown outside the inner try is mapped the same way, and any other
    /// exception yields Other.
    /// </summary>
    public static ReachDiag.TcpKind Probe(string host, int port, int timeoutMs)
    {
        try
        {
            using (var client = new System.Net.Sockets.TcpClient())
            {
                IAsyncResult ar = client.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return ReachDiag.TcpKind.Timeout;
                try
                {
                    client.EndConnect(ar);
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    return FromSocketError(ex.SocketErrorCode.ToString());
                }
                // A clean EndConnect normally leaves the client connected; Other covers the case
                // where it does not.
                return client.Connected ? ReachDiag.TcpKind.Open : ReachDiag.TcpKind.Other;
            }
        }
        catch (System.Net.Sockets.SocketException ex)
        {
            return FromSocketError(ex.SocketErrorCode.ToString());
        }
        catch
        {
            return ReachDiag.TcpKind.Other;
        }
    }
}

/// <summary>
/// 0x80070043 의 원인이 세 방향으로 갈린다. 가장 흔한 것은 '상대에 공유가 없다'이므로
/// 그걸 배제한 뒤에야 이 쪽 설정을 의심해야 한다.
/// </summary>
internal static class Err67
{
    /// <summary>이 PC 의 방화벽 상태를 짧은 오류 해설에 붙인다.</summary>
    public static string FirewallHint(bool byName, FwDisc.Summary fw)
    {
        // A missing summary, or one with no disabled name-resolution or discovery rules, yields
        // empty text, so callers can append the result unconditionally. At most one hint is
        // returned. The name-resolution hint is used only when the user connected by name.
        // Example: byName=false, NameOff=2, DiscOff=0 passes both checks and returns empty.
        if (fw == null || (fw.NameOff == 0 && fw.DiscOff == 0)) return string.Empty;

        if (byName && fw.NameOff > 0)
        {
            return "▶ 이 PC 의 방화벽에서 '이름 해석' 규칙 " + fw.NameOff + "개가 꺼져 있습니다."
                 + " PC 이름(\\\\PC이름)으로 접속하면 이름을 찾지 못해 이 오류가 날 수 있습니다."
                 + "\n   → [문제 해결]에서 '방화벽: 이름 해석 · PC 검색 허용(접속용)'을 적용하거나,"
                 + " 이름 대신 IP 주소로 접속해 보세요.";
        }
        if (fw.DiscOff > 0)
        {
            return "참고: 이 PC 의 방화벽에서 'PC 목록 검색' 규칙 " + fw.DiscOff + "개가 꺼져 있어"
                 + " 네트워크에서 PC 가 자동으로 보이지 않을 수 있습니다."
                 + " [문제 해결]의 '방화벽: 이름 해석 · PC 검색 허용(접속용)'으로 켤 수 있습니다.";
        }
        return string.Empty;
    }

    /// <summary>
    /// When the peer responded, two specific causes return early with a single message and skip the
    /// generic lines. The first is an SMB1-only peer. The second is this PC requiring signing while
    /// the peer neither supports nor requires it. Otherwise the negotiated dialect and signing mode
    /// are recorded, and the general advice lines follow.
    /// </summary>
    public static string Explain(SmbProbe.Result probe, bool clientRequiresSigning, bool shareGiven)
    {
        var sb = new System.Text.StringBuilder();

        if (probe != null && probe.Responded)
        {
            if (probe.Smb1Only)
            {
                return "▶ 상대 장치가 SMB1 로만 응답합니다. Windows 11 24H2 이상에서는 SMB1 을 쓰지 않아"
                     + " '이름을 찾을 수 없음'(0x80070043)으로 나옵니다."
                     + " 상대 장치의 SMB 2/3 를 켜거나 펌웨어를 업데이트하세요.";
            }
            if (clientRequiresSigning && !probe.SigningEnabled && !probe.SigningRequired)
            {
                return "▶ 이 PC 는 SMB 서명을 필수로 요구하는데 상대는 서명을 지원하지 않습니다(방언 " + probe.Dialect + ")."
                     + " 이 경우 '이름을 찾을 수 없음'(0x80070043)으로 나올 수 있습니다."
                     + " → [업데이트 후 공유 복구]로 이 PC 의 서명 요구를 해제하고 재부팅하세요.";
            }

            // 서명/방언 협상 자체는 정상이라는 사실을 남긴다. 이것이 없으면 '그 밖의 이유'라는
            // 결론만 남아 서명이 원인인지 사용자가 알 수 없다.
            sb.AppendLine("▶ 상대(SMB " + probe.Dialect
                + ", 서명 " + (probe.SigningRequired ? "필수" : (probe.SigningEnabled ? "지원" : "미지원"))
                + ")는 협상에 정상 응답하므로 서명/방언 때문은 아닌 것으로 보입니다.");
        }
        else
        {
            // Also used when a probe exists but Responded is false, not only when the probe is
            // null.
            sb.AppendLine("▶ 상대 PC 는 SMB 포트에 응답하지만 '이름'(공유)을 찾지 못합니다."
                + " SMB 협상 결과를 확인하지 못해 원인을 가르기 어렵습니다.");
        }

        // 공유 이름을 아예 지정하지 않은 경우가 가장 흔하다. 그때는 이 PC 문제가 아니라
        // 주소까지만 연 것이라고 명시해야 사용자가 방향을 잡을 수 있다.
        if (!shareGiven)
        {
            sb.AppendLine("   가장 흔한 원인: 공유 이름 없이 PC 주소만 열었거나 입력한 공유 이름이 없는 경우입니다."
                + " [공유 이름] 칸에 정확한 이름을 넣어 보세요.");
        }
        // These two lines are always appended, whether or not a share name was given.
        sb.AppendLine("   원인은 상대 쪽(공유가 없음/삭제됨, 권한)일 수도, 이 PC 쪽(이름 해석, 네트워크 공급자, 정책)일 수도 있습니다."
            + " 같은 상대에 다른 PC 나 다른 Windows 버전으로는 연결되는지 비교해 보세요.");
        sb.AppendLine("   ※ 상대 PC 에서 ShareMedic [공유 폴더 만들기]를 실행하거나, 이 PC 에서 [호환성 점검 보고서]를 실행해 보세요.");
        return sb.ToString().TrimEnd();
    }
}

/// <summary>UI 에서 분리한 판단 로직. 네트워크/레지스트리를 건드리지 않는다.</summary>
internal static class SidLogic
{
    /// <summary>
    /// Names of the registry key and value whose number KirApplied interprets. This class only
    /// holds the names and never reads or writes the registry.
    /// </summary>
    public const string KirValueName = "1517186191";
    public const string KirKey = @"SYSTEM\CurrentControlSet\Policies\Microsoft\FeatureManagement\Overrides";

    /// <summary>계정 SID(xxx-xxx-xxx-xxx-RID)에서 컴퓨터 SID(xxx-xxx-xxx-xxx)를 뽑는다.</summary>
    public static string MachineFromAccountSid(string sid)
    {
        // Requires the S-1-5-21 prefix and at least eight dash-separated parts (sub-authorities
        // plus a final RID), every part from the fifth on parsing as an unsigned 64-bit number.
        // The last part is dropped. Example: S-1-5-21-111-222-333-1001 becomes
        // S-1-5-21-111-222-333. A seven-part machine SID returns null instead of being cut short.
        if (string.IsNullOrEmpty(sid)) return null;
        string[] p = sid.Trim().Split('-');
        if (p.Length < 8 || p[0] != "S" || p[1] != "1" || p[2] != "5" || p[3] != "21") return null;
        for (int i = 4; i < p.Length; i++)
        {
            ulong n;
            if (!ulong.TryParse(p[i], out n)) return null; // 숫자가 아닌 구간이 있으면 받아들이지 않는다
        }
        return string.Join("-", p, 0, p.Length - 1);       // RID(마지막 구간)를 떼어 낸다
    }

    /// <summary>입력이 컴퓨터 SID(xxx-xxx-xxx-xxx)인지. 길이뿐 아니라 규격까지 검사한다.</summary>
    public static bool IsMachineSid(string sid)
    {
        if (string.IsNullOrEmpty(sid)) return false;
        string[] p = sid.Trim().Split('-');
        // Demands exactly seven parts, so an account SID (eight or more) is rejected even if
        // otherwise well formed.
        if (p.Length != 7 || p[0] != "S" || p[1] != "1" || p[2] != "5" || p[3] != "21") return false;
        for (int i = 4; i < 7; i++)
        {
            ulong n;
            if (!ulong.TryParse(p[i], out n)) return false;
        }
        return true;
    }

    /// <summary>SID 는 긴 텍스트로 확인하기 어려우므로 사람이 비교할 수 있는 짧은 지문을 낸다.</summary>
    public static string Fingerprint(string machineSid)
    {
        // Trims and upper-cases before hashing so case or whitespace differences give the same
        // fingerprint. Keeps the first 4 bytes of the SHA-256 hash as 8 hex digits, split 4-4.
        // Null or empty input returns placeholder text instead of a hash.
        if (string.IsNullOrEmpty(machineSid)) return "(알 수 없음)";
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            byte[] h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(machineSid.Trim().ToUpperInvariant()));
            string hex = BitConverter.ToString(h, 0, 4).Replace("-", string.Empty);
            return hex.Substring(0, 4) + "-" + hex.Substring(4, 4); // 예: B353-6BE6
        }
    }

    public static bool Same(string a, string b)
    {
        // An empty value on either side is never a match, so two unreadable SIDs do not appear
        // identical.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        return a.Trim().Equals(b.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>SID 중복 검사 임시 해제가 걸려 있는지(값 1517186191 == 0). 이 값이 없으면 운영체제 기본동작(검사함).</summary>
    public static bool KirApplied(int? value) { return value.HasValue && value.Value == 0; }

    /// <summary>SID 중복 진단 보고서 줄. 근거 없이 판단을 단정하지 않고 사실만 적는다.</summary>
    public static string[] Report(string machineSid, int events6167, DateTime? lastEvent, bool? kirApplied, int build)
    {
        // Lines come in a fixed order: the SID with its fingerprint, two explanatory notes, the
        // event-6167 line, the rollback line only when kirApplied is known, and a note only for
        // builds below 26100. lastEvent is formatted exactly as given, without time-zone
        // conversion.
        var lines = new List<string>();
        lines.Add("이 PC 의 컴퓨터 SID: " + (string.IsNullOrEmpty(machineSid) ? "읽지 못함" : machineSid)
            + "   (지문 " + Fingerprint(machineSid) + ")");
        lines.Add("※ 사무실 PC 들을 같은 이미지로 복제해 설치했다면 SID 가 모두 같습니다. 다른 PC 에서도 이 보고서를 실행해 '지문'을 비교하세요. 지문이 같으면 같은 SID 입니다.");
        lines.Add("※ Windows 11 24H2/25H2(2025년 가을 이후 업데이트)는 SID 가 같은 컴퓨터끼리의 인증을 막습니다. 재설치한 PC 는 새 SID 를 받아 이 차단을 피하므로, '재설치하니 됐다'는 현상과 같습니다.");
        if (events6167 > 0)
        {
            lines.Add("▶ 시스템 로그에 LsaSrv 이벤트 6167(machine ID 부분 불일치)이 "
                + events6167 + "건 있습니다"
                + (lastEvent.HasValue ? " (최근 " + lastEvent.Value.ToString("yyyy-MM-dd HH:mm") + ")" : string.Empty)
                + ". 이 PC 가 SID 중복으로 인증을 거부한 기록입니다.");
        }
        else
        {
            // With zero events the text avoids concluding that SID duplication is ruled out, as
            // the line itself explains.
            lines.Add("시스템 로그의 LsaSrv 이벤트 6167: 없음. 이 이벤트는 인증을 '검사하는 쪽' PC 에 남으므로, 접속하는 PC 에 없다고 이 원인이 아니라고 단정할 수는 없습니다.");
        }
        if (kirApplied.HasValue)
            lines.Add("SID 중복 검사 임시 해제(Known Issue Rollback): " + (kirApplied.Value ? "적용됨 (재부팅 후 유효)" : "적용 안 됨"));
        if (build < ClientPolicy.Build24H2)
            lines.Add("이 PC 는 24H2 보다 낮은 빌드(" + build + ")라 이 검사가 적용되지 않습니다.");
        return lines.ToArray();
    }

    /// <summary>SID 중복 검사 해제를 사용자에게 알리는 확인 문구.</summary>
    public static string KirConfirmText()
    {
        // Fixed confirmation text built from literals, with \n separating the bullet lines.
        return "Windows 11 24H2/25H2 가 '컴퓨터 SID 가 같은 PC 끼리의 인증'을 막는 검사를 임시로 끕니다.\n\n" +
               "• Microsoft 가 제공한 임시 해결책(Known Issue Rollback)과 같은 설정입니다. 2027년 말 이후에는 적용되지 않을 수 있습니다.\n" +
               "• 근본 해결은 PC 마다 SID 를 고유하게 만드는 것(재설치/sysprep)입니다. 이 설정은 그때까지 연결을 유지하는 용도입니다.\n" +
               "• 같은 SID 의 PC 끼리 서로 인증하는 보안 검사를 끄는 것이므로, 신뢰하는 사무실 네트워크에서만 사용하세요.\n" +
               "• 적용 후 재부팅해야 하며, [원래대로 되돌리기]로 되돌릴 수 있습니다.\n\n" +
               "적용할까요?";
    }
}

/// <summary>대상 목록 입력 해석(순수 로직). 네트워크를 건드리지 않는다.</summary>
internal static class TargetList
{
    public static List<string> Parse(string text, int max)
    {
        var outList = new List<string>();
        foreach (string tok in (text ?? string.Empty).Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string t = tok.Trim().Trim('\\');
            int dash = t.IndexOf('-');
            if (dash > 0)
            {
                string start = t.Substring(0, dash);               // 예: 192.168.0.1
                string tailStr = t.Substring(dash + 1);            // 예: 60
                System.Net.IPAddress ip;
                int tail;
                if (System.Net.IPAddress.TryParse(start, out ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && int.TryParse(tailStr, out tail))
                {
                    byte[] b = ip.GetAddressBytes();
                    int head = b[3];
                    // A reversed range such as .50-10, or an end above 254, adds nothing for that
                    // token.
                    if (tail >= head && tail <= 254)
                    {
                        for (int v = head; v <= tail && outList.Count < max; v++)
                        {
                            string one = b[0] + "." + b[1] + "." + b[2] + "." + v;
                            if (!outList.Contains(one)) outList.Add(one);
                        }
                    }
                }
                continue;
            }
            System.Net.IPAddress single;
            // The four-part check is needed because IPAddress.TryParse also accepts short forms
            // such as "10.1". The normalized ToString form is stored and used for the duplicate
            // check.
            if (System.Net.IPAddress.TryParse(t, out single) && single.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                && t.Split('.').Length == 4 && !outList.Contains(single.ToString()) && outList.Count < max)
                outList.Add(single.ToString());
        }
        return outList;
    }
}
