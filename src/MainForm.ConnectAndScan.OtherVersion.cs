/*
 * Turns SMB connection results into plain guidance and runs the connect, share-code and
 * network-scan actions of the form. ConnectEasy probes TCP port 445, tries an IPC$ connection with
 * one or two spellings of the account, and on success stores credentials and opens Explorer. On
 * failure it passes the last return code and detail to ExplainRc, whose colored lines go out
 * through SetStatus. CopyShareCode, CopyShareInfo and UpdateShareInfo all read lastShare and only
 * report a missing share until it is set, while ImportShareCode fills the connect boxes from a
 * decoded code. ScanNetwork fills scanHosts using worker threads; FillHosts renders that list and
 * CurrentHost searches it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal partial class MainForm : Form
{
    // ============================================================
    // Explain a connect-test result in plain words
    // ============================================================
    List<KeyValuePair<string, Color>> ExplainRc(int rc, string detail, bool hadUser)
    {
        // Lines come back in display order, each text paired with its color; every case adds one
        // Firebrick headline first and then DimGray hint lines.
        List<KeyValuePair<string, Color>> r = new List<KeyValuePair<string, Color>>();
        Action<string, Color> add = (t, c) => r.Add(new KeyValuePair<string, Color>(t, c));
        Color bad = Color.Firebrick, info = Color.DimGray;

        // Stacked case labels let several return codes share one explanation; any code not listed
        // falls to default, which still yields a headline and one hint.
        switch (rc)
        {
            case 1327:
                add("✖ 계정 제한(1327): 접속에 쓰인 계정이 '비밀번호 없는 계정'으로 처리되어 막혔습니다.", bad);
                add("   → 탐색기는 입력창을 띄우기 전에 '접속하는 PC의 로그인 계정'으로 먼저 자동 로그인합니다. 공유 제공 PC에 같은 이름의 비밀번호 없는 계정이 있으면 이 오류가 납니다. (공유 계정에 비밀번호를 줘도 같습니다)", info);
                add("   → 계정 칸에 공유 전용 계정(상대PC이름\\ShareUser)과 비밀번호를 입력하고 [연결하기]를 누르세요. (계정을 먼저 저장합니다)", info);
                add("   → 공유 제공 PC에서 [공유 접속 진단 (이 PC)]를 실행하면 원인 계정을 알려주고 비밀번호를 설정할 수 있습니다.", info);
                break;

            case 1326: case 86:
                add("✖ 계정 또는 비밀번호가 맞지 않습니다.", bad);
                add("   → 입력한 계정은 '공유를 만든 PC'의 공유 계정(예: ShareUser)이어야 합니다. 이 PC의 Windows 계정이 아닙니다.", info);
                add("   → 공유 PC의 [최근 만든 공유]에서 계정을 확인하거나, 공유 PC에서 [접속 코드 복사]로 보낸 코드를 [접속 코드 붙여넣기]로 넣으면 자동으로 채워집니다.", info);
                add("   → 비밀번호는 대소문자까지 확인하세요. 상대 PC에 그 계정이 없으면 상대 PC에서 [공유 폴더 만들기]를 먼저 실행하세요.", info);
                break;

            // Only this case reads hadUser: with an account typed, the hint says that account was
            // refused too; without one, it asks for an account and password.
            case 5: case 1272:
                add("✖ 인증이 필요합니다 (비밀번호 없는 게스트 접속은 Windows가 차단).", bad);
                add(hadUser ? "   → 입력한 계정으로도 거부됐습니다. 상대 PC에서 [공유 폴더 만들기]로 만든 계정/비밀번호인지 확인하세요." : "   → 계정과 비밀번호를 입력하고 다시 [연결하기]를 누르세요. 상대 PC에 계정이 없으면 상대 PC에서 [공유 폴더 만들기](비밀번호 방식)를 먼저 실행하세요.", info);
                break;

            // The headline appends SmbCodeText(rc), so each of these six codes keeps its own
            // wording under one shared hint.
            case 1328: case 1329: case 1330: case 1331: case 1385: case 1909:
                add("✖ 계정 상태/정책 때문에 로그인할 수 없습니다: " + SmbCodeText(rc), bad);
                add("   → 상대 PC에서 해당 계정(사용 설정, 잠금, 만료)과 보안 정책을 확인하세요. ShareMedic으로 만든 전용 계정을 쓰는 것이 가장 쉽습니다.", info);
                break;

            case 1219:
                add("✖ 같은 PC에 다른 계정으로 이미 연결되어 있습니다.", bad);
                add("   → [고급 설정 > 도구] > [저장된 연결/자격 증명 정리] 후 다시 시도하세요.", info);
                break;

            case 67:
                add("✖ 상대 PC에는 닿았지만 '이름'(공유)을 찾지 못합니다. (0x80070043)", bad);
                add("   → 상대 PC에서 공유를 만들었는지 확인하세요. [상대 PC 설정 안내]에 필요한 설정이 나옵니다.", info);
                add("   → 이 PC 문제일 수도 있습니다: [문제 해결]의 0x80070043 안내 > [이 PC의 연결 설정 복구 적용]", info);
                break;

            case 53: case 1231:
                add("✖ 상대 PC에 접속할 수 없습니다. (0x80070035)", bad);
                add("   → 상대 PC가 켜져 있는지, 같은 공유기인지, 상대 PC의 방화벽·공용 네트워크 설정을 확인하세요.", info);
                break;

            case 1203:
                add("✖ 이 PC의 네트워크 공급자(Workstation) 설정에 문제가 있습니다.", bad);
                add("   → [문제 해결]의 0x80070043 안내 > [이 PC의 연결 설정 복구 적용] 후 재부팅하세요.", info);
                break;

            // The switch body is one scope, so st and stDesc declared here cannot be reused as
            // names in another case. The status code is pulled out of the detail text. When none
            // is found, only the headline and the blank-password hint are added. When one is found
            // outside the guest-sign class, its description comes between the headline and that
            // hint.
            case 1208:
                uint? st = NtText.Extract(detail);
                string stDesc = st.HasValue ? NtText.Describe(st.Value) : null;
                // A null or empty detail is shown as a placeholder instead of leaving nothing
                // after the colon.
                add("✖ 상세 원인이 따로 있는 오류입니다: " + (detail == null || detail.Length == 0 ? "(상세 정보 없음)" : detail), bad);
                if (stDesc != null) add("   → " + stDesc, info);
                if (st.HasValue && NtText.IsGuestSignClass(st.Value))
                {
                    add("   → 먼저 계정 이름을 확인하세요: 입력한 계정이 상대 PC에 없으면 '게스트'로 처리되어 이 오류가 납니다. 공유 PC의 [최근 만든 공유]에서 계정을 확인하거나 [접속 코드 붙여넣기]를 쓰세요.", info);
                    add("   → 계정이 맞는데도 같으면 [윈도우 업데이트 후 공유가 안 될 때 → 자동 복구]를 실행하세요.", info);
                }
                else add("   → 흔한 원인은 비밀번호 없는 계정으로 접속하는 것입니다. 비밀번호 있는 계정을 입력해 다시 시도하세요.", info);
                break;

            default:
                add("✖ " + SmbCodeText(rc), bad);
                add("   → [연결 점검(상세)]를 눌러 자세한 진단을 확인하세요.", info);
                break;
        }
        return r;
    }

    // ============================================================
    // Connect (guided)
    // ============================================================
    void ConnectEasy(string target, string user, string pass, string share, string machine)
    {
        string host = target.Split('\\')[0];
        // Trimming backslashes means a target such as host\Photos\ still yields Photos.
        if (share.Length == 0 && target.IndexOf('\\') >= 0)
            share = target.Substring(target.IndexOf('\\') + 1).Trim('\\');

        Log("──── 연결하기: " + host + (share.Length > 0 ? "\\" + share : string.Empty) + " ────", Color.Navy);
        SetStatus("연결 중... " + host, Color.DimGray, true);

        // Port 445 is probed with a 3000 ms timeout before any credentials are used. On failure,
        // lastTest records code 53 with P445 false, and the method returns without calling
        // ExplainRc, so the three lines here are the only explanation shown.
        if (!TcpOpen(host, 445, 3000))
        {
            lastTest = new TestSummary { Host = host, Rc = 53, P445 = false };
            SetStatus("✖ 상대 PC의 공유 포트(445)에 연결할 수 없습니다.", Color.Firebrick, true);
            SetStatus("   상대 PC가 꺼져 있거나, 같은 공유기가 아니거나, 상대 PC의 공유가 꺼져 있습니다 (방화벽·Server 서비스·공용 네트워크).", Color.Firebrick, false);
            SetStatus("   → [상대 PC 설정 안내]를 확인하거나, 상대 PC에서 ShareMedic [공유 폴더 만들기]를 실행하세요.", Color.DimGray, false);
            return;
        }

        // attempts holds the account spellings to try, in order. A typed account is first passed
        // through AccountName.Qualify with the machine name; if that changes the text, the raw
        // entry is tried second. With no account typed there is a single empty entry, which makes
        // Connect receive a null user and password.
        List<string> attempts = new List<string>();
        if (user.Length > 0)
        {
            string q = AccountName.Qualify(user, machine);
            attempts.Add(q);
            if (!string.Equals(q, user, StringComparison.Ordinal)) attempts.Add(user);
            // This is only a warning; the attempt still goes ahead with the empty password.
            if (pass.Length == 0) SetStatus("※ 비밀번호가 비어 있습니다. 비밀번호 없는 계정은 Windows가 네트워크 접속을 막습니다.", Color.DarkOrange, false);
        }
        else attempts.Add(string.Empty);

        // Connecting to IPC$ tests whether the host accepts the account without depending on any
        // particular share name existing.
        string ipc = @"\\" + host + @"\IPC$";
        string usedDesc = string.Empty;
        string usedAccount = string.Empty;
        // The -1 never survives, because attempts always holds at least one entry and the loop
        // assigns rc at least once.
        int rc = -1;
        foreach (string a in attempts)
        {
            // Any existing IPC$ connection to the host is dropped first, so each attempt begins
            // without a session left over from the previous spelling or an earlier run.
            Native.Disconnect(ipc);
            rc = Native.Connect(ipc, a.Length > 0 ? a : null, a.Length > 0 ? pass : null, out usedDesc);
            Log("  접속 시험 (" + (a.Length > 0 ? "계정 " + a : "현재 Windows 계정") + "): " + WithDetail(rc, usedDesc), rc == 0 ? Color.ForestGreen : Color.Firebrick);
            // After the loop, usedAccount and usedDesc describe the last attempt made, which on
            // success is the one that worked.
            usedAccount = a;
            if (rc == 0) break;
            // The loop moves to the next spelling only for failures that RepairLogic.AuthProblem
            // accepts, or for 1208 and 5; any other code stops it at once. Example: a 53 on the
            // qualified name ends the loop without trying the raw name.
            if (!RepairLogic.AuthProblem(rc) && rc != 1208 && rc != 5) break; // only retry across variants when denied for account reasons
        }

        if (rc == 0) Native.Disconnect(ipc);

        // lastTest is overwritten on every run that gets past port 445, success or failure, with
        // the last attempt's code and detail.
        lastTest = new TestSummary { Host = host, Rc = rc, Detail = usedDesc, P445 = true };

        if (rc == 0)
        {
            if (usedAccount.Length > 0)
            {
                StoreCred(host, usedAccount, pass);
                int bs = usedAccount.IndexOf('\\');
                // bs > 0 requires text before the backslash, so an account that starts with a
                // backslash is not treated as having a domain part.
                if (bs > 0)
                {
                    string dom = usedAccount.Substring(0, bs);
                    if (dom != "." && !dom.Equals(host, StringComparison.OrdinalIgnoreCase)) StoreCred(dom, usedAccount, pass);
                }
                if (!string.IsNullOrEmpty(machine) && !machine.Equals(host, StringComparison.OrdinalIgnoreCase))
                    StoreCred(machine, usedAccount, pass);
                Log("  접속 계정 저장: 완료 (" + usedAccount + ")", Color.ForestGreen);
            }
            string unc = @"\\" + host + (share.Length > 0 ? "\\" + share : string.Empty);
            Log("  접속 시험 성공 → 탐색기를 엽니다.", Color.ForestGreen);
            SetStatus("✔ 연결되었습니다. 탐색기에서 " + unc + " 를 엽니다.", Color.ForestGreen, true);
            // With no share, the path is just \\host, so an extra hint about entering a share name
            // follows.
            if (share.Length == 0)
                SetStatus("   폴더가 보이지 않으면 '공유 이름'을 입력하고 다시 연결하세요: " + unc + @"\공유이름", Color.DimGray, false);
            try { Process.Start("explorer.exe", unc); }
            catch (Exception ex) { Log("탐색기를 열 수 없습니다: " + ex.Message, Color.Red); }
            return;
        }

        Log("  접속 시험 실패: " + WithDetail(rc, usedDesc), Color.Firebrick);
        // As in the other status blocks, the first SetStatus call passes true and the lines after
        // it pass false; this call starts the failure block with an empty line.
        SetStatus(string.Empty, Color.Black, true);

        if (user.Length > 0)
            SetStatus("시도한 계정: " + string.Join("  /  ", attempts), Color.DimGray, false);

        // hadUser depends only on whether an account was typed, not on which spelling was tried
        // last.
        foreach (KeyValuePair<string, Color> kv in ExplainRc(rc, usedDesc, user.Length > 0))
            SetStatus(kv.Key, kv.Value, false);
    }

    // ============================================================
    // Copy share info
    // ============================================================
    void CopyShareCode()
    {
        // Nothing is copied without a share made in this session, or when ProGate returns false.
        if (lastShare == null) { MessageBox.Show("먼저 [공유 폴더 만들기]로 공유를 만드세요.", "ShareMedic"); return; }
        if (!ProGate("접속 코드 복사", false)) return;
        ShareInfo s = lastShare;
        // The code carries the IP when one was recorded, otherwise the machine name, as the host.
        string host = s.Ip.Length > 0 ? s.Ip : s.Machine;
        // The password goes into the code only for an account share, with the checkbox ticked and
        // a password present. Otherwise null is passed, and the clipboard text adds a note saying
        // so.
        bool inc = s.Account != null && chkIncludePw.Checked && s.Password != null;
        string code = ShareCode.Encode(host, s.Machine, s.Name, s.Account ?? string.Empty, inc ? s.Password : null);
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("[ShareMedic 접속 코드]");
        sb.AppendLine(code);
        sb.AppendLine();
        sb.AppendLine("사용법: 접속하는 PC의 ShareMedic → [접속하기] → [접속 코드 붙여넣기] → [연결하기]");
        if (s.Account != null && !inc)
            sb.AppendLine("※ 비밀번호는 코드에 포함되지 않았습니다. 접속하는 PC에서 따로 입력하세요.");
        sb.AppendLine("(ShareMedic이 없으면 탐색기 주소창에 \\\\" + host + @"\" + s.Name + " 을 입력하고, 사용자 이름 " + (s.Account != null ? s.Machine + "\\" + s.Account : "(공유 PC의 계정)") + " 와 비밀번호를 입력하세요.)");
        try
        {
            // Line endings are first collapsed to \n and then expanded to \r\n, so mixed input
            // ends up uniform. Example: a\r\nb\n becomes a\nb\n, then a\r\nb\r\n.
            Clipboard.SetText(sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n"));
            Log("접속 코드를 클립보드에 복사했습니다. 메신저로 붙여넣어 보내세요." + (s.Account != null && !inc ? " (비밀번호는 포함하지 않았습니다)" : (inc ? " (비밀번호 포함 - 안전하게 전달하세요)" : string.Empty)), Color.SteelBlue);
            lastClipCode = code;
        }
        catch (Exception ex) { Log("복사 실패: " + ex.Message, Color.Red); }
    }
    /// <summary>
    /// Decodes a share code and, on success, overwrites the target, share, account and password
    /// boxes and the picked IP and machine. On a decode failure nothing changes and false is
    /// returned; quiet suppresses the message box.
    /// </summary>
    bool ImportShareCode(string text, bool quiet)
    {
        ShareCodeInfo info;
        if (!ShareCode.Decode(text, out info))
        {
            if (!quiet) MessageBox.Show("접속 코드를 찾지 못했습니다. 'SMC1-' 로 시작하는 코드가 전부 복사되었는지 확인하세요.", "ShareMedic");
            return false;
        }
        txtTarget.Text = info.Ip.Length > 0 ? info.Ip : info.Machine;
        txtShare.Text = info.Share;
        pickedIp = txtTarget.Text;
        pickedMachine = info.Machine;
        lblPick.Text = "접속 코드: " + info.Machine + (info.Share.Length > 0 ? "  ·  공유 '" + info.Share + "'" : string.Empty);
        // The account box gets machine\account when both parts are present. Example: Machine PC1
        // and Account ShareUser give PC1\ShareUser; an empty machine gives ShareUser alone; an
        // empty account leaves the box blank.
        txtUser.Text = info.Account.Length > 0 ? (info.Machine.Length > 0 ? info.Machine + "\\" + info.Account : info.Account) : string.Empty;
        txtPass.Text = info.Password ?? string.Empty;
        SetStatus(info.Password != null ? "✔ 접속 코드를 불러왔습니다. [연결하기]를 누르세요." : "✔ 접속 코드를 불러왔습니다. 비밀번호를 입력하고 [연결하기]를 누르세요.", Color.ForestGreen, true);
        if (info.Password == null) txtPass.Focus();
        return true;
    }

    /// <summary>
    /// The label never shows the stored password, only a reminder of where it came from; a share
    /// without an account shows a generic hint.
    /// </summary>
    void UpdateShareInfo()
    {
        if (lastShare == null) { lblShareInfo.Text = "아직 만든 공유가 없습니다."; return; }
        ShareInfo s = lastShare;
        string url = @"\\" + (s.Ip.Length > 0 ? s.Ip : s.Machine) + @"\" + s.Name;
        lblShareInfo.Text = "주소: " + url + "\n" +
            (s.Account != null ? "사용자: " + s.Machine + @"\" + s.Account + "\n비밀번호: 만들 때 입력한 값" : "계정: 이 PC에 있는 계정 (비밀번호 필요)");
    }

    void CopyShareInfo()
    {
        if (lastShare == null)
        {
            MessageBox.Show("먼저 [공유 폴더 만들기]로 공유를 만드세요.", "ShareMedic");
            return;
        }
        if (!ProGate("접속 정보 복사", false)) return;
        ShareInfo s = lastShare;
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("[ShareMedic 공유 접속 정보]");
        // Both the IP form and the machine-name form of the address are listed; when no IP was
        // recorded, the first form also uses the machine name, so both read the same.
        sb.AppendLine("주소: \\\\" + (s.Ip.Length > 0 ? s.Ip : s.Machine) + "\\" + s.Name + "   (또는 \\\\" + s.Machine + "\\" + s.Name + ")");
        if (s.Account != null)
        {
            sb.AppendLine("사용자 이름: " + s.Machine + "\\" + s.Account);
            sb.AppendLine("비밀번호: " + (chkIncludePw.Checked ? s.Password : "(별도로 알려드립니다)"));
        }
        else
            sb.AppendLine("접속 계정: 이 PC에 있는 계정(비밀번호가 있는 계정)으로 로그인");
        sb.AppendLine();
        sb.AppendLine("접속 방법: 접속하는 PC에서 ShareMedic를 실행 → [접속하기] → 상대 PC 칸에 IP 입력, 계정/비밀번호 입력 → [연결하기]");
        sb.AppendLine("또는 탐색기 주소창에 위 주소를 입력하고 사용자 이름/비밀번호를 입력하세요.");

        try
        {
            Clipboard.SetText(sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n"));
            Log("공유 접속 정보를 클립보드에 복사했습니다. 메신저 등에 붙여넣어 보내세요." + (s.Account != null && !chkIncludePw.Checked ? " (비밀번호는 포함하지 않았습니다)" : string.Empty), Color.SteelBlue);
        }
        catch (Exception ex) { Log("복사 실패: " + ex.Message, Color.Red); }
    }

    // ============================================================
    // Colored RichTextBox render (for setup guide)
    // ============================================================
    void RenderGuideText(RichTextBox box, string text)
    {
        box.Clear();
        // CRLF and LF input are both handled by normalizing to \n before splitting.
        foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
        {
            Color c = Color.Black;
            bool bold = false;
            // The first character of each line picks the style: [ gives bold navy, ✔ green, ✖
            // firebrick, ▶ bold blue, and anything else plain black.
            if (line.StartsWith("[")) { c = Color.Navy; bold = true; }
            else if (line.StartsWith("✔")) c = Color.ForestGreen;
            else if (line.StartsWith("✖")) c = Color.Firebrick;
            else if (line.StartsWith("▶")) { c = Color.FromArgb(0, 90, 180); bold = true; }
            // Moving an empty selection to the end before setting color and font makes them apply
            // to the text appended next.
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;
            box.SelectionColor = c;
            box.SelectionFont = new Font(box.Font, bold ? FontStyle.Bold : FontStyle.Regular);
            box.AppendText(line + "\n");
        }
        box.SelectionStart = 0;
        box.ScrollToCaret();
    }

    HostInfo CurrentHost()
    {
        string ip = txtTarget.Text.Trim().TrimStart('\\').Split('\\')[0];
        if (ip.Length == 0) return null;
        foreach (HostInfo h in scanHosts) if (h.Ip == ip) return h;
        return new HostInfo { Ip = ip };
    }

    // ============================================================
    // Network scan
    // ============================================================
    void ScanNetwork()
    {
        Log("──── 네트워크 PC 찾기 ────", Color.Navy);
        // With no local range, the method logs and returns before scanHosts is touched, so a
        // previous result stays in place.
        List<NetRange> ranges = LocalRanges();
        if (ranges.Count == 0)
        {
            Log("  검색할 네트워크가 없습니다. 이 PC가 공유기(유선/Wi-Fi)에 연결돼 있는지 확인하세요.", Color.Firebrick);
            return;
        }
        List<uint> targets = new List<uint>();
        foreach (NetRange r in ranges)
        {
            Log("  검색 범위: " + r.Text + " (" + (r.Last - r.First + 1u) + "개 주소)", Color.SteelBlue);
            for (uint v = r.First; v <= r.Last; v++) targets.Add(v);
        }

        // The machine's own addresses are marked alive without any probe.
        HashSet<string> selfIps = new HashSet<string>(LocalIps());
        string gw = GatewayOf();
        List<HostInfo> found = new List<HostInfo>();
        object lk = new object();
        // This single-element array is one flag shared by all workers. Once any ARP call throws,
        // every worker switches to the ping and port-445 fallback for the rest of the scan.
        bool[] arpOk = { true };
        // idx starts at -1 because Interlocked.Increment returns the new value, so the first index
        // claimed is 0; done counts finished addresses for the progress label.
        int idx = -1, done = 0;

        Ui(delegate { lblScan.Text = "검색 중... 0/" + targets.Count; });

        ThreadStart ts = delegate
        {
            while (true)
            {
                int i = Interlocked.Increment(ref idx);
                // Each worker claims the next index atomically, so each address is probed by one
                // thread only, and the worker quits once the index passes the end.
                if (i >= targets.Count) break;
                IPAddress addr = FromUInt(targets[i]);
                string ip = addr.ToString();
                try
                {
                    bool isSelf = selfIps.Contains(ip);
                    bool alive = isSelf;
                    if (!alive && arpOk[0])
                    {
                        try { alive = Native.ArpAlive(addr); }
                        catch { arpOk[0] = false; }
                    }
                    // While ARP works, an address it reports as absent is not probed further. The
                    // 600 ms ping or 500 ms port-445 test runs only after ARP has been found
                    // unusable.
                    if (!alive && !arpOk[0]) alive = PingMs(ip, 600) >= 0 || TcpOpen(ip, 445, 500);
                    if (alive)
                    {
                        HostInfo h = new HostInfo { Ip = ip, Measured = true, Alive = true, IsSelf = isSelf, IsGateway = (ip == gw) };
                        // For this machine no network probe runs: Ping is set true, P445 reflects
                        // whether the LanmanServer service is running, and the name is the local
                        // machine name.
                        if (isSelf)
                        {
                            h.Ping = true;
                            h.P445 = ServiceRunning("LanmanServer");
                            h.Name = Environment.MachineName;
                        }
                        else
                        {
                            // Remote hosts get a ping time (negative means no reply), both SMB
                            // ports and a NetBIOS name with workgroup; reverse DNS is used only
                            // when NetBIOS gives no name.
                            h.Rtt = PingMs(ip, 800);
                            h.Ping = h.Rtt >= 0;
                            h.P445 = TcpOpen(ip, 445, 700);
                            h.P139 = TcpOpen(ip, 139, 700);
                            string wg;
                            h.Name = NbName(ip, 800, Oem, out wg);
                            h.Workgroup = wg;
                            if (h.Name == null) h.Name = ReverseDns(ip, 1500);
                        }
                        lock (lk) found.Add(h);
                    }
                }
                catch { }
                Interlocked.Increment(ref done);
            }
        };
        List<Thread> th = new List<Thread>();
        // 96 background threads share the one worker delegate; because they are background
        // threads, they do not keep the process running.
        for (int t = 0; t < 96; t++) { Thread x = new Thread(ts); x.IsBackground = true; x.Start(); th.Add(x); }
        // The calling thread blocks here, polling every 300 ms until all workers end; the label
        // text goes through Ui.
        while (th.Any(tt => tt.IsAlive))
        {
            Thread.Sleep(300);
            int d = done;
            int fc;
            lock (lk) fc = found.Count;
            Ui(delegate { lblScan.Text = "검색 중... " + Math.Min(d, targets.Count) + "/" + targets.Count + "  (발견 " + fc + "대)"; });
        }

        lock (lk) scanHosts = found.OrderBy(x => ToUInt(IPAddress.Parse(x.Ip))).ToList();
        if (!arpOk[0])
            Log("  (이 PC에서 ARP 검색을 쓸 수 없어 ping/포트 방식으로 대신 검색했습니다. 방화벽이 켜진 PC는 빠질 수 있습니다.)", Color.DarkOrange);
        Log("  검색 완료: " + scanHosts.Count + "대 발견 (초록색 = SMB 공유 가능). 목록에서 PC를 선택하세요.", Color.ForestGreen);
    }

    void FillHosts()
    {
        lvHosts.Items.Clear();
        foreach (HostInfo h in scanHosts)
        {
            string nm = string.IsNullOrEmpty(h.Name) ? "(이름 모름)" : h.Name;
            if (!string.IsNullOrEmpty(h.Workgroup) && !h.IsSelf) nm += "  [" + h.Workgroup + "]";
            // The note takes the first match in this order: this PC, gateway, SMB open, ping
            // answered, then neither.
            string note = h.IsSelf ? "이 PC" : (h.IsGateway ? "공유기/게이트웨이" : (h.P445 ? "SMB 사용 가능" : (h.Ping ? "SMB 닫힘 (공유 꺼짐?)" : "ping 차단 · SMB 닫힘")));
            ListViewItem it = new ListViewItem(h.Ip);
            it.Tag = h;
            it.SubItems.Add(nm);
            it.SubItems.Add(h.Ping ? "O" : "X");
            it.SubItems.Add(h.P445 ? "열림" : "닫힘");
            it.SubItems.Add(note);
            // Color follows a similar priority: this PC gray, port 445 open green, everything else
            // black.
            if (h.IsSelf) it.ForeColor = Color.Gray;
            else if (h.P445) it.ForeColor = Color.ForestGreen;
            else it.ForeColor = Color.Black;
            lvHosts.Items.Add(it);
        }
        lblScan.Text = scanHosts.Count == 0 ? "발견된 기기가 없습니다. 같은 공유기에 연결돼 있는지 확인하세요." :
            ("발견: " + scanHosts.Count + "대  (초록색 = SMB 공유 가능) - PC를 선택하세요.");
    }
}
