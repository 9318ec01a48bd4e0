/*
 * Handles the secedit USER_RIGHTS text behind opening guest access: ParseRight reads one right's
 * value from an exported template, RemoveGuest takes the built-in guest out of a right's list, and
 * BuildTemplate writes the template that sets one right. Normalize gives the form recorded in the
 * change log and compared on undo (entries trimmed, duplicates dropped, sorted, joined by ", "),
 * and Denormalize turns it back into the comma list secedit takes. SafeAccountName checks a name
 * before it goes into a net user command line. Nothing here runs secedit or net.exe.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// 게스트 접속 열기 — '네트워크에서 이 컴퓨터에 대한 액세스 거부'(SeDenyNetworkLogonRight) 목록 다루기.
/// </summary>
static class GuestOpen
{
    /// <summary>
    /// Returns the text after '=' on the line whose name is right, trimmed, or null when the
    /// template has no such line (the right is assigned to no one).
    /// </summary>
    public static string ParseRight(string inf, string right)
    {
        foreach (string line in (inf ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            if (string.Equals(line.Substring(0, eq).Trim(), right, StringComparison.OrdinalIgnoreCase))
                return line.Substring(eq + 1).Trim();
        }
        return null;
    }

    /// <summary>
    /// Removes the guest account, by its name or by a SID ending in -501 ("*S-1-5-21-...-501"),
    /// and returns the rest as a comma list in the original order. removed counts the entries taken
    /// out. A null value (right not set) gives null and 0.
    /// </summary>
    public static string RemoveGuest(string value, string guestName, out int removed)
    {
        removed = 0;
        if (value == null) return null;
        var kept = new List<string>();
        foreach (string item in Items(value))
        {
            bool guest = string.Equals(item, guestName, StringComparison.OrdinalIgnoreCase)
                         || (item.StartsWith("*S-1-5-21-", StringComparison.OrdinalIgnoreCase) && item.EndsWith("-501"));
            if (guest) removed++; else kept.Add(item);
        }
        return string.Join(",", kept);
    }

    // 기록·비교용: 순서와 대소문자, 공백이 달라도 같은 목록이면 같은 글이 된다.
    public static string Normalize(string value)
    {
        return string.Join(", ", Items(value).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
    }

    // secedit 템플릿에 넣는 형태(쉼표로만 구분).
    public static string Denormalize(string value)
    {
        return string.Join(",", Items(value));
    }

    /// <summary>
    /// The template secedit /configure /areas USER_RIGHTS reads; the caller writes it as UTF-16.
    /// An empty value leaves the right assigned to no one.
    /// </summary>
    public static string BuildTemplate(string right, string value)
    {
        return "[Unicode]\r\nUnicode=yes\r\n[Version]\r\nsignature=\"$CHICAGO$\"\r\nRevision=1\r\n[Privilege Rights]\r\n"
             + right + " = " + (value ?? string.Empty) + "\r\n";
    }

    /// <summary>
    /// A Windows account name: not blank, at most 20 characters, no leading or trailing space, no
    /// control character and none of " / \ [ ] : ; | = , + * ? &lt; &gt; @, so it cannot leave its quotes.
    /// </summary>
    public static bool SafeAccountName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 20 || name != name.Trim()) return false;
        return name.IndexOfAny("\"/\\[]:;|=,+*?<>@".ToCharArray()) < 0 && !name.Any(char.IsControl);
    }

    static IEnumerable<string> Items(string value)
    {
        return (value ?? string.Empty).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0);
    }
}
