/*
 * Opens network shares, reconnects saved connections, activates licences, reverts recorded setting
 * changes and gathers diagnostic data, all as members of the main form. Opening a share starts
 * Explorer on the UNC path, then works out which desktop shortcuts are still missing and asks once
 * before creating them. Reopening a saved entry follows Recent.NextStep: it opens directly, asks
 * for a password, or reconnects. Activation first finds an applied key that needs PC registration,
 * then either posts it to the server or checks a pasted token, and writes the token to the
 * registry only after Lic.CheckActivation accepts it. Undo passes ReadCurrent and WriteBack as
 * callbacks to Undo.Revert, then prunes and saves the change log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal partial class MainForm : Form {
  // "\\host\share" 를 탐색기로 열고, 바탕화면에 아직 없는 바로가기를 만들지 한 번 묻는다.
  private void OpenShareAndOffer(string host, string share, string machine = "") {
    // unc is built from the address actually opened. It is used for Explorer, for the remembered
    // decline and for the dialog text, so a decline is keyed on this address and not on each
    // shortcut host.
    string unc = ShareShortcut.Unc(host, share);
    try {
      Process.Start("explorer.exe", unc);
    } catch (Exception ex) {
      Log("탐색기를 열 수 없습니다: " + ex.Message, Color.Red);
      return;
    }
    try {
      string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
      // Without a desktop folder there is nothing to offer, and returning here leaves the opened
      // share untouched.
      if (string.IsNullOrEmpty(desk) || !Directory.Exists(desk)) return;
      // Once the user has answered No for this UNC (RememberDecline below), the offer is not shown
      // again.
      if (ShareShortcut.WasDeclined(unc)) return;
      machine = (machine ?? string.Empty).Trim();
      if (machine.Length == 0 && HostMove.IsIp(host)) {             // 이름 없이 IP 로 연 경우에도 실제 컴퓨터 이름을 알아 둔다.
        // Any lookup failure leaves machine empty. An empty name keeps nameOk false, so only the
        // IP shortcut is considered.
        try { string raw; machine = NbName(host, 1200, Oem, out raw) ?? string.Empty; } catch { }
      }
      // PC 이름이 같은 IP 로 풀리고 그 이름으로 SMB 포트가 열려야 이름 바로가기도 만든다.
      bool nameOk = false;
      if (HostMove.IsIp(host) && machine.Length > 0) {
        try {
          nameOk = Dns.GetHostAddresses(machine).Any(
                     x => x.AddressFamily == AddressFamily.InterNetwork && x.ToString() == host.Trim())
                   && TcpOpen(machine, 445, 2500);
        } catch { nameOk = false; }
        // The warning appears only when an IP was opened with a known name that failed the check.
        // Opening by name never reaches it.
        if (!nameOk)
          Log("  ※ PC 이름(" + machine + ")으로는 이 PC 가 확인되지 않아 IP 바로가기만 만듭니다. 이 경우 상대 PC 의 IP 가 바뀌면 바로가기가 열리지 않으니, 공유기에서 상대 PC 의 IP 를 고정(DHCP 예약)하세요.",
              Color.DarkOrange);
      }
      var planned = new List<KeyValuePair<string, string>>();      // 실제로 만들 바로가기 (경로, 대상)
      // ShortcutHosts receives nameOk to decide which hosts get a shortcut, and each host maps to
      // one .lnk path through FileName(h, share).
      foreach (string h in HostMove.ShortcutHosts(host, machine, nameOk)) {
        string lnk = Path.Combine(desk, ShareShortcut.FileName(h, share));
        // Files that already exist are skipped, so a later run offers only the missing shortcuts.
        // If all of them exist, no dialog is shown.
        if (!File.Exists(lnk)) planned.Add(new KeyValuePair<string, string>(lnk, ShareShortcut.Unc(h, share)));
      }
      if (planned.Count == 0) { Log("바탕화면에 이 공유의 바로가기가 이미 있습니다.", Color.Gray); return; }
      var sb = new StringBuilder();
      sb.AppendLine(unc + " 공유가 열렸습니다.");
      sb.AppendLine();
      sb.AppendLine("바탕화면에 바로가기를 만들까요? 탐색기를 닫은 뒤에도 더블클릭하면 이 프로그램을 다시 실행하지 않고 열 수 있습니다.");
      sb.AppendLine();
      // Each line shows the shortcut file name without its extension and the UNC it points to.
      foreach (var it in planned) sb.AppendLine("  • " + Path.GetFileNameWithoutExtension(it.Key) + "   →  " + it.Value);
      // The note about changing IP addresses is added only when more than one shortcut is planned.
      if (planned.Count > 1) { sb.AppendLine(); sb.AppendLine("IP 주소는 공유기를 다시 켜거나 PC 를 다시 켜면 바뀔 수 있습니다. IP 바로가기가 열리지 않으면 PC 이름 바로가기를 쓰세요."); }
      sb.AppendLine();
      sb.Append("※ 비밀번호는 바로가기에 저장하지 않습니다. 연결이 끊어진 뒤에는 윈도우가 계정과 비밀번호를 물을 수 있습니다.");
      if (MessageBox.Show(sb.ToString(), "공유 폴더 바로가기", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
        // Answering No stores the decline, which the check near the top reads on later openings.
        ShareShortcut.RememberDecline(unc);
        return;
      }
      foreach (var it in planned) {
        string reason;
        // Each shortcut is created on its own, so one failure is logged with Create's reason and
        // the rest are still attempted.
        if (ShareShortcut.Create(it.Key, it.Value, out reason)) {
          Log("✔ 바탕화면에 바로가기를 만들었습니다: " + Path.GetFileName(it.Key), Color.ForestGreen);
        } else {
          Log("바로가기를 만들지 못했습니다 (" + Path.GetFileName(it.Key) + "): " + reason, Color.Red);
        }
      }
    } catch (Exception ex) {
      // The share is already open at this point, so an error here only stops the shortcut step.
      Log("바로가기 만들기 중 오류: " + ex.Message, Color.Red);                  // 만들기가 실패해도 프로그램에는 영향 없음
    }
  }

  // 예전 IP 로 기록된 PC 가 같은 이름으로 다른 IP 에 있으면 그 IP 를 돌려준다. 없으면 빈 문자열.
  private string FindMovedHost(string oldHost, string machine) {
    try {
      // This applies only when the old record is an IPv4 address and a machine name is known.
      // Otherwise the result is an empty string.
      if (!HostMove.IsIp(oldHost) || string.IsNullOrEmpty(machine)) return string.Empty;
      foreach (IPAddress addr in Dns.GetHostAddresses(machine)) {
        if (addr.AddressFamily != AddressFamily.InterNetwork) continue;
        string ip = addr.ToString();
        // Addresses equal to the old one, or without port 445 answering within 2500 ms, are
        // skipped, so only a different reachable address is considered.
        if (ip == oldHost.Trim() || !TcpOpen(ip, 445, 2500)) continue;
        string raw, name = null;
        // If the name lookup fails, name stays null and HostMove.Moved decides with null.
        try { name = NbName(ip, 1200, Oem, out raw); } catch { }
        // The first address accepted, in DNS order, is returned.
        if (HostMove.Moved(oldHost, machine, ip, name)) return ip;
      }
    } catch { }
    return string.Empty;
  }

  private void ForgetRecent(string host, string share) {
    List<Recent.Item> list = LoadRecent();
    // The key is "host\share" lowercased, so "PC1" and "Docs" give "pc1\docs". Removal uses exact
    // equality with Item.Key.
    string key = (host + "\\" + share).ToLowerInvariant();
    list.RemoveAll(x => x.Key == key);
    SaveRecent(list);
  }

  // 저장해 둔 기록으로 다시 연다. 연결이 살아 있으면 바로 열고, 아니면 필요할 때만 비밀번호를 묻고 다시 접속한다.
  private void ReopenRecent(Recent.Item it) {
    // The busy check comes before the fields are touched, so a refused reopen leaves the inputs
    // unchanged.
    if (busy) { MessageBox.Show("다른 작업이 진행 중입니다. 끝난 뒤 다시 시도하세요.", "ShareMedic"); return; }
    // The fields are filled first, so they show the chosen entry even if the password dialog is
    // cancelled later.
    SetFields(it);
    bool alive = false;
    // A failed liveness check is treated as "not alive".
    try { alive = IsConnectionAlive(it.Host, it.Share); } catch { }
    // NextStep gets liveness and whether an account is stored. "open" opens at once, "askpassword"
    // prompts, and any other step reconnects with an empty password.
    string step = Recent.NextStep(alive, it.Account.Length > 0);
    if (step == "open") {
      Log("──── 다시 열기: " + it.Unc + " (연결이 살아 있어 바로 엽니다) ────", Color.Navy);
      // The stored Machine is passed on, so the shortcut offer can skip its own name lookup.
      OpenShareAndOffer(it.Host, it.Share, it.Machine);
      return;
    }
    string pw = string.Empty;
    if (step == "askpassword") {
      using (PasswordDialog dlg = new PasswordDialog("다시 열기: " + it.Unc, "연결이 끊어졌습니다. 공유 계정 [" + it.Account + "] 의 비밀번호를 입력하세요.\n(비밀번호는 저장하지 않으므로 다시 입력해야 합니다)")) {
        // Cancelling the dialog ends the reopen without connecting.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        pw = dlg.Password;
      }
    }
    // The values are copied into locals so the work lambda captures plain strings.
    string h = it.Host, u = it.Account, sh = it.Share, mach = it.Machine;
    RunWork(() => { ConnectEasy(h, u, pw, sh, mach); }, null);
  }

  // 선택한 항목의 주소·공유·계정을 입력 칸으로 옮긴다(비밀번호 칸은 비운다).
  private void SetFields(Recent.Item it) {
    // pickedIp and pickedMachine are set together with the visible fields, and the password box is
    // always cleared. Any exception is ignored.
    Ui(() => {
      try {
        txtTarget.Text = it.Host;
        txtShare.Text = it.Share;
        txtUser.Text = it.Account;
        txtPass.Text = string.Empty;
        pickedIp = it.Host;
        pickedMachine = it.Machine;
      } catch { }
    });
  }

  // 목록 화살표가 펼치는 메뉴: 저장해 둔 기록을 고르면 바로 그 공유로 다시 연다.
  private void ShowRecentMenu(Control anchor) {
    List<Recent.Item> list = LoadRecent();
    var menu = new ContextMenuStrip();
    // An empty list shows one disabled placeholder item and no clear item.
    if (list.Count == 0) {
      ToolStripItem none = menu.Items.Add("(아직 연결에 성공한 기록이 없습니다)");
      none.Enabled = false;
    }
    foreach (Recent.Item r in list) {
      // The per-iteration copy gives each Click handler its own item.
      Recent.Item item = r;
      ToolStripItem mi = menu.Items.Add(item.Label + "      " + item.When);
      mi.Click += (s, e) => ReopenRecent(item);
    }
    if (list.Count > 0) {
      menu.Items.Add(new ToolStripSeparator());
      ToolStripItem clear = menu.Items.Add("최근 접속 기록 지우기");
      // Clearing saves an empty list. The menu is rebuilt from storage on the next open.
      clear.Click += (s, e) => SaveRecent(new List<Recent.Item>());
    }
    // The menu is rebuilt on every open, so each one is disposed once it has closed (after the
    // clicked item's handler has run). It opens directly below the anchor, aligned with its left edge.
    menu.Closed += (s, e) => BeginInvoke((Action)menu.Dispose);
    menu.Show(anchor, new Point(0, anchor.Height));
  }

  // POST 로 폼 본문을 보내고 응답 본문을 그대로 돌려준다. 연결하지 못하면 null 과 오류 문구.
  private static string HttpPostText(string url, string form, int timeoutMs, out string err) {
    err = null;
    try {
      // TLS 1.2 is OR-ed into the process-wide setting, which keeps the protocols already enabled
      // and affects every later request.
      ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
      // The form must already be URL-encoded by the caller. ContentLength is the UTF-8 byte count,
      // not the character count.
      byte[] body = Encoding.UTF8.GetBytes(form);
      var req = (HttpWebRequest)WebRequest.Create(url);
      req.Method = "POST";
      req.ContentType = "application/x-www-form-urlencoded";
      req.ContentLength = body.Length;
      // The same limit applies to getting the response and to reading the streams.
      req.Timeout = timeoutMs;
      req.ReadWriteTimeout = timeoutMs;
      req.UserAgent = "ShareMedic/4.0.52";
      // No caching, so every call reaches the server.
      req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
      using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
      using (var resp = (HttpWebResponse)req.GetResponse())
      using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return rd.ReadToEnd();
    } catch (WebException ex) {
      try {
        // For an HTTP error status the response body is returned as a normal reply with err left
        // null. null is returned only when no response could be read.
        if (ex.Response != null)
          using (var rd = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8)) return rd.ReadToEnd();
      } catch { }
      err = ex.Message;
      return null;
    } catch (Exception ex) {
      err = ex.Message;
      return null;
    }
  }

  // 적용된 라이선스(파일 → 레지스트리 순) 가운데 PC 등록이 필요한 유효한 키를 찾는다. 없으면 null.
  private string CurrentActKey() {
    var keys = new List<string>();
    try {
      string p = LicFilePath;
      // The file is read whole, line breaks included. Parse receives it as is, and only the
      // returned key is trimmed.
      if (p != null && File.Exists(p)) keys.Add(File.ReadAllText(p, Encoding.UTF8));
    } catch { }
    try {
      string r = GetReg(LicRegKey, "License") as string;
      if (!string.IsNullOrEmpty(r)) keys.Add(r);
    } catch { }
    // The file key is checked before the registry key, and the first valid key whose scope needs
    // activation is returned.
    foreach (string k in keys) {
      LicenseInfo li = Lic.Parse(k, Lic.PubKey());
      if (li.Valid && Lic.IsActivation(li.Scope)) return k.Trim();
    }
    return null;
  }

  // 이 PC의 현재 키를 서버에 보내 증표를 받는다. ok=true 면 증표를 저장했다.
  private string ActivateOnline(out bool ok) {
    ok = false;
    string key = CurrentActKey();
    if (key == null) return "PC 등록이 필요한 라이선스 키가 적용되어 있지 않습니다. 먼저 [라이선스]에서 키를 적용하세요.";
    // Every field is escaped with EscapeDataString. The same MachineCode is sent here and checked
    // against the token below, which ties the token to this PC.
    string form = "key=" + Uri.EscapeDataString(key) + "&hwid=" + Uri.EscapeDataString(MachineCode())
                + "&label=" + Uri.EscapeDataString(Environment.MachineName);
    string err;
    string reply = HttpPostText(Program.ShopUrl + "/activate.php", form, 15000, out err);
    // A null reply means no response at all. Server error bodies go through ParseActReply instead.
    if (reply == null)
      return "서버에 연결하지 못했습니다: " + err + "\n\n인터넷 연결을 확인하세요. 인터넷이 없는 PC는 [증표 직접 입력]으로 등록할 수 있습니다.";
    Lic.ActReply r = Lic.ParseActReply(reply);
    if (!r.Ok) {
      // Advice is appended only when ActAdvice returns non-empty text.
      string advice = Lic.ActAdvice(r.Code);
      return "등록하지 못했습니다: " + r.Message + (advice.Length > 0 ? "\n\n" + advice : string.Empty);
    }
    // The token must pass the check against the public key, the key's Id and this PC's code. A
    // non-null result rejects it, and nothing is written.
    string bad = Lic.CheckActivation(r.Token, Lic.PubKey(), Lic.Parse(key, Lic.PubKey()).Id, MachineCode());
    if (bad != null)
      return "서버가 보낸 증표를 확인하지 못했습니다: " + bad + "\n\n프로그램과 사이트의 서명 키가 같은지(서명 키 지문) 관리자에게 확인하세요.";
    // The server token is stored as received, while the pasted token below is trimmed first.
    SetRegString(LicRegKey, "Activation", r.Token, false);
    ok = true;
    return "✔ 이 PC가 등록되었습니다. Pro가 켜집니다. 이후에는 인터넷 없이도 계속 사용됩니다.";
  }

  private string ApplyActivationToken(string token, out bool ok) {
    ok = false;
    string key = CurrentActKey();
    if (key == null) return "PC 등록이 필요한 라이선스 키가 적용되어 있지 않습니다.";
    // This is the same check as the online path, but with the pasted token and no network use.
    string bad = Lic.CheckActivation(token, Lic.PubKey(), Lic.Parse(key, Lic.PubKey()).Id, MachineCode());
    if (bad != null) return "이 증표를 사용할 수 없습니다: " + bad;
    SetRegString(LicRegKey, "Activation", token.Trim(), false);
    ok = true;
    return "✔ 증표가 적용되었습니다. 이 PC가 등록되었습니다.";
  }

  private void FinishActivation(string msg, bool ok) {
    // The licence is reloaded before the UI refresh so the new Activation value is reflected. The
    // log line folds line breaks into spaces.
    LoadLicense();
    RefreshLicenseUi();
    Log((ok ? "✔ " : "✖ ") + msg.Replace("\n\n", "  ").Replace("\n", " "), ok ? Color.ForestGreen : Color.Red);
    MessageBox.Show(msg, "PC 등록 (활성화)", MessageBoxButtons.OK, ok ? MessageBoxIcon.Asterisk : MessageBoxIcon.Exclamation);
  }

  // Pro 가 아니고 PC 등록이 필요한 키가 적용돼 있으면 지금 등록할지 묻는다.
  private void OfferActivation() {
    // No prompt is shown when already Pro or when no applied key needs registration.
    if (isPro || CurrentActKey() == null) return;
    if (MessageBox.Show("이 라이선스는 PC 등록(활성화)이 필요합니다.\n\n지금 이 PC를 등록할까요? (인터넷 연결 필요)\n\n[예] 지금 등록   [아니요] 나중에 도구 메뉴의 [이 PC 활성화]로",
                        "PC 등록 (활성화)", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
      ToolActivate();
  }

  // 도구 메뉴: 인터넷으로 서버와 통신해 증표를 받아 즉시 등록한다.
  private void ToolActivate() {
    // The key check runs before the busy check, so a missing key is reported even while other work
    // is running.
    if (CurrentActKey() == null) {
      MessageBox.Show("PC 등록(활성화)이 필요한 라이선스가 적용되어 있지 않습니다.\n\n[라이선스]에서 키를 적용하세요. (일반 키는 활성화가 필요 없습니다)",
                      "PC 등록 (활성화)", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
      return;
    }
    if (busy) { MessageBox.Show("다른 작업이 진행 중입니다.", "ShareMedic"); return; }
    // Busy is set before the thread starts and cleared only in the callback, which also runs
    // FinishActivation on the UI thread.
    SetBusy(true);
    var t = new Thread(() => {
      string msg;
      bool ok;
      // Exceptions become a failure message, so the callback always receives msg and ok.
      try { msg = ActivateOnline(out ok); } catch (Exception ex) { ok = false; msg = "오류: " + ex.Message; }
      try {
        BeginInvoke(new Action(() => { SetBusy(false); FinishActivation(msg, ok); }));
      } catch { }
    });
    // A background thread does not keep the process alive when the form closes.
    t.IsBackground = true;
    t.Start();
  }

  // 도구 메뉴: 인터넷이 되는 다른 PC에서 받은 증표를 붙여넣어 등록한다.
  private void ToolActivateManual() {
    if (CurrentActKey() == null) {
      MessageBox.Show("PC 등록(활성화)이 필요한 라이선스가 적용되어 있지 않습니다.", "PC 등록 (활성화)", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
      return;
    }
    string text = "인터넷이 없는 PC에서 쓰는 방법\n\n1) 다른 PC의 브라우저로 " + Program.ShopUrl
                + "/activate_manual.php 를 엽니다.\n2) 라이선스 키와 아래 PC 코드를 입력해 증표를 받습니다.\n3) 받은 증표를 아래 칸에 붙여넣습니다.\n\n이 PC의 PC 코드: " + MachineCode();
    using (TokenDialog dlg = new TokenDialog(text)) {
      if (dlg.ShowDialog(this) != DialogResult.OK) return;
      bool ok;
      string msg = ApplyActivationToken(dlg.Token, out ok);
      FinishActivation(msg, ok);
    }
  }

  // "지금 실제 값" — 되돌리기 전에 직접 바꾸셨으면 건드리지 않으려고 비교한다.
  private string ReadCurrent(Undo.Entry e) {
    if (e.Kind == "reg") {
      // Target has the form "HIVE\key path\value name". It is split at the first and last
      // backslash, so "HKLM\SYSTEM\CurrentControlSet\Control\Lsa\forceguest" gives hive HKLM, key
      // "SYSTEM\CurrentControlSet\Control\Lsa" and name "forceguest". Any hive other than "HKCU"
      // uses HKLM.
      int i = e.Target.IndexOf('\\'); string hv = e.Target.Substring(0, i), rest = e.Target.Substring(i + 1);
      int j = rest.LastIndexOf('\\'); string key = rest.Substring(0, j), name = rest.Substring(j + 1);
      using (RegistryKey b = hv == "HKCU" ? HKCU : HKLM)
      using (RegistryKey k = b.OpenSubKey(key)) {
        // A missing key and a missing value give the same "<없음>" marker.
        if (k == null) return "<없음>";
        object v = k.GetValue(name);
        if (v == null) return "<없음>";
        // The second argument is true for every value kind except DWORD.
        return Undo.EncodeReg(v, k.GetValueKind(name) != RegistryValueKind.DWord);
      }
    }
    if (e.Kind == "svc") {
      string start = null;
      using (RegistryKey b = HKLM)
      using (RegistryKey k = b.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + e.Target)) if (k != null) start = Convert.ToString(k.GetValue("Start"));
      bool running;
      using (ServiceController sc = new ServiceController(e.Target)) running = sc.Status == ServiceControllerStatus.Running;
      return (start ?? "?") + "/" + (running ? "Running" : "Stopped");
    }
    if (e.Kind == "fw") {
      // The result is "True" or "False" for the rule with that name, or null when no rule matches.
      foreach (object o in GetShareFwRules()) if (Convert.ToString(Prop(o, "Name")) == e.Target) return Convert.ToBoolean(Prop(o, "Enabled")) ? "True" : "False";
      return null;
    }
    if (e.Kind == "net") {
      object mgr = NetworkListManager();
      // The result is the category of the connected network with the recorded id, or null if that
      // network is not present.
      foreach (object net in (System.Collections.IEnumerable)Call(mgr, "GetNetworks", 1)) if (Convert.ToString(Call(net, "GetNetworkId")) == e.Target) return Convert.ToString(Call(net, "GetCategory"));
      return null;
    }
    if (e.Kind == "acct") { GuestAcct g = GuestAccountInfo(); return g == null ? null : (g.Disabled ? "inactive" : "active"); }
    // The right's value is normalized through GuestOpen.Normalize, with "<없음>" when it is unset.
    if (e.Kind == "right") { string s = SeceditReadRight(e.Target); return s == null ? "<없음>" : GuestOpen.Normalize(s); }
    return null;
  }

  // 기록에 적힌 설정을 실제로 되돌린다.
  private void WriteBack(Undo.Entry e, string value) {
    if (e.Kind == "reg") {
      int i = e.Target.IndexOf('\\'); string hv = e.Target.Substring(0, i), rest = e.Target.Substring(i + 1);
      int j = rest.LastIndexOf('\\'); string key = rest.Substring(0, j), name = rest.Substring(j + 1);
      using (RegistryKey b = hv == "HKCU" ? HKCU : HKLM)
      using (RegistryKey k = b.CreateSubKey(key)) {
        bool isText; string raw;
        // If DecodeReg rejects the stored value, the registry value is deleted, and a missing one
        // is ignored. Otherwise only String or DWORD is written, and int.Parse throws on
        // non-numeric text.
        if (!Undo.DecodeReg(value, out isText, out raw)) { k.DeleteValue(name, false); return; }
        if (isText) k.SetValue(name, raw, RegistryValueKind.String);
        else k.SetValue(name, int.Parse(raw), RegistryValueKind.DWord);
      }
      needReboot = true;
    } else if (e.Kind == "svc") {
      string[] parts = value.Split('/');
      int start;
      // Only start values 2, 3 and 4 are applied, mapped to auto, demand and disabled. "?/Running"
      // does nothing, and the running state is never changed.
      if (parts.Length > 0 && int.TryParse(parts[0], out start) && start >= 2 && start <= 4)
        RunProc(Path.Combine(Sys32, "sc.exe"), "config " + e.Target + " start= " + (start == 2 ? "auto" : start == 3 ? "demand" : "disabled"), true, 180);
    } else if (e.Kind == "fw") {
      foreach (object o in GetShareFwRules()) {
        if (Convert.ToString(Prop(o, "Name")) == e.Target) { SetProp(o, "Enabled", value == "True"); return; }
      }
      // A missing rule throws, which reports the failure to the caller.
      throw new Exception("방화벽 규칙을 찾을 수 없습니다.");
    } else if (e.Kind == "net") {
      foreach (object net in (System.Collections.IEnumerable)Call(NetworkListManager(), "GetNetworks", 1)) {
        // The value must be numeric, as produced from GetCategory in ReadCurrent.
        if (Convert.ToString(Call(net, "GetNetworkId")) == e.Target) { Call(net, "SetCategory", int.Parse(value)); return; }
      }
      throw new Exception("해당 네트워크가 지금 연결되어 있지 않습니다.");
    } else if (e.Kind == "acct") {
      GuestAcct g = GuestAccountInfo();
      // The current guest account's name is used when found, and the recorded Target otherwise.
      SetGuestActiveRaw(g != null ? g.Name : e.Target, value == "active");
    } else if (e.Kind == "right") {
      // The "<없음>" marker means nothing is written back for a right.
      if (value == "<없음>") return;
      SeceditApplyRight(e.Target, GuestOpen.Denormalize(value));
    }
  }

  // 도구 메뉴[원래대로 되돌리기]: 변경 기록의 설정을 바꾸기 전 값으로 되돌린다.
  private void ToolUndo() {
    List<Undo.Entry> list = ChangeLog.Load();
    if (list.Count == 0) {
      MessageBox.Show("되돌릴 변경 기록이 없습니다.\n\nShareMedic 이 이 PC에서 설정을 바꾼 적이 없거나, 이미 모두 되돌렸습니다.\n(바탕화면의 ShareMedic_날짜 폴더에는 설정을 바꾸기 전 레지스트리 백업(.reg)도 있습니다.)",
                      "원래대로 되돌리기", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
      return;
    }
    var sb = new StringBuilder("ShareMedic 이 바꾼 설정 " + list.Count + "개를 바꾸기 전 값으로 되돌립니다.\n\n");
    // At most 12 entries are listed. For example, 15 entries give 12 lines plus "… 외 3개".
    foreach (Undo.Entry e in list.Take(12)) sb.AppendLine("• " + Undo.Describe(e));
    if (list.Count > 12) sb.AppendLine("  … 외 " + (list.Count - 12) + "개");
    sb.AppendLine("\n※ 라이선스와 체험 횟수는 건드리지 않습니다.\n※ 이 PC가 공유를 제공 중이면 일부 설정이 되돌려지는 동안 접속이 끊길 수 있습니다.\n※ 서비스는 시작 유형만 되돌리며, 실행 중인 서비스는 멈추지 않습니다.\n※ 이 PC에서 직접 만든 공유/계정은 여기서 지우지 않습니다.\n\n계속할까요?");
    // The default button is No.
    if (MessageBox.Show(sb.ToString(), "원래대로 되돌리기", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
    RunWork(() => {
      // Backup runs before any value is written.
      Backup();
      Log("──── 원래대로 되돌리기 ────", Color.Navy);
      // The log is loaded again inside the work, so the revert uses the stored state at run time,
      // not the preview list.
      List<Undo.Entry> entries = ChangeLog.Load();
      List<Undo.Outcome> results = Undo.Revert(entries, ReadCurrent, WriteBack, false);
      foreach (Undo.Outcome r in results) {
        // restored is shown green, failed red, and skipped or changed orange. Any state other than
        // the three named ones is marked as failed.
        Color c = r.State == "restored" ? Color.ForestGreen : r.State == "failed" ? Color.Red : Color.DarkOrange;
        string mark = r.State == "restored" ? "✔ 복원" : r.State == "skipped" ? "· 이미 원래 값" : r.State == "changed" ? "⚠ 건너뜀" : "✖ 실패";
        Log("  " + mark + "  " + Undo.Describe(r.Entry) + (r.Detail.Length > 0 ? "   (" + r.Detail + ")" : string.Empty), c);
      }
      // Prune removes entries according to the results. The saved list is what remains, and it is
      // retried on the next run.
      Undo.Prune(entries, results);
      ChangeLog.Save(entries);
      Log(Undo.Summary(results), results.Any(o => o.State == "failed") ? Color.Red : Color.ForestGreen);
      if (entries.Count > 0)
        Log("  남은 기록 " + entries.Count + "개: 건너뛴 항목은 직접 바꾸신 값이라 그대로 두었습니다. 다시 실행하면 이어서 시도합니다.", Color.DarkOrange);
      if (results.Any(o => o.State == "restored" && o.Entry.Kind == "reg")) needReboot = true;
      // Diagnosis runs again after the revert, and AskReboot is passed as the completion step.
      DoDiagnose();
    }, AskReboot);
  }

  // 자격 증명 관리자에 target 용 계정·비밀번호를 기억시킨다.
  private void StoreCred(string target, string user, string pass) {
    // An empty target does nothing. The user and password are escaped and placed in double quotes,
    // while the target is not quoted.
    if (string.IsNullOrEmpty(target)) return;
    string u = QuoteArg(user), p = QuoteArg(pass);
    RunProc(Path.Combine(Sys32, "cmdkey.exe"), "/add:" + target + " /user:\"" + u + "\" /pass:\"" + p + "\"", true, 180);
  }

  // 따옴표 안에 넣을 값을 명령줄 규칙대로 이스케이프한다(따옴표와 그 앞·끝의 역슬래시).
  private static string QuoteArg(string s) {
    // Backslashes right before a quote are doubled and the quote is escaped. For example, a"b
    // becomes a\"b, and x\" becomes x\\\".
    s = Regex.Replace(s, "(\\\\*)\"", "$1$1\\\"");
    // Trailing backslashes are doubled so they cannot escape the closing quote added by the
    // caller. For example, pw\ becomes pw\\.
    return Regex.Replace(s, "(\\\\+)$", "$1$1");
  }

  private void CollectAccounts(DiagData d) {
    d.Lockout = Native.LockoutThreshold();
    // With a threshold of 3 the probes are skipped. With 0 or 10 they run.
    bool probeOk = d.Lockout <= 0 || d.Lockout >= 5;             // 임계 <= 0(잠금 없음)이거나 >= 5 일 때만 빈 암호 탐침.
    d.ProbesSkipped = !probeOk;
    using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name, Disabled, Lockout, PasswordRequired, SID FROM Win32_UserAccount WHERE LocalAccount = TRUE")) {
      foreach (ManagementObject o in s.Get()) {
        DiagAcct a = new DiagAcct { Name = Convert.ToString(o["Name"]) };
        a.Disabled = o["Disabled"] != null && Convert.ToBoolean(o["Disabled"]);
        a.Locked = o["Lockout"] != null && Convert.ToBoolean(o["Lockout"]);
        // A missing PasswordRequired value is treated as required.
        a.PwRequired = o["PasswordRequired"] == null || Convert.ToBoolean(o["PasswordRequired"]);
        string sid = Convert.ToString(o["SID"]);
        // RID 는 표시 이름을 어떻게 바꾸든 변하지 않는다.
        a.IsGuest = sid.EndsWith("-501");
        a.IsBuiltin = sid.EndsWith("-500") || sid.EndsWith("-501") || sid.EndsWith("-503")
                      || sid.EndsWith("-504") || sid.EndsWith("-505");
        // GuestEnabled is set only when the account ending in -501 is listed.
        if (a.IsGuest) d.GuestEnabled = !a.Disabled;
        // Probes run only for enabled, unlocked, non-guest accounts, and only when probeOk holds.
        if (!a.Disabled && !a.Locked && !a.IsGuest && probeOk)
          a.Probe = Native.BlankPasswordProbe(a.Name);
        d.Accts.Add(a);
      }
    }
  }
  private DiagData CollectDiag() {
    DiagData d = new DiagData { Machine = Environment.MachineName };
    try {
      string prod = Convert.ToString(GetReg("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName"));
      // From build 22000 up, the "Windows 10" text in ProductName is replaced with "Windows 11".
      if (Build >= 22000) prod = prod.Replace("Windows 10", "Windows 11");
      // DisplayVersion is preferred, and ReleaseId is used when it is missing.
      string disp = Convert.ToString(GetReg("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "DisplayVersion")
                                     ?? GetReg("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ReleaseId"));
      d.Os = prod + " " + disp + " (빌드 " + Build + ")";
    } catch { }
    d.ServerRunning = ServiceRunning("LanmanServer");
    d.LimitBlank = GetRegInt("SYSTEM\\CurrentControlSet\\Control\\Lsa", "LimitBlankPasswordUse");
    d.ForceGuest = GetRegInt("SYSTEM\\CurrentControlSet\\Control\\Lsa", "forceguest");
    // The firewall counts as OK only for Ok == true, while the profile below also accepts null.
    try { CheckResult fw = itemById["firewall"].Check(); d.FirewallOk = fw.Ok == true; } catch { }
    try { CheckResult pr = itemById["profile"].Check(); d.ProfileOk = (pr.Ok == true || pr.Ok == null); d.Profile = pr.Text; } catch { }
    // A failure reading accounts is logged, and the rest of the collection continues.
    try { CollectAccounts(d); } catch (Exception ex) { Log("  계정 조회 실패: " + ex.Message, Color.DarkOrange); }
    try {
      // A GUID makes the export file name unique per call. The file is read as Unicode and then
      // deleted.
      string cfg = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sm_ur_" + Guid.NewGuid().ToString("N") + ".inf");
      RunProc(System.IO.Path.Combine(Sys32, "secedit.exe"), "/export /cfg \"" + cfg + "\" /areas USER_RIGHTS", true, 60);
      if (System.IO.File.Exists(cfg)) {
        d.DenyNet = DiagLogic.ParseUserRight(System.IO.File.ReadAllLines(cfg, Encoding.Unicode), "SeDenyNetworkLogonRight");
        try { System.IO.File.Delete(cfg); } catch { }
      }
    } catch { }
    try {
      // Only shares with Type = 0 are read.
      using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name, Path FROM Win32_Share WHERE Type = 0")) {
        foreach (ManagementObject o in s.Get()) {
          string n = Convert.ToString(o["Name"]);
          // Names ending in "$" are skipped. Each entry is formatted as "\\MACHINE\name  →  path".
          if (!n.EndsWith("$")) d.Shares.Add("\\\\" + d.Machine + "\\" + n + "  →  " + o["Path"]);
        }
      }
    } catch { }
    return d;
  }
}
