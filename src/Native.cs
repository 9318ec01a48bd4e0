/*
 * The Win32 functions the program calls directly, and the thin wrappers its callers use: share
 * connections (mpr: WNetAddConnection2W, WNetCancelConnection2W, WNetGetLastErrorW), local accounts
 * (netapi32: NetUserGetInfo, NetUserAdd, NetUserSetInfo, NetUserModalsGet), the blank-password logon
 * probe and saved credentials (advapi32: LogonUserW, CredEnumerateW, CredDeleteW, CredFree), and ARP
 * (iphlpapi: SendARP). The int wrappers return the Win32 / NERR code as Windows gave it (0 = success),
 * so the caller can explain it with SmbCodeText; nothing here catches, so a missing DLL reaches the
 * caller as DllNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Windows API 직접 호출 (공유 접속, 로컬 계정, 저장된 자격 증명, ARP).
/// </summary>
static class Native
{
    const int RESOURCETYPE_ANY = 0;
    const int ERROR_EXTENDED_ERROR = 1208;
    const int ERROR_NOT_FOUND = 1168;
    const int NERR_UserExists = 2224;
    const int LOGON32_LOGON_NETWORK = 3;
    const int LOGON32_PROVIDER_DEFAULT = 0;
    const int USER_PRIV_USER = 1;
    const uint UF_SCRIPT = 0x0001;
    const uint UF_NORMAL_ACCOUNT = 0x0200;
    const uint UF_DONT_EXPIRE_PASSWD = 0x10000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    class NETRESOURCE
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        public string lpLocalName;
        public string lpRemoteName;
        public string lpComment;
        public string lpProvider;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct USER_INFO_1
    {
        public string usri1_name;
        public string usri1_password;
        public int usri1_password_age;
        public int usri1_priv;
        public string usri1_home_dir;
        public string usri1_comment;
        public uint usri1_flags;
        public string usri1_script_path;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct USER_INFO_1003 { public string usri1003_password; }

    [StructLayout(LayoutKind.Sequential)]
    struct USER_INFO_1008 { public uint usri1008_flags; }

    [StructLayout(LayoutKind.Sequential)]
    struct USER_MODALS_INFO_3
    {
        public int usrmod3_lockout_duration;
        public int usrmod3_lockout_observation_window;
        public int usrmod3_lockout_threshold;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CREDENTIAL
    {
        public int Flags;
        public uint Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    static extern int WNetAddConnection2W(NETRESOURCE netResource, string password, string userName, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    static extern int WNetCancelConnection2W(string name, int flags, bool force);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    static extern int WNetGetLastErrorW(out int error, StringBuilder errorBuf, int errorBufSize, StringBuilder nameBuf, int nameBufSize);

    [DllImport("iphlpapi.dll")]
    static extern int SendARP(uint destIp, uint srcIp, byte[] macAddr, ref int macAddrLen);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool LogonUserW(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredEnumerateW(string filter, int flags, out int count, out IntPtr credentials);

    [DllImport("advapi32.dll")]
    static extern void CredFree(IntPtr buffer);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CredDeleteW(string target, uint type, int flags);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    static extern int NetUserGetInfo(string server, string user, int level, out IntPtr buf);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    static extern int NetUserAdd(string server, int level, ref USER_INFO_1 buf, out int parmErr);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    static extern int NetUserSetInfo(string server, string user, int level, ref USER_INFO_1003 buf, out int parmErr);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    static extern int NetUserSetInfo(string server, string user, int level, ref USER_INFO_1008 buf, out int parmErr);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    static extern int NetUserModalsGet(string server, int level, out IntPtr buf);

    [DllImport("netapi32.dll")]
    static extern int NetApiBufferFree(IntPtr buf);

    /// <summary>
    /// 공유(\\PC\공유 또는 \\PC\IPC$)에 접속한다. user/pass 가 null 이면 현재 Windows 계정으로.
    /// 0 이면 성공, 아니면 Win32 오류 코드.
    /// </summary>
    public static int Connect(string unc, string user, string pass, out string detail)
    {
        NETRESOURCE nr = new NETRESOURCE { dwType = RESOURCETYPE_ANY, lpRemoteName = unc };
        int rc = WNetAddConnection2W(nr, pass, user, 0);
        detail = string.Empty;
        // Only ERROR_EXTENDED_ERROR has a provider text; its code (often an NT status such as
        // 0xC05D0003) is appended in hex so NtText.Extract can read it.
        if (rc == ERROR_EXTENDED_ERROR)
        {
            int code;
            StringBuilder text = new StringBuilder(1024);
            StringBuilder provider = new StringBuilder(256);
            if (WNetGetLastErrorW(out code, text, text.Capacity, provider, provider.Capacity) == 0)
                detail = text.ToString().Trim() + (code != 0 ? " (0x" + code.ToString("X8") + ")" : string.Empty);
        }
        return rc;
    }

    /// <summary>접속을 끊는다 (열린 파일이 있어도). 연결이 없으면 아무 일도 하지 않는다.</summary>
    public static void Disconnect(string unc)
    {
        WNetCancelConnection2W(unc, 0, true);
    }

    /// <summary>ARP 로 응답하는 장치가 있는가 (같은 네트워크 대역 안에서만 의미가 있다).</summary>
    public static bool ArpAlive(IPAddress ip)
    {
        byte[] mac = new byte[6];
        int len = mac.Length;
        return SendARP(BitConverter.ToUInt32(ip.GetAddressBytes(), 0), 0, mac, ref len) == 0 && len > 0;
    }

    /// <summary>
    /// 빈 비밀번호로 네트워크 로그온을 시험한다.
    /// 1327 = 빈 암호 계정(거부됨), 1326 = 비밀번호가 있음, 0 = 빈 암호로 로그온됨.
    /// </summary>
    public static int BlankPasswordProbe(string user)
    {
        IntPtr token;
        if (LogonUserW(user, ".", string.Empty, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out token))
        {
            CloseHandle(token);
            return 0;
        }
        return Marshal.GetLastWin32Error();
    }

    /// <summary>자격 증명 관리자에 저장된 항목. 하나도 없으면 빈 목록.</summary>
    public static List<CredInfo> EnumCreds()
    {
        List<CredInfo> list = new List<CredInfo>();
        int count;
        IntPtr items;
        if (!CredEnumerateW(null, 0, out count, out items))
        {
            int err = Marshal.GetLastWin32Error();
            if (err == ERROR_NOT_FOUND) return list;
            throw new Win32Exception(err);
        }
        try
        {
            for (int i = 0; i < count; i++)
            {
                CREDENTIAL c = (CREDENTIAL)Marshal.PtrToStructure(Marshal.ReadIntPtr(items, i * IntPtr.Size), typeof(CREDENTIAL));
                list.Add(new CredInfo { Target = Marshal.PtrToStringUni(c.TargetName), Type = c.Type, User = Marshal.PtrToStringUni(c.UserName) });
            }
        }
        finally { CredFree(items); }
        return list;
    }

    /// <summary>이 PC 에 그 이름의 로컬 계정이 있는가.</summary>
    public static bool UserExists(string name)
    {
        IntPtr buf;
        int rc = NetUserGetInfo(null, name, 0, out buf);
        if (buf != IntPtr.Zero) NetApiBufferFree(buf);
        return rc == 0;
    }

    /// <summary>
    /// 로컬 계정을 만든다 (비밀번호 만료 없음). 이미 있으면 비밀번호만 바꾼다 (created = false).
    /// 2245 = 암호 정책, 5 = 관리자 권한 필요.
    /// </summary>
    public static int EnsureLocalUser(string name, string password, out bool created)
    {
        USER_INFO_1 ui = new USER_INFO_1
        {
            usri1_name = name,
            usri1_password = password,
            usri1_priv = USER_PRIV_USER,
            usri1_flags = UF_SCRIPT | UF_NORMAL_ACCOUNT | UF_DONT_EXPIRE_PASSWD
        };
        int parmErr;
        int rc = NetUserAdd(null, 1, ref ui, out parmErr);
        created = rc == 0;
        if (rc == NERR_UserExists) rc = SetUserPassword(name, password);
        return rc;
    }

    /// <summary>계정 플래그(UF_*)를 통째로 바꾼다.</summary>
    public static int SetUserFlags(string name, uint flags)
    {
        USER_INFO_1008 ui = new USER_INFO_1008 { usri1008_flags = flags };
        int parmErr;
        return NetUserSetInfo(null, name, 1008, ref ui, out parmErr);
    }

    /// <summary>계정의 비밀번호를 바꾼다. 2245 = 암호 정책에 맞지 않음.</summary>
    public static int SetUserPassword(string name, string password)
    {
        USER_INFO_1003 ui = new USER_INFO_1003 { usri1003_password = password };
        int parmErr;
        return NetUserSetInfo(null, name, 1003, ref ui, out parmErr);
    }

    /// <summary>계정 잠금 임계값 (잘못된 로그온 몇 번에 잠기는지). 0 = 잠그지 않음, -1 = 읽지 못함.</summary>
    public static int LockoutThreshold()
    {
        IntPtr buf;
        if (NetUserModalsGet(null, 3, out buf) != 0) return -1;
        try { return ((USER_MODALS_INFO_3)Marshal.PtrToStructure(buf, typeof(USER_MODALS_INFO_3))).usrmod3_lockout_threshold; }
        finally { NetApiBufferFree(buf); }
    }
}
