/*
 * Groups helpers for connecting to shared folders. They pack connection details into a copyable
 * SMC1- code and read it back, turn NTSTATUS codes found in error text into readable explanations,
 * qualify account names with a machine name, and derive a short code from a USB drive's serial
 * number. Encode joins the fields with '|', encodes them with Lic.B64U and appends a CRC-16 in
 * hex; Decode finds such a code anywhere in text and reverses those steps. UsbId.TryRead follows
 * WMI associations from drive letter to partition to physical disk to get the serial, and Code
 * turns that serial into a 16-character Base32 string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;

/// <summary>
/// 접속 코드(SMC1-)에 담기는 공유 접속 정보
/// </summary>
internal class ShareCodeInfo
{
    public string Ip = "";
    public string Machine = "";
    public string Share = "";
    public string Account = "";
    /// <summary>
    /// Null means the code carried no password, which is different from an empty password.
    /// </summary>
    public string Password;
}

internal static class ShareCode
{
    /// <summary>
    /// Removes '|' and line breaks so that a value cannot add fields or split the code across
    /// lines.
    /// </summary>
    private static string Clean(string s)
    {
        return (s ?? "").Replace("|", "").Replace("\r", "").Replace("\n", "").Trim();
    }
    /// <summary>
    /// CRC-16 with polynomial 0x1021, start value 0xFFFF and no final XOR; over the ASCII text
    /// '123456789' it gives 0x29B1. It detects damaged copies of a code.
    /// </summary>
    private static int Crc16(byte[] d)
    {
        int c = 0xFFFF;
        foreach (byte b in d)
        {
            c ^= (b << 8);
            for (int i = 0; i < 8; i++) c = (c & 0x8000) != 0 ? ((c << 1) ^ 0x1021) & 0xFFFF : (c << 1) & 0xFFFF;
        }
        return c;
    }

    public static string Encode(string ip, string machine, string share, string account, string password)
    {
        string p = "1|" + Clean(ip) + "|" + Clean(machine) + "|" + Clean(share) + "|" + Clean(account) + "|" +
                   (password == null ? "" : "P" + password);
        byte[] pb = Encoding.UTF8.GetBytes(p);
        // The check is four uppercase hex digits, which is the form Find's pattern requires.
        return "SMC1-" + Lic.B64U(pb) + "." + Crc16(pb).ToString("X4");
    }

    /// <summary>텍스트(메일/화면 깨진 붙여넣기) 어디에 있든 SMC1- 코드 문자열을 뽑아낸다. 없으면 null.</summary>
    public static string Find(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Takes the first match only; the body allows the Base64url alphabet, and exactly four hex
        // digits must follow the '.'.
        Match m = Regex.Match(text, @"SMC1-[A-Za-z0-9_\-]+\.[0-9A-Fa-f]{4}");
        return m.Success ? m.Value : null;
    }

    public static bool Decode(string text, out ShareCodeInfo info)
    {
        info = null;
        string t = Find(text);
        if (t == null) return false;
        try {
            int dot = t.LastIndexOf('.');
            // The substring starts at 5 to skip the 'SMC1-' prefix and ends before the last '.'.
            byte[] pb = Lic.FromB64U(t.Substring(5, dot - 5));
            // Comparing against the uppercased text makes the hex digits case-insensitive.
            if (Crc16(pb).ToString("X4") != t.Substring(dot + 1).ToUpperInvariant()) return false;
            string[] f = Encoding.UTF8.GetString(pb).Split(new[] { '|' }, 6);
            if (f.Length < 6 || f[0] != "1") return false;
            info = new ShareCodeInfo { Ip = f[1], Machine = f[2], Share = f[3], Account = f[4], Password = f[5].StartsWith("P") ? f[5].Substring(1) : null };
            // Succeeds only when the IP or the machine name is non-empty; info is still filled in
            // when this returns false.
            return info.Ip.Length > 0 || info.Machine.Length > 0;
        }
        catch { return false; }
    }
}

/// <summary>NTSTATUS(0xXXXXXXXX)를 뽑아내고 사람이 읽을 설명으로 바꾼다.</summary>
internal static class NtText
{
    /// <summary>
    /// Takes the first '0x' followed by eight hex digits. Example: 'error 0xC000006D' gives
    /// 3221225581.
    /// </summary>
    public static uint? Extract(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        Match m = Regex.Match(text, "0x([0-9A-Fa-f]{8})");
        if (!m.Success) return null;
        uint v;
        return uint.TryParse(m.Groups[1].Value, NumberStyles.HexNumber, null, out v) ? (uint?)v : null;
    }

    /// <summary>
    /// Returns null for any code not listed, so callers need their own fallback text.
    /// </summary>
    public static string Describe(uint st)
    {
        switch (st)
        {
            case 0xC000006Du: return "로그인 실패: 계정 또는 비밀번호가 맞지 않습니다 (STATUS_LOGON_FAILURE).";
            case 0xC000006Au: return "비밀번호가 틀립니다 (STATUS_WRONG_PASSWORD).";
            case 0xC0000064u: return "상대 PC에 그 계정이 없습니다 (STATUS_NO_SUCH_USER).";
            case 0xC0000234u: return "계정이 잠겼습니다 (STATUS_ACCOUNT_LOCKED_OUT). 잠시 후 다시 시도하세요.";
            case 0xC0000072u: return "계정이 사용 안 함 상태입니다 (STATUS_ACCOUNT_DISABLED).";
            case 0xC000006Eu: return "계정 제한: 비밀번호 없는 계정이거나 로그온 제한이 있습니다 (STATUS_ACCOUNT_RESTRICTION).";
            case 0xC000015Bu: return "이 계정은 네트워크로 로그온할 권한이 없습니다 (STATUS_LOGON_TYPE_NOT_GRANTED).";
            case 0xC0000022u: return "접근이 거부되었습니다 (STATUS_ACCESS_DENIED).";
            case 0xC00000CCu: return "공유 이름을 찾을 수 없습니다 (STATUS_BAD_NETWORK_NAME).";
            case 0xC00000BEu: return "네트워크 경로를 찾을 수 없습니다 (STATUS_BAD_NETWORK_PATH).";
            case 0xC05D0003u: return "SMB 서명을 맞출 수 없습니다 (STATUS_SMB_NO_SIGNING_ALGORITHM_OVERLAP). 가장 흔한 원인: 입력한 계정이 상대 PC에 없어서 '게스트'로 처리되었는데, 이 PC가 서명을 요구하는 경우입니다. 이 코드는 계정/비밀번호 문제가 아니라 '게스트 세션은 서명할 수 없다'는 결과입니다.";
            case 0xC05D0001u: return "상대가 클러스터 방언(SMB 3.x 클러스터 기능)을 지원하지 않는 공유입니다 (STATUS_SMB_BAD_CLUSTER_DIALECT).";
            case 0xC000A000u: return "서명이 올바르지 않습니다 (STATUS_INVALID_SIGNATURE). 상대가 NAS 등 서명을 지원하지 않는 장치일 수 있습니다.";
            default: return null;
        }
    }

    // STATUS_SMB_NO_SIGNING_ALGORITHM_OVERLAP: 게스트로 처리된 세션에 서명이 요구된 경우
    public static bool IsGuestSignClass(uint st) { return st == 0xC05D0003u; }
}

/// <summary>계정 이름에 도메인/PC 이름이 없으면 'PC이름\계정' 형식으로 붙인다.</summary>
internal static class AccountName
{
    public static string Qualify(string user, string machine)
    {
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(machine)) return user;
        if (user.IndexOf('\\') >= 0 || user.IndexOf('@') >= 0) return user;
        return machine + "\\" + user;
    }
}

/// <summary>USB 장치 고유 번호 읽기 및 코드화</summary>
internal static class UsbId
{
    /// <summary>
    /// Keeps what follows the last '\', drops a trailing '&amp;' plus digits, and rejects a result
    /// that is empty or still contains '&amp;'. Example: 'USBSTOR\DISK&amp;VEN_X\ABC123&amp;0'
    /// gives 'ABC123'.
    /// </summary>
    public static string SerialFromPnp(string pnp)
    {
        if (string.IsNullOrEmpty(pnp)) return null;
        string s = pnp.Substring(pnp.LastIndexOf('\\') + 1).Trim();
        s = Regex.Replace(s, @"&\d+$", "");
        return s.Length == 0 || s.IndexOf('&') >= 0 ? null : s.ToUpperInvariant();
    }

    /// <summary>
    /// A serial counts as weak if it is shorter than 8 characters, has at most 3 distinct
    /// characters, or matches one of the listed counting or repeated prefixes.
    /// </summary>
    public static bool IsWeak(string s)
    {
        if (string.IsNullOrEmpty(s) || s.Length < 8) return true;
        if (s.Distinct().Count() <= 3) return true;
        string u = s.ToUpperInvariant();
        return u.StartsWith("0000000") || u == "1234567890ABCDEF" || u.StartsWith("123456789") || u.StartsWith("AAAAAAAA");
    }

    public static string Code(string serial)
    {
        // Feeds a fixed prefix plus the uppercased serial to P256.Sha and Base32-encodes the first
        // 10 bytes of the result, giving 16 characters.
        return Lic.Base32(P256.Sha(Encoding.UTF8.GetBytes("ShareMedicUSB|" + serial.ToUpperInvariant())), 10);
    }

    public static string Pretty(string code)
    {
        // Null or any length other than 16 is returned unchanged.
        return code == null || code.Length != 16 ? code : code.Substring(0, 4) + "-" + code.Substring(4, 4) + "-" + code.Substring(8, 4) + "-" + code.Substring(12, 4);
    }

    public static bool TryRead(string drive, out string serial, out string model, out string err)
    {
        serial = model = null; err = null;
        try
        {
            // Accepts 'E', 'E:' or 'E:\'; anything else, such as a network path, is rejected
            // before any WMI query runs.
            string d = (drive ?? "").TrimEnd('\\');
            if (d.Length == 1) d += ":";
            if (d.Length != 2 || d[1] != ':' || !char.IsLetter(d[0])) { err = "드라이브 문자를 확인할 수 없습니다 (네트워크 경로에서는 사용할 수 없습니다)"; return false; }
            bool sawNonUsb = false;
            // The first USB disk reached decides the result; non-USB disks are skipped but
            // remembered for the error message.
            using (System.Management.ManagementObjectSearcher part = new System.Management.ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + d + "'} WHERE AssocClass = Win32_LogicalDiskToPartition"))
            foreach (System.Management.ManagementObject p in part.Get())
            using (System.Management.ManagementObjectSearcher disk = new System.Management.ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + p["DeviceID"] + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition"))
            foreach (System.Management.ManagementObject dv in disk.Get())
            {
                model = Convert.ToString(dv["Model"]);
                if (!string.Equals(Convert.ToString(dv["InterfaceType"]), "USB", StringComparison.OrdinalIgnoreCase))
                { sawNonUsb = true; continue; }
                // The PnP device id is tried first; SerialNumber is the fallback, and it is used
                // only when it has at least 8 characters.
                serial = SerialFromPnp(Convert.ToString(dv["PNPDeviceID"]));
                if (serial == null) { string sn = (Convert.ToString(dv["SerialNumber"]) ?? "").Trim(); if (sn.Length >= 8) serial = sn.ToUpperInvariant(); }
                if (serial == null) { err = "이 USB는 고유 번호를 제공하지 않습니다. 다른 USB를 사용하세요."; return false; }
                // The serial is cleared before returning false, so callers never receive a weak
                // value.
                if (IsWeak(serial)) { err = "이 USB의 고유 번호가 너무 단순합니다(저가 제품). 다른 USB를 사용하세요."; serial = null; return false; }
                return true;
            }
            // Reached when no USB disk was found; the message depends on whether any non-USB disk
            // was seen.
            err = sawNonUsb ? "USB 장치가 아닙니다 (내장 디스크 등)." : "드라이브 정보를 찾지 못했습니다.";
        }
        catch (Exception e) { err = "USB 정보를 읽지 못했습니다: " + e.Message; }
        return false;
    }
}
