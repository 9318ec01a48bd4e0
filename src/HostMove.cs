/*
 * Small decisions about a PC that was reached by IP address and may have moved to another one.
 * IsIp tells an IPv4 address from a PC name, Moved accepts a new address for a known PC name, and
 * ShortcutHosts picks which addresses get a desktop shortcut. The caller does every name lookup
 * and port probe and passes the results in.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// 상대 PC 의 IP 가 바뀐 경우의 판단. IP 로 기억한 PC 를 이름으로 다시 찾는다.
/// </summary>
internal static class HostMove
{
    /// <summary>점 네 개로 된 IPv4 주소인지 (PC 이름이면 false).</summary>
    public static bool IsIp(string host)
    {
        string h = (host ?? string.Empty).Trim();
        IPAddress a;
        // IPAddress.TryParse also takes forms such as "10" or "1.2", so four parts are required.
        return h.Split('.').Length == 4 && IPAddress.TryParse(h, out a) && a.AddressFamily == AddressFamily.InterNetwork;
    }

    /// <summary>
    /// oldHost 로 기억한 PC(machine)가 지금 ip 에 있다고 볼 수 있는가. name 은 ip 에서 읽은 NetBIOS 이름(읽지 못했으면 null).
    /// </summary>
    public static bool Moved(string oldHost, string machine, string ip, string name)
    {
        if (!IsIp(oldHost) || !IsIp(ip) || string.IsNullOrEmpty(machine)) return false;
        if (ip.Trim() == oldHost.Trim()) return false;
        // The caller found ip by resolving machine, so an unread name leaves that lookup as the
        // evidence; a name that was read must be the same PC name.
        if (name == null) return true;
        return string.Equals(name.Trim(), machine.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 바로가기를 만들 주소들. 연 주소를 먼저 넣고, IP 로 열었고 PC 이름도 확인되면(nameOk) 이름 바로가기를 더한다.
    /// </summary>
    public static List<string> ShortcutHosts(string host, string machine, bool nameOk)
    {
        var list = new List<string> { host.Trim() };
        string m = (machine ?? string.Empty).Trim();
        if (IsIp(host) && nameOk && m.Length > 0 && !m.Equals(host.Trim(), StringComparison.OrdinalIgnoreCase)) list.Add(m);
        return list;
    }
}
