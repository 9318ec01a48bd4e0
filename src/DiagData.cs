/*
 * Plain data holders for the environment check: a DiagAcct for each account and a DiagData for
 * machine-wide sharing, firewall and account results.
 */
using System.Collections.Generic;
using System.Management;
using System.ServiceProcess;
using System.Windows.Forms;

// 환경 점검 결과(계정·공유·방화벽 등)를 담는 자료.

class DiagAcct {
    public string Name;
    public bool Disabled, Locked, IsGuest, IsBuiltin;
    public bool PwRequired = true;
    public int Probe = -99;
}

class DiagData {
    public bool ServerRunning, GuestEnabled, ProbesSkipped;
    /// <summary>
    /// Nullable, so a setting that was never read stays distinct from any value that was read.
    /// </summary>
    public int? LimitBlank, ForceGuest;
    public string Machine = string.Empty, Os = string.Empty, Profile = string.Empty;
    public bool FirewallOk = true, ProfileOk = true;
    public int Lockout = -1;
    public List<DiagAcct> Accts = new List<DiagAcct>();
    public List<string> DenyNet = new List<string>();
    public List<string> Shares = new List<string>();
}
