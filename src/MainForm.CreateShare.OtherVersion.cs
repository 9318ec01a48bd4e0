using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;

internal partial class MainForm : Form
{
    private class ProcResult { public int Code; public string Output; }
    private class NetRange { public uint First; public uint Last; public int Prefix; public string Text; }
    private class RepairStep
    {
        public string Id;
        public string Title;
        public string Risk;
        public Action Apply;
        public bool Activates;
        public bool Reboot;
    }

    // Creates a shared folder: if a password is used, creates a dedicated
    // share account with that password, grants both NTFS+share permissions,
    // adds the account to Users, and hides the account from the login screen.
    // Without a password the share is opened to Everyone. setup = also run the
    // required repair steps.
    private void CreateShare(string folder, string name, bool write, bool setup, bool usePw, string acct, string pw)
    {
        Backup();
        Log("──── 공유 폴더 만들기 ────", Color.Navy);
        string net = Path.Combine(Sys32, "net.exe");
        // Built-in groups resolved from their SIDs so localized names work.
        string admin = AccountOf("S-1-5-32-544") ?? "Administrators";
        string users = AccountOf("S-1-5-32-545") ?? "Users";
        string everyone = AccountOf("S-1-1-0") ?? "Everyone";
        if (usePw)
        {
            Log("  1) 공유 전용 계정 준비: " + acct);
            bool created;
            int rc = Native.EnsureLocalUser(acct, pw, out created);
            if (rc != 0)
            {
                string why = rc == 2245 ? "비밀번호가 Windows 암호 정책(최소 길이/복잡도)에 맞지 않습니다. 더 길고 복잡한 비밀번호로 다시 시도하세요." :
                             rc == 5 ? "관리자 권한이 필요합니다." : SmbCodeText(rc);
                Log("  ✖ 계정 생성/변경 실패 (코드 " + rc + "): " + why, Color.Red);
                return;
            }
            Log(created ? "  ✔ 계정 생성 완료 (비밀번호 만료 없음)" : "  ✔ 기존 계정의 비밀번호 변경 완료",
                Color.ForestGreen);
            // passwordreq:yes (require password) + never expire: prevents 1327.
            // logonpasswordchg:no -> no forced password change at next logon.
            RunProc(net, "user " + Q(acct) + " /active:yes /expires:never /passwordreq:yes /logonpasswordchg:no", true);
            // Normal account whose password never expires.
            int flagRc = Native.SetUserFlags(acct, 0x10201u);
            Log("  ✔ 계정 상태 확인: 사용함 · 만료 없음 · 다음 로그인 때 비밀번호 변경 없음" + (flagRc == 0 ? "" : " (플래그 설정 코드 " + flagRc + ")"),
                Color.ForestGreen);
            RunProc(net, "localgroup " + Q(users) + " " + Q(acct) + " /add", true);

            try
            {
                SetDword(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\SpecialAccounts\UserList",
                    acct, 0);
                Log("  ✔ Windows 로그인 화면에서 계정 숨김");
            }
            catch (Exception ex)
            {
                Log("  (로그인 화면 숨김 실패: " + ex.Message + ")", Color.DarkOrange);
            }

            // Switch the sharing model from guest-only to local account authentication.
            int lsaf = GetRegInt(@"SYSTEM\CurrentControlSet\Control\Lsa", "forceguest") ?? 0;
            if (lsaf == 1)
            {
                SetDword(@"SYSTEM\CurrentControlSet\Control\Lsa", "forceguest", 0);
                needReboot = true;
                Log("  ✔ 공유 보안 모델을 '게스트만'에서 '로컬 계정 인증'으로 변경 (재부팅 필요)", Color.ForestGreen);
            }
        }

        Log("  2) 폴더 권한 설정 (" + (usePw ? acct : "Everyone") + " " + (write ? "수정" : "읽기") + ")");
        // Locale-neutral SID so this works in any language.
        ProcResult ic = RunProc(Path.Combine(Sys32, "icacls.exe"),
            Q(folder) + " /grant " + (usePw ? Q(acct) : "*S-1-1-0") + ":(OI)(CI)" + (write ? "M" : "RX"));
        if (ic.Code != 0)
            Log("  NTFS 권한 설정에 실패했습니다. (공유 권한만 적용됩니다)", Color.DarkOrange);

        if (ShareExists(name))
            RunProc(net, "share " + Q(name) + " /delete /y", true);

        // With a password the share account plus Administrators are granted;
        // without one, Everyone is granted.
        string acl = write ? "CHANGE" : "READ";
        string shareSpec = usePw
            ? " \"/GRANT:" + acct + "," + acl + "\" \"/GRANT:" + admin + ",FULL\""
            : " \"/GRANT:" + everyone + "," + acl + "\"";
        Log("  3) 공유 생성");
        ProcResult sr = RunProc(net, "share " + Q(name) + "=" + Q(folder) + shareSpec +
            " /REMARK:\"ShareMedic\"");
        if (sr.Code != 0)
        {
            Log("  ✖ 공유 생성 실패 - 위 메시지를 확인하세요.", Color.Red);
            return;
        }
        Log("  ✔ 공유 생성 완료: \\\\" + Environment.MachineName + "\\" + name, Color.ForestGreen);
        List<string> ips0 = LocalIps();
        lastShare = new ShareInfo {
            Name = name,
            Account = usePw ? acct : null,
            Password = usePw ? pw : null,
            Ip = ips0.Count > 0 ? ips0[0] : "",
            Machine = Environment.MachineName
        };
        Ui(new Action(UpdateShareInfo));

        if (setup)
        {
            foreach (string id in new string[] { "srvsvc", "firewall", "profile" })
            {
                Log("  4) 필수 설정: " + itemById[id].Name);
                try { itemById[id].Fix(); }
                catch (Exception ex) { Log("    오류: " + ex.Message, Color.Red); }
            }
        }

        // For password shares, immediately self-test the given account/password
        // over the same network path as the client, so a duplicate-address or
        // local-credential problem appears here instead of later on another PC.
        bool selfOk = false;
        if (usePw)
        {
            Log("  5) 접속 시험 (이 PC에서 그 계정/비밀번호로 직접 접속해 봅니다)");
            string unc = "\\\\127.0.0.1\\" + name;
            string detail;
            int rc = Native.Connect(unc, Environment.MachineName + "\\" + acct, pw, out detail);
            if (rc == 0)
            {
                selfOk = true;
                Native.Disconnect(unc);
                Log("  ✔ 검증 성공: 계정/비밀번호로 공유에 접속됩니다.", Color.ForestGreen);
            }
            else
            {
                Log("  ✖ 검증 실패: " + WithDetail(rc, detail) +
                    (rc == 1326 ? "  (비밀번호/계정 확인 또는 재부팅 후 재시도)" : ""), Color.Red);
            }
        }

        List<string> ips = LocalIps();
        string ip = ips.Count > 0 ? ips[0] : "(IP 확인 필요)";
        Log("  ─ 다른 PC에서 접속하는 방법 ─", Color.Navy);
        Log("    주소: \\\\" + ip + "\\" + name + "   (또는 \\\\" + Environment.MachineName + "\\" + name + ")", Color.SteelBlue);
        if (usePw)
        {
            Log("    사용자 이름: " + Environment.MachineName + "\\" + acct + "     비밀번호: 방금 입력한 비밀번호", Color.SteelBlue);
            Log("    (상대 PC의 ShareMedic [접속하기]에서 위 정보를 넣고 [연결하기]를 누르면 한 번에 연결됩니다)", Color.SteelBlue);
            Log("    ShareMedic이 없는 PC에는 [공유하기]의 [접속 파일(.bat)]을 만들어 보내세요. 더블클릭만 하면 열립니다.", Color.SteelBlue);
            if (!selfOk)
                Log("    ※ 접속 시험이 실패했으므로, 먼저 이 PC를 재부팅한 뒤 다시 접속해 보세요.", Color.DarkOrange);
            Log("    ※ 접속하는 PC의 탐색기는 기본으로 그 PC의 로그인 계정을 먼저 씁니다. 그 계정에 비밀번호가 없으면 '계정 제한' 오류가 나므로,", Color.SteelBlue);
            Log("       접속하는 PC의 ShareMedic [접속하기]에서 위 계정/비밀번호를 입력하고 [연결하기]를 누르면 계정을 먼저 저장한 뒤 엽니다.", Color.SteelBlue);
        }
        else
            Log("    ※ 접속하는 PC에서 이 PC에 있는 계정(이름/비밀번호가 같은 계정)으로 로그인해야 합니다. 비밀번호 없는 계정은 차단됩니다.", Color.SteelBlue);

        // Disclose the account problem right when assigning a share
        try
        {
            DiagData dd = new DiagData();
            CollectAccounts(dd);
            List<string> blank = DiagLogic.BlankAccounts(dd);
            if (blank.Count > 0)
            {
                Log("  ⚠ 이 PC에 비밀번호 없는 계정이 있습니다: " + string.Join(", ", blank), Color.DarkOrange);
                Log("    다른 PC가 같은 이름의 계정으로 자동 접속하면 '계정 제한(1327)' 오류가 납니다 (공유 계정에 비밀번호를 줘도 같습니다).", Color.DarkOrange);
                Log("    해결: [접속 파일(.bat)]을 쓰거나, [공유 접속 진단 (이 PC)]에서 비밀번호를 설정하세요.", Color.DarkOrange);
            }
        }
        catch { }

        DoDiagnose();
    }
}
