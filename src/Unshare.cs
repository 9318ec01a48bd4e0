/*
 * Reads the text listing of existing shares into items holding a name, a path and a remark. It
 * skips names ending in $ and also skips header lines, message lines and shifted rows. SafeName
 * checks a chosen name before Command builds the delete arguments. ConfirmText and ResultText
 * build the messages shown before and after deleting, both from the same Item. Nothing here runs a
 * process; the command string and the texts are returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// 공유 해제 도구 — 이 PC에 존재하는 SMB 공유를 목록으로 보여 주고, 사용자가 고른 1개만 해제한다.
///
/// 원칙:
///   - 특수 공유(print$, IPC$ 등)는 목록에 올라오지 않게 거른다.
///   - 해제 실행은 'share &lt;이름&gt; /delete /y' 한 줄뿐이다. 폴더와 파일은 건드리지 않는다.
///   - 접속 중인 사용자가 보이면 경고한다(해제하면 연결이 끊기고 열려 있는 파일은 저장 못 할 수 있다).
/// </summary>
internal static class Unshare
{
    public class Item
    {
        public string Name = string.Empty;
        public string Path = string.Empty;
        public string Remark = string.Empty;
    }

    /// <summary>
    /// 'net share' 출력을 항목으로 접는다. 출력은 두 칸 이상 띄어쓰기로 나뉜 열로 온다:
    ///   Share name   Resource   Remark
    /// 이름이나 경로에 공백이 들어가도 열 사이는 두 칸 이상이라 잘린다.
    /// 줄바꿈되어도 기존 항목의 경로만 이어 붙여 깨지지 않는다.
    /// </summary>
    public static List<Item> Parse(string output)
    {
        var items = new List<Item>();
        Item cur = null;

        // Line endings are normalised so that splitting on newline works for both CRLF and LF
        // input. Null output yields an empty list.
        foreach (var rawLine in (output ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.TrimEnd();
            if (line.Length == 0) continue;
            if (line.StartsWith("---") || line.StartsWith("===")) continue;

            // An indented line is a continuation of the latest item. It becomes that item's path
            // and remark, split into columns like a row, if the item has no path yet, or is
            // appended when the path ends in a backslash and no remark was seen. When cur is null,
            // for example after a skipped $ share, the line is dropped.
            if (char.IsWhiteSpace(line[0]))
            {
                // 줄바꿈으로 밀린 경로: 들여쓰기된 줄은 이전 항목의 연장
                if (cur != null && cur.Path.Length == 0)
                {
                    var cols = Regex.Split(line.Trim(), @"\s{2,}");
                    cur.Path = cols[0];
                    cur.Remark = string.Join(" ", cols, 1, cols.Length - 1).Trim();
                }
                else if (cur != null && cur.Remark.Length == 0 && cur.Path.EndsWith("\\"))
                    cur.Path += line.Trim();   // 경로가 역슬래시에서 잘린 경우
                continue;
            }

            // 두 칸 이상 띄어쓰기로 열을 나눈다
            var parts = Regex.Split(line, @"\s{2,}");
            if (parts.Length < 1) continue;
            var name = parts[0].Trim();
            var path = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            var remark = parts.Length > 2 ? string.Join(" ", parts, 2, parts.Length - 2).Trim() : string.Empty;

            if (name.Length == 0) continue;
            // Setting cur to null on every skipped row keeps a following indented line from
            // attaching to the wrong item.
            if (name.EndsWith("$")) { cur = null; continue; }                // 기본 관리 공유 (IPC$, print$, ADMIN$)
            if (path.Length > 0 && !LooksLikePath(path) && path.Length < 4) { cur = null; continue; } // 절단된 행
            if (path.Length > 0 && !LooksLikePath(path)) { cur = null; continue; }                      // 열이 밀려 쓰레기 행
            if (path.Length == 0 && IsNoise(name)) { cur = null; continue; } // 제목줄/안내문/삭제 확인문

            cur = new Item { Name = name, Path = path, Remark = remark };
            items.Add(cur);
        }
        // Items that still have no path are removed, such as a name-only row never followed by an
        // indented path line. Every returned item therefore has a path.
        items.RemoveAll(x => x.Path.Length == 0);
        return items;
    }

    private static bool LooksLikePath(string p)
    {
        // Accepts a path that starts with a drive letter, colon and backslash, or with two
        // backslashes.
        return Regex.IsMatch(p ?? string.Empty, @"^([A-Za-z]:\\|\\\\)");
    }

    private static bool IsNoise(string s)
    {
        var t = (s ?? string.Empty).ToLowerInvariant();
        // The test is a lower-cased substring match on the name column only, using English and
        // Korean phrases.
        foreach (var bad in new[] { "share name", "공유 이름", "명령을", "the command", "리소스", "resource" })
            if (t.Contains(bad)) return true;
        return false;
    }

    /// <summary>공유 이름이 명령행에 넣어도 되는 안전한 형태인지(명령행에 넣기 전 확인용).</summary>
    public static bool SafeName(string name)
    {
        // Rejects blank names, names longer than 80 characters, and names with leading or trailing
        // spaces.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 80 || name != name.Trim()) return false;
        if (name.EndsWith("$")) return false;                                // 기본 관리 공유
        // 명령행에 넣는 이름이므로 따옴표·절단 문자가 포함된 항목은 거른다
        return Regex.IsMatch(name, @"^[0-9A-Za-z가-힣ㄱ-ㅎㅏ-ㅣ _\-\.\(\)]+$");
    }

    /// <summary>해제 실행 문자열. 따옴표는 인자를 벗어나지 못하게 뺀다.</summary>
    public static string Command(string name)
    {
        // The name is wrapped in double quotes so that a name containing spaces stays one
        // argument. Any quote inside the name is removed first.
        return "share \"" + (name ?? string.Empty).Replace("\"", string.Empty) + "\" /delete /y";
    }

    /// <summary>'정말 해제하시겠습니까' 묻기 (폴더·파일은 건드리지 않음을 명시, 접속자 경고)</summary>
    public static string ConfirmText(Item it, int connectedSessions)
    {
        return "이 공유를 해제합니다.\n\n"
            + "• 해제하는 것은 '공유 설정'뿐입니다. 폴더와 그 안의 파일은 지워지지 않습니다.\n"
            + "• 해제하면 다른 PC가 더 이상 이 폴더에 접속할 수 없습니다.\n\n"
            + "공유 이름: " + it.Name + "\n"
            + "폴더: " + it.Path + "\n"
            + (connectedSessions > 0
                ? "\n⚠ 지금 " + connectedSessions + "개의 접속이 열려 있습니다. 해제하면 끊어지고, 열어 둔 파일은 저장하지 못할 수 있습니다.\n"
                : connectedSessions < 0
                    ? "\n⚠ 접속 중인 PC 수를 확인하지 못했습니다. 다른 PC가 이 공유를 쓰고 있다면 해제하면 접속이 끊기고, 열어 둔 파일은 저장하지 못할 수 있습니다.\n"
                    : string.Empty)
            + "\n※ 실수로 해제했다면 같은 이름과 폴더로 [공유 폴더 만들기]를 다시 실행하면 됩니다. 이 공유의 이름과 폴더는 위에 적어 두었습니다.\n"
            + "\n해제할까요?";
    }

    public static string ResultText(Item it, bool ok, string detail)
    {
        if (ok)
            return "✔ '" + it.Name + "' 공유를 해제했습니다. 폴더(" + it.Path + ")와 파일은 그대로 남아 있습니다.";
        return "✖ '" + it.Name + "' 공유를 해제하지 못했습니다." + (string.IsNullOrEmpty(detail) ? string.Empty : " (" + detail + ")")
            + " 공유는 그대로이고, 폴더와 파일도 그대로입니다.";
    }
}
