/*
 * The list of recent successful connections that the form keeps as one text value under its
 * HKCU key. Load and Serialize turn that text into Items and back, one connection per line, and
 * Add puts a connection at the top without duplicates and trims the list. NextStep decides how a
 * saved entry is reopened. Nothing here touches the registry or the network; the form reads and
 * writes the value and checks whether the connection is still alive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// 최근 접속 기록 — 연결에 성공한 주소·공유·계정(비밀번호는 저장하지 않음).
/// 저장 형식: 한 줄에 하나, 시각 TAB 주소 TAB 공유 TAB 계정 TAB PC이름. 최근 것이 맨 위.
/// </summary>
internal static class Recent
{
    /// <summary>Add trims the list from the end, so the oldest entries go first.</summary>
    public const int Max = 10;
    const string TimeFormat = "yyyy-MM-dd HH:mm";

    public class Item
    {
        public string Host = string.Empty;
        public string Share = string.Empty;
        public string Account = string.Empty;
        public string Machine = string.Empty;
        public string When = string.Empty;     // 연결에 성공한 시각 (yyyy-MM-dd HH:mm)

        /// <summary>"host\share" lowercased; one entry per key.</summary>
        public string Key { get { return (Host + "\\" + Share).ToLowerInvariant(); } }

        public string Unc { get { return "\\\\" + Host + (Share.Length > 0 ? "\\" + Share : string.Empty); } }

        /// <summary>메뉴에 보일 이름: 주소, 주소와 다른 PC 이름, 계정.</summary>
        public string Label
        {
            get
            {
                string l = Unc;
                if (Machine.Length > 0 && !Machine.Equals(Host, StringComparison.OrdinalIgnoreCase)) l += "  (" + Machine + ")";
                if (Account.Length > 0) l += "  · " + Account;
                return l;
            }
        }
    }

    public static List<Item> Load(string text)
    {
        var list = new List<Item>();
        foreach (string line in (text ?? string.Empty).Split('\n'))
        {
            string[] f = line.TrimEnd('\r').Split('\t');
            // Lines with too few fields or no address are skipped, and a key seen before is kept
            // once, in first-seen order.
            if (f.Length < 5 || f[1].Trim().Length == 0) continue;
            var it = new Item { When = f[0], Host = f[1], Share = f[2], Account = f[3], Machine = f[4] };
            if (list.Any(x => x.Key == it.Key)) continue;
            list.Add(it);
        }
        return list;
    }

    public static string Serialize(List<Item> list)
    {
        return string.Join("\n", list.Select(x => Clean(x.When) + "\t" + Clean(x.Host) + "\t" + Clean(x.Share) + "\t" + Clean(x.Account) + "\t" + Clean(x.Machine)).ToArray());
    }

    /// <summary>
    /// The connection goes to the top with the current time; an older entry for the same host and
    /// share is replaced, so reconnecting moves it up instead of adding a second line. The values
    /// are kept as given, so Key matches the key ForgetRecent builds from the same host and share.
    /// </summary>
    public static void Add(List<Item> list, string host, string share, string account, string machine)
    {
        var it = new Item
        {
            Host = host ?? string.Empty,
            Share = share ?? string.Empty,
            Account = account ?? string.Empty,
            Machine = machine ?? string.Empty,
            When = DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture)
        };
        if (it.Host.Trim().Length == 0) return;
        list.RemoveAll(x => x.Key == it.Key);
        list.Insert(0, it);
        if (list.Count > Max) list.RemoveRange(Max, list.Count - Max);
    }

    /// <summary>다시 열기 방법 — open(연결이 살아 있음) / askpassword(계정이 있어 비밀번호를 물음) / reconnect(계정 없이 다시 접속).</summary>
    public static string NextStep(bool alive, bool hasAccount)
    {
        if (alive) return "open";
        return hasAccount ? "askpassword" : "reconnect";
    }

    // TAB 과 줄바꿈은 저장 형식을 깨므로 공백으로 바꾼다.
    static string Clean(string s)
    {
        return (s ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
    }
}
