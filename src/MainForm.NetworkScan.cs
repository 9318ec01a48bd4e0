/*
 * Finds PCs on the local IPv4 ranges, probes each for ping and the SMB ports 445 and 139, and
 * renders colour-coded results and guidance. ScanNetwork asks PublicScan which adapter ranges to
 * scan, then spreads the addresses over 96 threads. It adds extra hosts from the arp.exe cache and
 * stores the sorted result in scanHosts, with the unanswered addresses in scanMissed and the
 * gateway in scanGw. ScanSecondPass rechecks only scanMissed, more slowly, and merges into
 * scanHosts. Every control access goes through Ui. FillHosts redraws the list from scanHosts, and
 * ShowGuide combines one HostInfo with the latest TestSummary into a checklist.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

internal partial class MainForm : Form {
    // ----- 안내 -----
    // 굵은 글씨는 「[」로 시작하는 절 제목 줄과 ▶ 로 시작하는 줄에만 입힌다.
    void RenderGuideText(RichTextBox box, string text) {
        // Clearing first makes each call replace the whole text instead of adding to it.
        box.Clear();
        // Normalising CRLF first keeps a stray '\r' out of each piece before '\n' is appended
        // again; a trailing newline in text yields one extra blank line.
        foreach (string raw in text.Replace("\r\n", "\n").Split('\n')) {
            Color color = Color.Black;
            bool bold = false;
            // Only the first character is tested, so a line with leading spaces always renders
            // black and regular; anything without one of these four prefixes does too.
            if (raw.StartsWith("[")) { color = Color.Navy; bold = true; }
            else if (raw.StartsWith("✔")) { color = Color.ForestGreen; }
            else if (raw.StartsWith("✖")) { color = Color.Firebrick; }
            else if (raw.StartsWith("▶")) { color = Color.FromArgb(0, 90, 180); bold = true; }
            // Putting an empty selection at the end before setting colour and font makes the next
            // AppendText take these attributes, so each line is styled on its own.
            box.SelectionStart = box.TextLength; box.SelectionLength = 0;
            box.SelectionColor = color;
            box.SelectionFont = new Font(box.Font, bold ? FontStyle.Bold : FontStyle.Regular);
            box.AppendText(raw + "\n");
        }
        // Moves the caret back to the start so the box shows the top of the text, not the last
        // line appended.
        box.SelectionStart = 0; box.ScrollToCaret();
    }

    // 지금 칸에 적힌 대상 PC. 칸의 주소가 검색 목록에 없으면 새 항목을 만든다.
    HostInfo CurrentHost() {
        string ip = txtTarget.Text.Trim().TrimStart('\\').Split('\\')[0];
        if (ip.Length == 0) return null;
        // Returning the scan entry lets ShowGuide reuse its measured values; otherwise a new
        // HostInfo is made with only Ip set, and it is not added to scanHosts.
        foreach (HostInfo x in scanHosts) if (x.Ip == ip) return x;
        return new HostInfo { Ip = ip };
    }

    // ===== 스캔 =====
    void ScanNetwork() {
        Log("──── 네트워크 PC 찾기 ────", Color.Navy);
        List<NetRange> ranges = LocalRanges();
        // 어댑터에서 뽑아낸 대역을 로그에 남긴다.
        foreach (string line in lastRangeReport) Log("  [어댑터] " + line, Color.DimGray);
        List<NetRange> liveRanges = new List<NetRange>();
        List<string> publicAllowed = PublicScan.Load(ReadRecentValue("PublicScanAllowed"));
        foreach (NetRange r in ranges) {
            // Each range gets "scan", "refuse" or any other answer, which means ask the user;
            // ranges the user allowed before come in through IsAllowed.
            string decision = PublicScan.Decide(r.First, r.Last, PublicScan.IsAllowed(publicAllowed, r.Text));
            if (decision == "scan") { liveRanges.Add(r); continue; }
            if (decision == "refuse") {
                Log("  ⚠ " + r.Text + " 은(는) 건너뜁니다: 범위가 너무 넓어(" + (r.Last - r.First + 1) + "개 주소) 검색하지 않습니다. 상대 PC의 IP를 직접 입력하세요.", Color.DarkOrange);
                continue;
            }
            // 공인처럼 보이는 주소: 사용자에게 확인. 「아니요」면 그 대역은 건너뜀. 질문은 UI 스레드에서.
            bool ok = false;
            // ok is read right after this call, so the answer is only used correctly if Ui runs
            // the dialog to completion before returning; No is the default button.
            Ui(() => ok = MessageBox.Show(PublicScan.AskText(r.Text, (int)(r.Last - r.First) + 1), "공인 주소 대역 검색",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes);
            if (ok) {
                PublicScan.Allow(publicAllowed, r.Text);
                // Persisting the allow list means the same range is not asked about on later
                // scans.
                WriteRecentValue("PublicScanAllowed", PublicScan.Serialize(publicAllowed));
                Log("  " + r.Text + " 을(를) 검색 대상으로 허용하고 기억했습니다.", Color.SteelBlue);
                liveRanges.Add(r);
            } else {
                Log("  ⚠ " + r.Text + " 은(는) 공인 주소 대역이라 사용자가 검색하지 않기로 했습니다.", Color.DarkOrange);
            }
        }
        // Returning here leaves scanHosts, scanMissed and the list view as the previous scan left
        // them.
        if (liveRanges.Count == 0) {
            Log("  검색할 공유기 내부망이 없습니다. 이 PC가 공유기(유선/Wi-Fi)에 연결돼 있는지 확인하세요.", Color.Firebrick);
            if (ranges.Count > 0)
                Log("  이 PC가 공유기를 거치지 않고 인터넷 업체 망에 직접 연결되어 있을 수 있습니다. 공유할 PC의 IP(예: 192.168.0.x)를 알고 있다면 [상대 PC] 칸에 직접 입력하세요.", Color.DimGray);
            return;
        }
        List<uint> targets = new List<uint>();
        foreach (NetRange r in liveRanges) {
            // The time hint appears only above 300 addresses, e.g. 1022 addresses gives 1022/25 =
            // 40 seconds, and 301 gives 12; it is never below 10.
            Log("  검색 범위: " + r.Text + " (" + (r.Last - r.First + 1) + "개 주소" +
                (r.Last - r.First + 1 > 300 ? ", 약 " + Math.Max(10, (int)((r.Last - r.First + 1) / 25)) + "초 걸립니다" : "") + ")", Color.SteelBlue);
            if (r.Narrowed) Log("  ⚠ " + r.Note, Color.DarkOrange);
            // All live ranges are flattened into one list of numeric addresses that the workers
            // claim by index.
            for (uint u = r.First; u <= r.Last; u++) targets.Add(u);
        }
        // 스캔 결과는 처음에 전부 모은 뒤 목록을 한 번에 채운다 (진행 중 표시 중복 문제 제거)

        // PING + 포트를 직접 두드려 찾는다. 어느 IP 를 쓰는 PC 든 빠지지 않도록 ARP 에만 기대지 않는다.
        HashSet<string> selfIps = new HashSet<string>(LocalIps());
        string gw = GatewayOf();
        List<HostInfo> found = new List<HostInfo>();
        object lk = new object();
        // ARP 검색을 못 쓰는 환경에서만 끄고 PING 방식으로 넘어간다.
        bool[] arpOk = { true };
        // idx starts at -1 so the first Interlocked.Increment yields 0, and each address is
        // claimed by exactly one thread.
        int idx = -1, done = 0;
        // 어떤 단계가 PC 를 찾았는지 센다(1차 검색). 발견이 0대일 때 원인을 좁히는 자료다.
        int[] seenBy = new int[4]; // 0=arp 1=ping 2=포트 3=ARP 를 쓸 수 있었는데도 ARP 로는 못 찾은 것
        Ui(() => { lblScan.Text = "검색 중... 0/" + targets.Count; });
        ThreadStart worker = () => {
            while (true) {
                int i = Interlocked.Increment(ref idx);
                if (i >= targets.Count) break;
                IPAddress a = FromUInt(targets[i]); string ip = a.ToString();
                try {
                    // The PC's own addresses count as alive without any probe.
                    bool self = selfIps.Contains(ip);
                    bool alive = self;
                    bool byArp = false, byPing = false, byTcp = false;
                    if (!alive && arpOk[0]) {
                        try { alive = Native.ArpAlive(a); byArp = alive; } catch { arpOk[0] = false; }
                    }
                    if (!alive) {
                        // Cheap first probes: ping for 500 ms, then port 445 and 139 for 400 ms
                        // each only if ping fails, so a silent address costs about 1.3 s.
                        byPing = PingMs(ip, 500) >= 0; if (!byPing) byTcp = TcpOpen(ip, 445, 400) || TcpOpen(ip, 139, 400);
                        alive = byPing || byTcp;
                        // seenBy[3] counts hosts that ping or a port found while ARP was still
                        // usable.
                        if (alive && arpOk[0]) Interlocked.Increment(ref seenBy[3]);
                    }
                    if (byArp) Interlocked.Increment(ref seenBy[0]);
                    if (byPing) Interlocked.Increment(ref seenBy[1]);
                    if (byTcp) Interlocked.Increment(ref seenBy[2]);
                    if (alive) {
                        // Once a host counts as alive it is measured again with longer timeouts,
                        // even if ARP found it, so Rtt, Ping and the ports reflect a second probe.
                        HostInfo h = new HostInfo { Ip = ip, Measured = true, Alive = true, IsSelf = self, IsGateway = ip == gw };
                        if (self) {
                            h.Ping = true;
                            // For this PC, "port 445 open" is taken from whether the LanmanServer
                            // service runs, not from a socket test.
                            h.P445 = ServiceRunning("LanmanServer");
                            h.Name = Environment.MachineName;
                        } else {
                            h.Rtt = PingMs(ip, 800);
                            h.Ping = h.Rtt >= 0;
                            h.P445 = TcpOpen(ip, 445, 700);
                            h.P139 = TcpOpen(ip, 139, 700);
                            string wg;
                            h.Name = NbName(ip, 800, Oem, out wg);
                            h.Workgroup = wg;
                            // Reverse DNS is only the fallback when NetBIOS gave no name.
                            if (h.Name == null) h.Name = ReverseDns(ip, 1500);
                        }
                        // found is a plain List shared by all workers, so every access to it takes
                        // lk.
                        lock (lk) found.Add(h);
                    }
                } catch { }
                Interlocked.Increment(ref done);
            }
        };
        List<Thread> ts = new List<Thread>();
        // Background threads do not keep the process alive if the form closes during a scan.
        for (int i = 0; i < 96; i++) { Thread th = new Thread(worker); th.IsBackground = true; th.Start(); ts.Add(th); }
        while (ts.Any(t => t.IsAlive)) {
            Thread.Sleep(300);
            // Copying done and the count into locals gives the Ui delegate fixed values for this
            // tick.
            int dd = done; int n; lock (lk) n = found.Count;
            Ui(() => { lblScan.Text = "검색 중... " + Math.Min(dd, targets.Count) + "/" + targets.Count + "  (발견 " + n + "대)"; });
        }

        // Windows ARP 캐시에 보이지만 스캔이 놓친 호스트를 추가한다.
        int arpCacheFound = 0;
        try {
            List<HostInfo> synth = new List<HostInfo>();
            ProcResult ar = RunProc(Path.Combine(Sys32, "arp.exe"), "-a", true, 10);
            foreach (NetRange r in liveRanges) {
                // Parse returns cache entries inside this range, excluding the PC's own addresses;
                // the key is used as the IP.
                foreach (KeyValuePair<string, string> kv in ArpCache.Parse(ar.Output, r.First, r.Last, selfIps)) {
                    bool already;
                    // The check also covers synth, so an address found through two overlapping
                    // ranges is added once.
                    lock (lk) already = found.Any(x => x.Ip == kv.Key) || synth.Any(x => x.Ip == kv.Key);
                    if (already) continue;
                    // These hosts were never pinged, so Rtt is -1 and Ping false; ShowGuide then
                    // reports them as seen only through ARP.
                    synth.Add(new HostInfo { Ip = kv.Key, Measured = true, Alive = true, IsSelf = false,
                        IsGateway = kv.Key == gw, Rtt = -1, Ping = false });
                }
            }
            // ARP 캐시에서만 찾은 후보의 포트·NetBIOS 정보를 채운다. (병렬 스캔이 끝난 뒤 소수만)
            foreach (HostInfo x in synth) {
                try {
                    x.P445 = TcpOpen(x.Ip, 445, 700);
                    x.P139 = TcpOpen(x.Ip, 139, 700);
                    string wg; x.Name = NbName(x.Ip, 800, Oem, out wg); x.Workgroup = wg;
                    if (x.Name == null) x.Name = ReverseDns(x.Ip, 1500);
                } catch { }
                // The host is kept even if its port or name probes throw, with whatever fields
                // were filled.
                lock (lk) found.Add(x);
                arpCacheFound++;
            }
        } catch { /* arp.exe 실패: 조용히 생략 */ }
        if (arpCacheFound > 0) Log("  [ARP 캐시] Windows ARP 캐시에서 응답이 늦었던 PC " + arpCacheFound + "대를 추가로 찾았습니다.", Color.SteelBlue);
        lock (lk) scanHosts = found.OrderBy(x => ToUInt(IPAddress.Parse(x.Ip))).ToList();

        // 응답이 없던(즉, scanHosts에 없는) 주소만 기억해 둔다. 2차 검색(SECOND PASS)은 이 목록만 조사한다.
        HashSet<string> foundIps = new HashSet<string>(scanHosts.Select(x => x.Ip));
        // scanMissed holds every probed address that is neither found nor this PC; ScanSecondPass
        // and bRescan both depend on it.
        scanMissed = targets.Where(tg => { string id = FromUInt(tg).ToString(); return !foundIps.Contains(id) && !selfIps.Contains(id); }).ToList();
        scanGw = gw;
        if (!arpOk[0]) Log("  (이 PC에서 ARP 검색을 쓸 수 없어 ping/포트 방식으로 대신 검색했습니다. 방화벽이 켜진 PC는 빠질 수 있습니다.)", Color.DarkOrange);
        Log("  [검색 방식별 발견] ARP " + seenBy[0] + "대 · ARP 에는 없었지만 ping 으로 찾음 " + seenBy[1] + "대 · ping 도 없었지만 SMB 포트로 찾음 " + seenBy[2] + "대" +
            (seenBy[3] > 0 ? "   ※ ARP 만 썼다면 " + seenBy[3] + "대를 놓쳤을 것입니다." : ""), Color.DimGray);
        Log("  1차 검색 완료: " + scanHosts.Count + "대 발견. 응답이 없던 주소 " + scanMissed.Count + "개.", Color.ForestGreen);
        Ui(FillHosts);
        // With more than 1100 misses the user is told why nothing is retried; an ineligible count
        // at or below 1100 gets no message.
        if (ScanRetry.Eligible(scanMissed.Count)) {
            int others = scanHosts.Count(x => !x.IsSelf);
            bool again = false;
            // The dialog is shown on the UI thread, and again is read only after Ui returns.
            Ui(() => { using (ScanRetryDialog dlg = new ScanRetryDialog(ScanRetry.AskText(scanHosts.Count, others, scanMissed.Count), ScanRetry.Recommend(others))) again = dlg.ShowDialog(this) == DialogResult.OK; });
            // The second pass runs on this thread before ScanFinishLogs, so the final summary
            // counts include hosts it adds.
            if (again) ScanSecondPass();
            else Log("  못 찾은 주소 " + scanMissed.Count + "개는 다시 확인하지 않았습니다. 필요하면 [못 찾은 주소 다시 확인]을 누르세요.", Color.DimGray);
        } else if (scanMissed.Count > 1100) {
            Log("  응답이 없던 주소가 너무 많아(" + scanMissed.Count + "개) 다시 확인하지 않습니다. 찾는 PC 의 IP 를 아시면 [상대 PC] 칸에 직접 입력하세요.", Color.DimGray);
        }
        ScanFinishLogs();
    }

    // 검색이 끝났음을 로그에 남긴다.
    void ScanFinishLogs() {
        Log("  검색 완료: " + scanHosts.Count + "대 발견 (초록색 = SMB 공유 가능). 목록에서 PC를 선택하세요.", Color.ForestGreen);
        if (scanHosts.Count > 0) {
            // Warns when at most one host other than this PC was found; an empty list gets only
            // the completion line.
            if (scanHosts.Count(x => !x.IsSelf) <= 1)
                Log("  ⚠ 다른 PC 가 거의 검색되지 않았습니다. 찾으려는 PC 의 IP 를 아시면 [상대 PC] 칸에 넣고 [고급 설정 > 도구 > 호환성 점검 보고서]를 실행하세요. IP 를 여러 개(예: 192.168.0.64, 192.168.0.70-75) 넣으면 한꺼번에 점검합니다.", Color.DarkOrange);
        }
    }

    // 검색 때 응답이 없었던 주소만 다시 확인한다(2차 검색, SECOND PASS).
    void ScanSecondPass() {
        // Works only from the state the last scan stored, so it needs a prior ScanNetwork.
        List<uint> missed = scanMissed.ToList(); string gw = scanGw;
        if (!ScanRetry.Eligible(missed.Count)) { Log("  [2차 확인] 다시 확인할 주소가 없거나 너무 많습니다.", Color.DimGray); return; }
        // Starting from the existing hosts merges results, and the IP check under lk keeps
        // already-listed hosts from being duplicated.
        List<HostInfo> found = new List<HostInfo>(scanHosts); // 2차 검색에서 새로 찾은 것만 추가한다.
        object lk = new object(); int pass2Ping = 0, pass2Tcp = 0;
        Ui(() => { lblScan.Text = "2차 확인 중... (처음에 응답이 없던 " + missed.Count + "개 주소를 다시 확인합니다)"; });
        Log("  [2차 확인] 처음에 응답이 없던 " + missed.Count + "개 주소를 더 오래 기다리며 한 번 더 확인합니다 (약 " + ScanRetry.EstimateSeconds(missed.Count) + "초)...", Color.SteelBlue);
        int idx = -1;
        // 처음 검사보다 응답하는 주소를 더 넉넉히 기다리고 동시 접속 수를 줄인다.
        ThreadStart worker = () => {
            while (true) {
                int slot = Interlocked.Increment(ref idx);
                if (slot >= missed.Count) break;
                string ip = FromUInt(missed[slot]).ToString();
                try {
                    // ping 응답 또는 SMB 포트 응답이 있는 주소만 다시 붙잡는다.
                    bool p2Ping = PingMs(ip, 1200) >= 0;
                    bool p2Tcp = false;
                    if (!p2Ping) p2Tcp = TcpOpen(ip, 445, 1000) || TcpOpen(ip, 139, 1000);
                    // Addresses that still do not answer are skipped and stay in scanMissed.
                    if (!(p2Ping || p2Tcp)) continue;
                    HostInfo h = new HostInfo { Ip = ip, Measured = true, Alive = true, IsSelf = false, IsGateway = ip == gw };
                    h.Rtt = PingMs(ip, 800);
                    h.Ping = h.Rtt >= 0;
                    h.P445 = TcpOpen(ip, 445, 700);
                    h.P139 = TcpOpen(ip, 139, 700);
                    string wg; h.Name = NbName(ip, 800, Oem, out wg); h.Workgroup = wg;
                    if (h.Name == null) h.Name = ReverseDns(ip, 1500);
                    // The counters grow only when the host is really new, split by whether ping or
                    // a port revealed it.
                    lock (lk) if (!found.Any(x => x.Ip == ip)) { found.Add(h); if (p2Ping) Interlocked.Increment(ref pass2Ping); else Interlocked.Increment(ref pass2Tcp); }
                } catch { }
            }
        };
        List<Thread> ts = new List<Thread>();
        // 32 threads instead of 96 lowers the number of simultaneous probes.
        for (int i = 0; i < 32; i++) { Thread th = new Thread(worker); th.IsBackground = true; th.Start(); ts.Add(th); }
        // 전체 약 40초 안에서 스레드가 끝나기를 기다린 뒤에만 결과를 합친다.
        System.Diagnostics.Stopwatch pass2Sw = System.Diagnostics.Stopwatch.StartNew();
        // All joins share one 40-second budget: if 38 s have passed, the next join waits at most 2
        // s, and never less than 1 ms.
        foreach (Thread th in ts) { int w = (int)Math.Max(1, 40000 - pass2Sw.ElapsedMilliseconds); th.Join(w); }
        // Any later Increment now exceeds missed.Count, so remaining threads stop after their
        // current address; each then gets 1.5 s more.
        Interlocked.Exchange(ref idx, 1073741823); // 아직 남은 스레드가 새 주소를 집지 않게 한다.
        foreach (Thread th in ts) th.Join(1500);
        lock (lk) scanHosts = found.OrderBy(x => ToUInt(IPAddress.Parse(x.Ip))).ToList();
        HashSet<string> nowFound = new HashSet<string>(scanHosts.Select(x => x.Ip));
        // scanMissed shrinks to the addresses still silent, so another pass checks fewer.
        scanMissed = missed.Where(tg => !nowFound.Contains(FromUInt(tg).ToString())).ToList();
        if (pass2Ping + pass2Tcp > 0)
            Log("  [2차 확인] 처음에 놓친 PC 를 추가로 찾았습니다: ping " + pass2Ping + "대 · SMB 포트 " + pass2Tcp + "대. (처음 검사가 너무 짧게 기다려 놓친 장치입니다)", Color.SteelBlue);
        else
            Log("  [2차 확인] 동시 처리를 줄이고 더 오래 기다려도 추가로 응답하는 PC 가 없습니다. 이 주소들은 켜져 있지 않거나 이 PC 에서 네트워크적으로 닿지 않는 것입니다.", Color.DimGray);
        Ui(FillHosts);
    }

    /// <summary>
    /// Rebuilds the list from scanHosts, so it must run on the UI thread, as the scan code does
    /// through Ui.
    /// </summary>
    void FillHosts() {
        lvHosts.Items.Clear();
        foreach (HostInfo x in scanHosts) {
            string nm = string.IsNullOrEmpty(x.Name) ? "(이름 모름)" : x.Name;
            if (!string.IsNullOrEmpty(x.Workgroup) && !x.IsSelf) nm += "  [" + x.Workgroup + "]"; // 컴퓨터 그룹 표시
            // The first match wins: this PC, then gateway, then open 445, then ping; e.g. a
            // gateway with port 445 open is still labelled as the gateway.
            string kind = x.IsSelf ? "이 PC" : x.IsGateway ? "공유기/게이트웨이" : x.P445 ? "SMB 사용 가능" : x.Ping ? "SMB 닫힘 (공유 꺼짐?)" : "ping 차단 · SMB 닫힘";
            ListViewItem li = new ListViewItem(x.Ip) { Tag = x };
            li.SubItems.Add(nm);
            li.SubItems.Add(x.Ping ? "O" : "X");
            li.SubItems.Add(x.P445 ? "열림" : "닫힘");
            li.SubItems.Add(kind);
            li.ForeColor = x.IsSelf ? Color.Gray : (x.P445 ? Color.ForestGreen : Color.Black);
            lvHosts.Items.Add(li);
        }
        // bRescan is checked for null before use; it is enabled only while the remaining misses
        // are eligible for a retry.
        if (bRescan != null) bRescan.Enabled = ScanRetry.Eligible(scanMissed.Count);
        lblScan.Text = scanHosts.Count == 0 ? "발견된 기기가 없습니다. 같은 공유기에 연결돼 있는지 확인하세요." : "발견: " + scanHosts.Count + "대  (초록색 = SMB 공유 가능) - PC를 선택하세요.";
    }

    // 준비 도우미: 선택 PC 와 측정 결과로 상대 PC 체크리스트 8개 항목을 보여준다.
    // 지금 선택한 PC와 마지막 측정이 같은 PC일 때만 그 결과를 쓴다.
    void ShowGuide(HostInfo h, TestSummary t, RichTextBox box) {
        // With no box there is nothing to draw, so the call does nothing.
        if (box == null) return;
        box.Clear();
        // Same styling method as RenderGuideText: style an empty selection at the end, then
        // append.
        Action<string, Color, bool> add = (text, color, bold) => {
            box.SelectionStart = box.TextLength; box.SelectionLength = 0;
            box.SelectionColor = color;
            box.SelectionFont = new Font(box.Font, bold ? FontStyle.Bold : FontStyle.Regular);
            box.AppendText(text + "\n");
        };
        Color ok = Color.ForestGreen, bad = Color.Firebrick, unk = Color.DimGray, head = Color.Navy;

        // A test result is used only when its Host string equals the selected IP; otherwise it is
        // ignored.
        bool sameHost = t != null && h != null && t.Host == h.Ip;          // 측정 결과가 지금 선택과 같은 PC 것인가?
        bool measured = h != null && h.Measured;
        // A host measured in the list wins; an unmeasured one, such as an address typed by hand,
        // falls back to a matching test result; otherwise null means unknown.
        bool? p445 = measured ? (bool?)h.P445 : sameHost ? (bool?)t.P445 : null; // SMB 포트(목록에서 받은 측정값이 우선하고, 없으면 접속 시험 결과)

        // Three states: true gives ✔, false gives ✖, null gives ·, with matching colours from
        // colFrom.
        Func<bool?, string> mark = v => v == true ? "✔ " : (v == false ? "✖ " : "· ");
        Func<bool?, Color> colFrom = v => v == true ? ok : (v == false ? bad : unk);

        add("상대 PC에 필요한 설정", head, true);
        if (h != null) add("대상: " + h.Ip + (string.IsNullOrEmpty(h.Name) ? "" : "  (" + h.Name + ")"), Color.Black, false);
        string missingInfo = GuideLogic.MissingInfoNote(h != null, sameHost);
        if (missingInfo.Length > 0) add(missingInfo, Color.DarkOrange, false);
        add("", Color.Black, false);

        // --- 측정 결과(문제의 윤곽을 잡는 자료 — 원인의 확정이 아님) ---
        add("[ 측정 결과 ]", head, true);
        if (measured) {
            // A missing ping reply is shown orange, not red, because the host was still found.
            add(mark(h.Ping) + (h.Ping ? "ping 응답 (" + h.Rtt + "ms)" : "ping 응답 없음 (ARP로만 확인 - 방화벽이 ping을 막는 중)"),
                h.Ping ? ok : Color.DarkOrange, false);
            add(mark(h.P445) + "SMB 포트 445: " + (h.P445 ? "열림" : "닫힘"), colFrom(h.P445), false);
            add(mark(!string.IsNullOrEmpty(h.Name)) + "이름: " + (string.IsNullOrEmpty(h.Name) ? "알 수 없음 (이름 대신 IP로 접속하세요)" : h.Name + (string.IsNullOrEmpty(h.Workgroup) ? "" : "  / 작업 그룹 " + h.Workgroup)),
                string.IsNullOrEmpty(h.Name) ? Color.DarkOrange : ok, false);
        } else if (h != null) {
            add("· 목록에서 찾은 PC가 아니라 측정값이 없습니다. [선택 PC 점검]을 누르세요.", unk, false);
        } else {
            add("· 목록에서 PC를 선택하면 측정 결과가 표시됩니다.", unk, false);
        }
        if (sameHost) {
            // Rc 0 is a pass; codes SmbReached accepts are shown as neutral, and all others as
            // failures.
            string smbMark = t.Rc == 0 ? "✔ " : (SmbReached(t.Rc) ? "· " : "✖ ");
            add(smbMark + "SMB 접속 시험: " + SmbCodeText(t.Rc), t.Rc == 0 ? ok : (SmbReached(t.Rc) ? Color.DarkOrange : bad), false);
        }
        add("", Color.Black, false);

        // --- 체크리스트 ---
        bool? l1 = measured ? (bool?)true : null;     // 1: 대상이 응답하는가(측정)
        bool? lFirewall = p445;                       // 3: 445 포트 응답(공유 차단 여부)
        bool? lServer = p445;                         // 4: 같은 원인(Server 중지/서비스 차단) 신호는 445 포트
        // 6: 같은 PC에 대한 접속 시험 결과
        bool? l6 = null;
        if (sameHost) {
            // Only the listed nonzero codes mark item 6 as failed; any other nonzero code leaves
            // it unknown.
            if (t.Rc == 0) l6 = true;
            else if (t.Rc == 1327 || t.Rc == 1326 || t.Rc == 86 || t.Rc == 5 || t.Rc == 1272 || t.Rc == 1385
                  || t.Rc == 1331 || t.Rc == 1909 || t.Rc == 1330) l6 = false;
        }
        add("[ 상대 PC 체크리스트 ]  (✔ 확인됨  ✖ 문제 의심  · 직접 확인)", head, true);
        add(mark(l1) + "1. 같은 공유기(네트워크)에 연결되고 켜져 있음", colFrom(l1), false);
        add(mark(null) + "2. 네트워크 프로필이 '개인(Private)'  (공용이면 공유가 막힙니다)", unk, false);
        add(mark(lFirewall) + "3. '파일 및 프린터 공유'·'네트워크 검색' 켜짐 (방화벽)", colFrom(lFirewall), false);
        add(mark(lServer) + "4. Server 서비스 실행 + 어댑터의 'Microsoft 네트워크용 파일 및 프린터 공유' 켜짐", colFrom(lServer), false);
        add(mark(null) + "5. 공유 폴더가 있고 권한이 맞음 (공유 권한 + NTFS 권한)", unk, false);
        // Without a matching test, Item6TitleSafe gets 0 and false.
        add(mark(l6) + GuideLogic.Item6TitleSafe(sameHost, sameHost ? (uint)t.Rc : 0, sameHost && t.HadUser), colFrom(l6), false);
        add(mark(null) + "7. (NAS·구형 장치만) SMB 버전/서명 설정 확인", unk, false);
        add(mark(l1) + "8. Wi-Fi 'AP 격리'·게스트 네트워크가 아님", colFrom(l1), false);
        add("", Color.Black, false);
        add("[ 가장 쉬운 방법 ]", head, true);
        add("상대 PC에서 ShareMedic을 실행하고 [공유하기] [공유 폴더 만들기](비밀번호 방식)를 누르세요. 2~6번이 자동으로 설정되고, 접속 정보(PC이름\\계정)가 로그에 표시됩니다.", Color.Black, false);
        add("", Color.Black, false);
        // --- 종합 결론 ---
        if (p445 == false) {
            add("▶ 445 포트가 닫혀 있습니다. 상대 PC에서 3·4번을 적용하거나 위 방법을 쓰세요. (상대가 NAS/프린터라면 기기의 SMB 공유 설정을 켜야 합니다)", bad, false);
        } else if (sameHost && t.Rc != 0 && l6 == false) {
            string msg = GuideLogic.Conclusion((uint)t.Rc, t.HadUser);
            add("▶ " + (msg.Length > 0 ? msg : "상대 PC에는 연결되지만 계정/비밀번호가 맞지 않거나 계정 제한이 있습니다. 계정 칸에 '상대PC이름\\ShareUser'와 비밀번호를 넣고 다시 점검하세요."),
                (!t.HadUser && t.Rc != 1327) ? ok : bad, false);
        } else if (sameHost && t.Rc == 0) {
            add("▶ 접속이 정상입니다. [공유 폴더 열기]를 누르세요.", ok, false);
        }
        // Scrolls back to the start so the heading is visible after every redraw.
        box.SelectionStart = 0; box.ScrollToCaret();
    }
}
