/*
 * ToolPlan turns grouped tool indices into header and button rectangles stacked top to bottom,
 * taking columns and cell widths from ToolGrid. ShareCode packs IP, machine, share, account and an
 * optional password into one checksummed line, finds such a line inside pasted text and unpacks
 * it, rejecting any code whose checksum, version or field count does not match.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// '도구' 목록의 자리 배치 — 창을 만들지 않고 칸의 자리만 계산합니다.
static class ToolPlan
{
    /// <summary>
    /// Group is the position in the list passed to Build, not a Table row; Index is a names index
    /// taken from Group.Items.
    /// </summary>
    public class Place
    {
        public bool IsHeader;
        public int Group;
        public int Index;   // 머리 줄이면 -1
        public int X;
        public int Y;
        public int W;
        public int H;
    }

    // 묶음을 위에서 아래로 놓습니다. 접힌 묶음(collapsed 에 제목이 있는 것)은 머리 줄만 둡니다.
    public static List<Place> Build(IList<ToolGroups.Group> groups, ISet<string> collapsed, int availWidth, int minBtnW, int gap,
                                    int maxCols, int rowH, int headerH, int groupGap, out int totalHeight)
    {
        // Columns and widths are computed once, so every group shares the same grid. Example:
        // headerH 28, rowH 40, groupGap 10, 3 columns and 5 expanded items give a header at 0,
        // buttons at 32 and 72, and the next group at 32+80+10 = 122. Collapse is matched by
        // title, and totalHeight includes the final groupGap.
        List<Place> r = new List<Place>();
        int y = 0;
        int cols = ToolGrid.Columns(availWidth, minBtnW, gap, maxCols);
        int[] widths = ToolGrid.CellWidths(availWidth, cols);
        for (int gi = 0; gi < groups.Count; gi++)
        {
            ToolGroups.Group g = groups[gi];
            r.Add(new Place { IsHeader = true, Group = gi, Index = -1, X = 0, Y = y, W = availWidth, H = headerH });
            y += headerH + 4;
            if (!collapsed.Contains(g.Title))
            {
                for (int k = 0; k < g.Items.Count; k++)
                {
                    int row = k / cols;
                    int col = k % cols;
                    int x = 0;
                    for (int c = 0; c < col; c++) x += widths[c];
                    // Each cell is narrowed by gap and shifted right by gap/2, leaving half a gap
                    // on each side.
                    r.Add(new Place
                    {
                        IsHeader = false, Group = gi, Index = g.Items[k],
                        X = x + gap / 2, Y = y + row * rowH, W = widths[col] - gap, H = rowH - gap
                    });
                }
                y += ToolGrid.Rows(g.Items.Count, cols) * rowH;
            }
            y += groupGap;
        }
        totalHeight = y;
        return r;
    }
}

// 공유 접속 코드의 내용.
class ShareCodeInfo
{
    public string Password;   // null 이면 비밀번호 없음
    public string Ip = "";
    public string Machine = "";
    public string Share = "";
    public string Account = "";
}

// 공유 접속 정보를 'SMC1-<base64url>.<CRC16>' 한 줄로 만들고 되읽습니다.
static class ShareCode
{
    /// <summary>
    /// Strips "|" and line breaks so a field cannot split the body. The password is not cleaned,
    /// but it is the last field and Decode splits into at most six parts, so a "|" inside it
    /// survives.
    /// </summary>
    static string Clean(string s)
    {
        return (s ?? "").Replace("|", "").Replace("\r", "").Replace("\n", "").Trim();
    }

    // CRC-16 (초깃값 FFFF, 다항식 1021)
    static int Crc16(byte[] data)
    {
        // Each byte is XORed into the high 8 bits. Then come eight left shifts, each XORed with
        // 0x1021 when the top bit was set, with the result masked to 16 bits.
        int crc = 0xFFFF;
        foreach (byte b in data)
        {
            crc ^= b << 8;
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
        }
        return crc;
    }

    /// <summary>
    /// A null password leaves the last field empty, while "" becomes "P", so Decode can tell no
    /// password from an empty one. The checksum is four uppercase hex digits over the UTF-8 bytes
    /// of the body.
    /// </summary>
    public static string Encode(string ip, string machine, string share, string account, string password)
    {
        string body = "1|" + Clean(ip) + "|" + Clean(machine) + "|" + Clean(share) + "|" + Clean(account) + "|"
                    + (password == null ? "" : "P" + password);
        byte[] raw = Encoding.UTF8.GetBytes(body);
        return "SMC1-" + Lic.B64U(raw) + "." + Crc16(raw).ToString("X4");
    }

    // 글 속에서 코드 부분만 찾습니다. 없으면 null.
    public static string Find(string text)
    {
        // Only the first match is returned, and any text around it is ignored.
        if (string.IsNullOrEmpty(text)) return null;
        Match m = Regex.Match(text, "SMC1-[A-Za-z0-9_\\-]+\\.[0-9A-Fa-f]{4}");
        return m.Success ? m.Value : null;
    }

    /// <summary>
    /// Substring(5) skips "SMC1-", and the hex checksum is compared after upper-casing. Any
    /// exception while decoding returns false. A code with both Ip and Machine empty returns false
    /// even though info has already been filled in.
    /// </summary>
    public static bool Decode(string text, out ShareCodeInfo info)
    {
        info = null;
        string code = Find(text);
        if (code == null) return false;
        try
        {
            int dot = code.LastIndexOf('.');
            byte[] raw = Lic.FromB64U(code.Substring(5, dot - 5));
            if (Crc16(raw).ToString("X4") != code.Substring(dot + 1).ToUpperInvariant()) return false;
            string[] parts = Encoding.UTF8.GetString(raw).Split(new char[] { '|' }, 6);
            if (parts.Length < 6 || parts[0] != "1") return false;
            info = new ShareCodeInfo
            {
                Ip = parts[1], Machine = parts[2], Share = parts[3], Account = parts[4],
                Password = parts[5].StartsWith("P") ? parts[5].Substring(1) : null
            };
            return info.Ip.Length > 0 || info.Machine.Length > 0;
        }
        catch
        {
            return false;
        }
    }
}
