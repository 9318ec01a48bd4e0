/*
 * Decides whether paid (Pro) features are unlocked and keeps that decision in form fields (lic,
 * isPro, licNote, ticketMode, ticketDec), so the feature gate and the UI read the same state.
 * LoadLicense collects key candidates from the exe-folder file and the registry, evaluates each
 * with EvalPro and keeps the best one. For use-count keys bound to the USB drive, it first
 * reconciles the usage record between two files and the registry. ProGate runs when a paid feature
 * starts: it re-evaluates, then consumes a ticket session or a free trial, or offers the license
 * dialog. A background online check caches a signed block token that EvalPro honours on the next
 * load, and the service helpers at the end check, fix and restart Windows services.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal partial class MainForm : Form {
    /// <summary>
    /// Returns true only when every check passes, and why carries the reason for the first failing
    /// check. Checks run in this order: validity, edition, update window, cached online block, then
    /// a scope branch. Ticket and USB scopes return from their own branches, so the machine-code
    /// and activation checks at the end apply only to other scopes.
    /// </summary>
    bool EvalPro(LicenseInfo li, out string why) {
        why = "";
        if (!li.Valid) { why = li.Error; return false; }
        if (li.Edition != "PRO") { why = "Pro 키가 아닙니다."; return false; }
        // A key whose UpdatesUntil is below this build's number never enables Pro, whatever the
        // later checks would say.
        if (li.UpdatesUntil < Program.BuildNum) { why = "이 키의 업데이트 기간(~" + Lic.D(li.UpdatesUntil) + ") 이후에 만들어진 버전(2026-11-23)이라 Pro가 적용되지 않습니다. 업데이트 기간 안의 버전을 쓰거나 키를 갱신하세요."; return false; }
        // Reads only the result that OnOnlineResult stored, so no network access happens here; any
        // non-null reason blocks Pro.
        string blk = OnlineBlockReason(li);               // v3.0.0: 온라인 확인 결과가 저장돼 있으면
        if (blk != null) { why = blk; return false; }
        if (Lic.IsTicket(li.Scope)) {                     // v2.9.0: 횟수권 — 이 USB 에서만
            string usbNote;
            string myUsb = UsbCodeForExe(out usbNote);
            if (myUsb == null) { why = "이 횟수권은 USB 전용입니다. 해당 USB 안의 ShareMedic.exe를 실행하세요. (" + usbNote + ")"; return false; }
            if (myUsb != li.Hwid) { why = "다른 USB용으로 발급된 키입니다. 이 프로그램이 들어 있는 USB의 라이선스가 아닙니다."; return false; }
            // The decision's message becomes why in every case, even when Pro is granted, so
            // callers can show ticket status.
            TicketLogic.Decision d = TicketDecisionFor(li, myUsb);
            why = d.Message;
            return d.Kind == TicketLogic.Kind.Active;     // Pro 는 '오늘 1회 소모' 시점에만 켜짐
        }
        if (li.Scope == "USB") {                          // v2.8.0: 이 USB 에서만 Pro
            string usbNote;
            string myUsb = UsbCodeForExe(out usbNote);
            if (myUsb == null) { why = "이 라이선스는 USB 전용입니다. 해당 USB 안의 ShareMedic.exe를 실행하세요. (" + usbNote + ")"; return false; }
            if (myUsb != li.Hwid) { why = "다른 USB용으로 발급된 키입니다. 이 프로그램이 들어 있는 USB의 라이선스가 아닙니다."; return false; }
            return true;
        }
        // An empty Hwid means the key is not bound to a machine; otherwise the normalized machine
        // code must match exactly.
        if (li.Hwid.Length > 0 && li.Hwid != Lic.NormHwid(MachineCode())) { why = "다른 PC용으로 발급된 키입니다. (이 PC의 장치 코드와 다릅니다)"; return false; }
        // A null result means activation passed; any text is the blocking reason.
        string actProb = Lic.ActivationProblem(li, GetReg(LicRegKey, "Activation") as string, Lic.PubKey(), MachineCode());
        if (actProb != null) { why = actProb; return false; }
        return true;
    }

    // ---- 횟수권 (v2.9.0) ----

    static string TicketUsePath {
        get {
            // The use record lives next to the executable; null when the path cannot be built, and
            // every caller skips null.
            try { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ShareMedic.use"); }
            catch { return null; }
        }
    }

    /// <summary>
    /// Whole seconds since the Unix epoch in UTC, so stored timestamps do not depend on the local
    /// time zone.
    /// </summary>
    static long NowUtc() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
    /// <summary>
    /// The local date packed as an eight-digit yyyyMMdd integer, so later days compare as larger
    /// numbers.
    /// </summary>
    static int TodayYmd() { return int.Parse(DateTime.Now.ToString("yyyyMMdd")); }

    /// <summary>
    /// Registry memory is kept per license id under "Use_" plus the id; any failure leaves all
    /// three outputs at zero, read as no recorded use.
    /// </summary>
    void TicketReadMem(string licId, out int consumed, out long lastSeen, out long pcStart) {
        consumed = 0; lastSeen = 0; pcStart = 0;
        try { TicketLogic.MemParse(GetReg(LicRegKey, "Use_" + licId) as string, out consumed, out lastSeen, out pcStart); } catch { }
    }
    /// <summary>
    /// Failures are swallowed: the files hold the primary record, and this copy only lets
    /// TicketSync restore a count the files lost.
    /// </summary>
    void TicketWriteMem(string licId, int consumed, long lastSeen, long pcStart) {
        try { SetRegString(LicRegKey, "Use_" + licId, TicketLogic.MemFormat(consumed, lastSeen, pcStart), false); } catch { }
    }

    // 파일 두 곳(ShareMedic.license / ShareMedic.use)에서 이 라이선스의 최고 진행 상태를 읽는다.
    // 하나라도 읽혔는데 전부 조작으로 판정되면 tampered=true.
    TicketRecord TicketReadFiles(string licId, string usbCode, out bool tampered) {
        // Reads both files and keeps the furthest-advanced valid record, merging when both parse.
        tampered = false;
        TicketRecord best = null;
        int badRecords = 0;
        string[] paths = new string[] { LicFilePath, TicketUsePath };
        foreach (string p in paths) {
            try {
                if (p == null || !File.Exists(p)) continue;
                string why;
                // A non-null why marks a record that Parse rejected; it counts as bad and is never
                // merged.
                TicketRecord r = TicketLogic.Parse(File.ReadAllText(p, Encoding.UTF8), licId, usbCode, out why);
                if (why != null) badRecords++;
                else if (r != null) best = TicketLogic.Merge(best, r);
            } catch { }
        }
        // Tampered needs at least one rejected file and no usable record. For example, a rejected
        // license file plus a valid use file gives a record and tampered false. With no files at
        // all, both stay false and null.
        tampered = badRecords > 0 && best == null;
        return best;
    }

    /// <summary>
    /// Feeds Decide the best file record, the registry memory, a per-PC tag derived from machine
    /// code and license id, UTC seconds and the local date; the total number of uses comes from the
    /// scope.
    /// </summary>
    TicketLogic.Decision TicketDecisionFor(LicenseInfo li, string usbCode) {
        bool tampered;
        TicketRecord disk = TicketReadFiles(li.Id, usbCode, out tampered);
        int mc; long ml, mp;
        TicketReadMem(li.Id, out mc, out ml, out mp);
        return TicketLogic.Decide(Lic.TicketUses(li.Scope), li.UseUntil, disk, tampered, mc, ml, mp,
            TicketLogic.PcTag(MachineCode(), li.Id), NowUtc(), TodayYmd());
    }

    // 키 원문(SM1-...) — 파일 쓰기·온라인 확인용
    string TicketKeyText() {
        // Prefers the license file, taking its first trimmed line that starts with SM1-.
        try {
            string p = LicFilePath;
            if (p != null && File.Exists(p)) {
                foreach (string line in File.ReadAllText(p, Encoding.UTF8).Split(new[] { '\n' })) {
                    string t = line.Trim();
                    if (t.StartsWith("SM1-", StringComparison.Ordinal)) return t;
                }
            }
        } catch { }
        // Falls back to the registry value, cutting from the first SM1- to the next whitespace so
        // surrounding text in the stored value is dropped.
        try {
            string v = GetReg(LicRegKey, "License") as string;
            int i = v == null ? -1 : v.IndexOf("SM1-", StringComparison.Ordinal);
            if (i >= 0) return v.Substring(i).Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)[0];
        } catch { }
        // Null when neither source holds a key; TicketSaveFiles then writes only the use file.
        return null;
    }

    /// <summary>
    /// Text goes to path.tmp first so the target is replaced only by a fully written file. If
    /// Replace or Move throws, copying over the target is the fallback. The finally block removes a
    /// leftover temp file in every case.
    /// </summary>
    static void TicketWriteFile(string path, string text) {
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, text, Encoding.UTF8);
        try {
            if (File.Exists(path)) File.Replace(tmp, path, null);    // 원자적 교체 — 쓰기 도중 끊겨도 파일이 깨지지 않음
            else File.Move(tmp, path);
        } catch { File.Copy(tmp, path, true); }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }

    // 진행 상태를 파일 두 곳에 쓴다 (라이선스 파일은 키가 있을 때만 키+기록 합본으로 갱신).
    bool TicketSaveFiles(string usbCode, TicketRecord r) {
        // Both files get the same serialized record; the license file gets the key line first so
        // LoadLicense and TicketKeyText still find the key there.
        string recText = TicketLogic.Serialize(r, usbCode);
        bool any = false;
        try { string up = TicketUsePath; if (up != null) { TicketWriteFile(up, recText + "\r\n"); any = true; } } catch { }
        try {
            string key = TicketKeyText();
            string lp = LicFilePath;
            if (key != null && lp != null) { TicketWriteFile(lp, key + "\r\n" + recText + "\r\n"); any = true; }
        } catch { }
        // True if at least one file was written; TicketStartSession refuses to count a use when
        // this is false.
        return any;
    }

    // 동기화: 기록 조각을 파일↔레지스트리 사이에서 맞추고, lastseen 을 갱신한다.
    void TicketSync(LicenseInfo li, string usbCode) {
        try {
            bool tampered;
            TicketRecord disk = TicketReadFiles(li.Id, usbCode, out tampered);
            if (disk == null) return;                                        // 파일이 없거나 전부 조작
            int mc; long ml, mp;
            TicketReadMem(li.Id, out mc, out ml, out mp);
            // Touch updates the record's last-seen time to now and reports whether that changed
            // it.
            bool changed = TicketLogic.Touch(disk, NowUtc());
            if (mc > disk.Consumed) { disk.Consumed = mc; changed = true; }  // 레지스트리에만 남은 사용 이력 → 파일로 복구
            string diskText = TicketLogic.Serialize(disk, usbCode);
            if (!changed) {                                                  // 파일에 빠진 조각 보정
                string[] ps = new string[] { LicFilePath, TicketUsePath };
                foreach (string p in ps) {
                    // A file needs rewriting if it is absent or does not contain the exact
                    // serialized record, which repairs a deleted or stale copy.
                    try { if (p != null && (!File.Exists(p) || !File.ReadAllText(p, Encoding.UTF8).Contains(diskText))) { changed = true; break; } } catch { }
                }
            }
            if (changed) TicketSaveFiles(usbCode, disk);
            // The registry takes the larger of each value, so it never moves behind either source;
            // pcStart is kept unchanged.
            TicketWriteMem(li.Id, Math.Max(mc, disk.Consumed), Math.Max(ml, disk.LastSeen), mp);
        } catch { }
    }

    // 오늘·이 PC의 첫 사용 — 진행 상태를 기록으로 저장하고 1회를 차감한다. 성공하면 true.
    bool TicketStartSession(string feature) {
        // Works on the form's lic field, so it relies on LoadLicense having loaded a ticket
        // license for this USB.
        string usbNote;
        string myUsb = UsbCodeForExe(out usbNote);
        if (myUsb == null) return false;
        bool tampered;
        TicketRecord disk = TicketReadFiles(lic.Id, myUsb, out tampered);
        int mc; long ml, mp;
        TicketReadMem(lic.Id, out mc, out ml, out mp);
        long now = NowUtc();
        // Consume starts from the disk record and the registry count, so a use that survives only
        // in the registry is still counted.
        TicketRecord r = TicketLogic.Consume(disk, lic.Id, mc, TicketLogic.PcTag(MachineCode(), lic.Id), now);
        // Files are written before the registry; if both file writes fail, nothing is stored and
        // no use is deducted.
        if (!TicketSaveFiles(myUsb, r)) {
            MessageBox.Show("횟수권 사용 기록을 USB 에 쓰지 못했습니다. (USB 가 쓰기 금지이거나 분리되었을 수 있습니다)\n횟수는 차감하지 않았습니다. USB 를 확인한 뒤 다시 시도하세요.", "횟수권");
            return false;
        }
        // pcStart = now marks the start of this PC's 24-hour window.
        TicketWriteMem(lic.Id, r.Consumed, r.LastSeen, now);
        // Remaining is clamped at zero; for example, 10 uses with 10 consumed shows 0 rather than
        // a negative number.
        Log("횟수권 1회를 사용했습니다 (" + feature + "). 남은 횟수: " + Math.Max(0, Lic.TicketUses(lic.Scope) - r.Consumed) + "회 · 이 PC 에서 24시간 사용 가능", System.Drawing.Color.DarkOrange);
        // Reloading turns ticketDec into Active and sets isPro, so the return value reflects the
        // fresh decision rather than assuming success.
        LoadLicense();
        RefreshLicenseUi();
        return isPro;
    }

    // ProGate 안의 횟수권 분기: 사용 계속 / 새 사용 / 차단. abort = true 면 기능 실행을 중단한다.
    bool TicketGate(string feature, out bool abort) {
        // Uses the decision cached by LoadLicense; ProGate reloads just before calling this, so
        // the decision is current.
        abort = false;
        TicketLogic.Decision d = ticketDec;
        // No ticket decision: returns without abort, so ProGate falls through to the free trial.
        if (d == null) return false;
        switch (d.Kind) {
        case TicketLogic.Kind.NeedConsume: {
            // The expiry shown in the prompt is local now plus DaySeconds.
            string expire = DateTime.Now.AddSeconds(TicketLogic.DaySeconds).ToString("M월 d일 HH:mm");
            // Declining sets abort, so the feature does not run and no free trial is spent
            // instead.
            if (MessageBox.Show(TicketText.ConsumePrompt(feature, Environment.MachineName, d.Remaining, expire, Lic.D(lic.UseUntil)),
                    "횟수권", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { abort = true; return false; }
            if (TicketStartSession(feature)) return true;
            abort = true; return false;
        }
        // Clock-back and tampered records show their message and abort rather than falling through
        // to the trial.
        case TicketLogic.Kind.ClockBack:
        case TicketLogic.Kind.Tampered:
            MessageBox.Show(d.Message, "횟수권");
            abort = true; return false;
        default:                                  // 그 밖의 경우 — 로그만 남기고 무료판으로
            Log("횟수권: " + d.Message, System.Drawing.Color.DarkOrange);
            // Returning false without abort lets ProGate offer a free trial or the purchase
            // prompt.
            return false;
        }
    }

    // 저장된 온라인 확인 결과가 '차단'이면 그 사유(없으면 null) — 비동기라 결과는 레지스트리에 저장해 뒀다가 다음 판정에 반영한다.
    string OnlineBlockReason(LicenseInfo li) {
        // Any failure along the way returns null, which EvalPro reads as not blocked.
        try {
            if (li == null || !li.Valid) return null;
            string licId, token;
            if (!OnlineCheck.CacheParse(GetReg(LicRegKey, OnlineBlockValue) as string, out licId, out token)) return null;
            // A cached result for another license id is ignored, so applying a different key
            // escapes a stale block.
            if (licId != li.Id) return null;
            byte[] pub = Lic.PubKey();
            if (pub == null) return null;
            // Math.Min keeps Substring from throwing on a token shorter than the prefix; the
            // prefix itself is checked on the next test.
            string body = token.Substring(Math.Min(5, token.Length));     // SMC1-
            string[] pr = body.Split(new[] { '.' });
            if (!token.StartsWith("SMC1-") || pr.Length != 2) return null;
            byte[] tb = Lic.FromB64U(pr[0]); byte[] sig = Lic.FromB64U(pr[1]);
            // The payload must verify against the embedded public key before any field is trusted
            // as a block.
            if (!P256.Verify(pub, tb, sig)) return null;
            // The payload is pipe-separated: field 0 is the tag, 1 the status, 2 the license id
            // and 5 the note shown to the user.
            string[] f = Encoding.UTF8.GetString(tb).Split(new[] { '|' });
            if (f.Length < 6 || f[0] != "SMC1" || f[2] != li.Id) return null;
            // Only the revoked and replaced statuses block; any other status returns null.
            if (f[1] != "revoked" && f[1] != "replaced") return null;
            return OnlineCheck.BlockMessage(f[1], f[5]);
        } catch { return null; }
    }

    // 온라인 확인 시작 — 네트워크 스레드에서 키·장치 코드에 서명된 토큰을 받아 파싱·서명 검증하고 UI 스레드로 되돌린다.
    // 인터넷이 없거나 서버가 응답하지 않으면 아무 일도 하지 않는다(오프라인 정책).
    void StartOnlineCheck() {
        try {
            if (!lic.Valid) return;
            string key = TicketKeyText();
            if (key == null) {                                              // 파일이 사라졌으면 레지스트리 키
                try {
                    string v = GetReg(LicRegKey, "License") as string;
                    int i = v == null ? -1 : v.IndexOf("SM1-", StringComparison.Ordinal);
                    if (i >= 0) key = v.Substring(i).Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)[0];
                } catch { }
            }
            if (key == null) return;
            // Snapshot of the license being checked, so the reply can be matched against whatever
            // key is loaded when it arrives.
            LicenseInfo expect = lic;
            string dev = Lic.NormHwid(MachineCode());
            // The nonce is sent with the request and checked again in Parse, tying the reply to
            // this request.
            string nonce = OnlineCheck.NewNonce(new Random());
            Thread t = new Thread(delegate() {
                string err;
                string resp = null;
                // Any exception leaves resp null, which flows through as a missing token.
                try { resp = HttpPostText(Program.ShopUrl + "/license_check.php", OnlineCheck.Form(key, dev, "4.0.52", nonce), 8000, out err); } catch { resp = null; }
                string token = null;
                // The token is pulled out of the JSON reply with a regex; no match leaves it null
                // for Parse to reject.
                try { Match m = Regex.Match(resp ?? "", "\"token\"\\s*:\\s*\"([^\"]+)\""); if (m.Success) token = m.Groups[1].Value; } catch { }
                long now = NowUtc();
                // Parsing and signature checking happen on the worker thread; only the final
                // result is marshalled to the UI.
                OnlineCheck.Verdict v = OnlineCheck.Parse(token, SafePubKey(), expect.Id, nonce, now, P256.Verify);
                // BeginInvoke can throw once the form's handle is gone; the result is then
                // dropped.
                try { BeginInvoke((Action)delegate() { OnOnlineResult(expect, v, now); }); } catch { }
            });
            // A background thread does not keep the process alive if the window closes during the
            // request.
            t.IsBackground = true; t.Start();
        } catch { }
    }

    // 온라인 확인 결과 (UI 스레드)
    void OnOnlineResult(LicenseInfo expect, OnlineCheck.Verdict v, long now) {
        if (!lic.Valid || lic.Id != expect.Id) return;                       // 확인하는 사이 키가 바뀜
        // A rejected or missing verdict stores nothing, so any earlier cached block stays in
        // force.
        if (v == null || v.Reject != null) { onlineState = "offline"; Log("온라인 라이선스 확인을 하지 못했습니다(인터넷이 없거나 서버가 응답하지 않음). 계속 사용할 수 있습니다.", System.Drawing.Color.DimGray); return; }
        if (OnlineCheck.Block(v)) {                                          // 환불·차단·다른 PC로 바뀜 → Pro 해제
            // Caching the signed token lets OnlineBlockReason re-verify it and keep Pro blocked on
            // later starts, even offline.
            try { SetRegString(LicRegKey, OnlineBlockValue, OnlineCheck.CacheFormat(expect.Id, v.Token), false); } catch { }
            onlineState = "blocked";
            // Captured before reloading, so the warning dialog appears only when Pro was actually
            // lost.
            bool wasPro = isPro;
            LoadLicense();
            RefreshLicenseUi();
            Log("온라인 라이선스 확인: " + OnlineCheck.BlockMessage(v.Status, v.Note), System.Drawing.Color.Firebrick);
            if (wasPro) MessageBox.Show(OnlineCheck.BlockMessage(v.Status, v.Note), "라이선스", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Must be read before the cached value is deleted on the next line.
        bool wasBlocked = OnlineBlockReason(expect) != null;
        try { using (RegistryKey root = HKLM) using (RegistryKey k = root.OpenSubKey(LicRegKey, true)) { if (k != null) k.DeleteValue(OnlineBlockValue, false); } } catch { }
        try { SetRegString(LicRegKey, OnlineOkValue, now.ToString(), false); } catch { }
        onlineState = "ok";
        // Kept in memory so OnlineStatusLine need not read the registry again.
        onlineOkAt = now;
        if (wasBlocked) { LoadLicense(); RefreshLicenseUi(); Log("온라인 라이선스 확인: 정상으로 돌아왔습니다.", System.Drawing.Color.ForestGreen); }
    }

    // 라이선스 창에 표시할 온라인 확인 상태
    string OnlineStatusLine() {
        // onlineOkAt is zero until a check succeeds this session; the registry then supplies the
        // last stored success time.
        long ok = onlineOkAt;
        if (ok == 0) { try { long.TryParse(GetReg(LicRegKey, OnlineOkValue) as string, out ok); } catch { } }
        // An unset state with a stored success time is shown as ok.
        return OnlineCheck.StatusLine(onlineState == "" && ok > 0 ? "ok" : onlineState, ok, NowUtc());
    }

    void LoadLicense() {
        // The file candidate is added before the registry one, so it wins ties.
        List<string> candidates = new List<string>();
        try { string p = LicFilePath; if (p != null && File.Exists(p)) candidates.Add(File.ReadAllText(p, Encoding.UTF8)); } catch { }
        try { string v = GetReg(LicRegKey, "License") as string; if (!string.IsNullOrEmpty(v)) candidates.Add(v); } catch { }
        byte[] pub = Lic.PubKey();
        LicenseInfo best = null; bool bestPro = false; string bestNote = "";
        foreach (string c in candidates) {
            LicenseInfo li = Lic.Parse(c, pub);
            string why;
            bool p = EvalPro(li, out why);
            // The first candidate is taken; a later one replaces it only if it is Pro and the
            // current one is not, or if neither is Pro and only the new one is valid. For example,
            // a valid non-Pro file key loses to a Pro registry key, and two Pro keys keep the file
            // key.
            if (best == null || (p && !bestPro) || (!bestPro && !best.Valid && li.Valid)) { best = li; bestPro = p; bestNote = why; }
        }
        // With no candidates, an empty LicenseInfo stands in so later code never sees a null lic.
        lic = best ?? new LicenseInfo();
        isPro = bestPro;
        licNote = bestNote;
        // Ticket state is reset on every load and rebuilt only for a ticket key run from its own
        // USB.
        ticketMode = false; ticketDec = null; ticketUsb = "";
        if (lic.Valid && Lic.IsTicket(lic.Scope)) {
            string usbNote;
            string myUsb = UsbCodeForExe(out usbNote);
            // Ticket mode needs the exe to run from the USB the key was issued for.
            if (myUsb != null && myUsb == lic.Hwid) {
                ticketMode = true; ticketUsb = myUsb;
                TicketSync(lic, myUsb);                    // 파일↔레지스트리 복구 + 첫 판정
                ticketDec = TicketDecisionFor(lic, myUsb);
            }
        }
    }

    // 키 적용 (alsoFile = true 면 exe 폴더에도 저장)
    string ApplyLicenseKey(string key, bool alsoFile) {
        // lastKeyDetail is read back by the dialog through a callback.
        lastKeyDetail = "";
        LicenseInfo li = Lic.Parse(key, Lic.PubKey());
        if (!li.Valid) { lastKeyDetail = li.ErrorDetail ?? ""; return "✖ " + li.Error; }
        string why;
        // Evaluated before saving only to build the result message; the state actually used comes
        // from LoadLicense below.
        bool pro = EvalPro(li, out why);
        string saved = "";
        try { SetRegString(LicRegKey, "License", key.Trim(), false); saved += "이 PC에 저장했습니다. "; }
        catch (Exception ex) { saved += "(PC 저장 실패: " + ex.Message + ") "; }
        // Ticket keys are always written to the exe folder because their use record is kept next
        // to the exe.
        if (alsoFile || Lic.IsTicket(li.Scope)) {
            try { File.WriteAllText(LicFilePath, key.Trim() + "\r\n", Encoding.UTF8); saved += "exe 폴더에도 저장했습니다. "; }
            catch (Exception ex) { saved += "(파일 저장 실패: " + ex.Message + ") "; }
        }
        // LoadLicense may settle on another candidate, such as an existing Pro key in the file,
        // rather than the key just applied.
        LoadLicense();
        RefreshLicenseUi();
        // An activation key that is not yet Pro gets the activation offer after this handler
        // returns.
        if (li.Valid && Lic.IsActivation(li.Scope) && !pro)
            BeginInvoke((Action)delegate() { OfferActivation(); });
        // Ticket keys are judged by ticketMode rather than pro, because ticket Pro only starts
        // once a use is consumed.
        if (li.Valid && Lic.IsTicket(li.Scope))
            return ticketMode ? "✔ " + TicketText.ApplyOk(Lic.TicketUses(li.Scope), Lic.D(li.UseUntil)) + " " + saved
                              : "⚠ 유효한 횟수권 키이지만 사용할 수 없습니다: " + why + " " + saved;
        return pro ? "✔ Pro 라이선스가 적용되었습니다 (" + li.Name + "). " + saved
                   : "⚠ 유효한 키이지만 이 버전에는 Pro가 적용되지 않습니다: " + why + " " + saved;
    }

    string RemoveLicense() {
        // Removes only the License value and the license file; the Use_ memory, the use file and
        // the online cache stay.
        try { using (RegistryKey root = HKLM) using (RegistryKey k = root.OpenSubKey(LicRegKey, true)) { if (k != null) k.DeleteValue("License", false); } } catch { }
        try { string p = LicFilePath; if (p != null && File.Exists(p)) File.Delete(p); } catch { }
        LoadLicense();
        RefreshLicenseUi();
        return "라이선스를 삭제했습니다. 무료판으로 동작합니다.";
    }

    // ---- 기능별 무료 체험 + Pro 게이트 ----
    static string TrialSig(int n) { return Lic.ToHex(P256.Sha(Encoding.UTF8.GetBytes("SMT1|" + n + "|" + MachineCode()))).Substring(0, 8); }
    /// <summary>
    /// The stored value is "n.sig", where sig is the first eight hex digits of a hash over n and
    /// this machine code, so a value copied from another PC does not verify.
    /// </summary>
    int TrialUsedCount() {
        string v = null;
        try { v = GetReg(LicRegKey, "Trial") as string; } catch { }
        if (string.IsNullOrEmpty(v)) return 0;
        string[] sp = v.Split(new[] { '.' });
        int n;
        // For example, "2." followed by the matching sig for 2 yields 2 used.
        if (sp.Length != 2 || !int.TryParse(sp[0], out n) || sp[1] != TrialSig(n)) return 3;   // 서명이 맞지 않으면 다 쓴 것으로 간주
        // Clamped to 0..3, so TrialLeft stays between 0 and 3.
        return Math.Min(Math.Max(n, 0), 3);
    }
    int TrialLeft() { return 3 - TrialUsedCount(); }

    // Pro가 필요한(돈을 버는) 기능 시작 시 호출. 무료 체험이 남으면 한 번 소모하고 true 를 돌려준다.
    bool ProGate(string feature, bool allowTrial = false) {
        // Re-evaluates before every gated start so an expired 24-hour window is not still treated
        // as active.
        if (ticketMode) { LoadLicense(); RefreshLicenseUi(); }   // 한 화면이 열린 채 24시간이 지났을 수 있으니 시작할 때마다 다시 판정한다
        if (isPro) return true;
        if (ticketMode) {                                    // v2.9.0: 횟수권 — 범위는 '이 기능'이 아니라 'Pro 기능 전체'
            bool aborted;
            // A true result means a ticket session is active or was just started.
            if (TicketGate(feature, out aborted)) return true;
            if (aborted) return false;
        }
        // The trial is used only when ticket handling neither granted nor aborted the start.
        int left = TrialLeft();
        if (allowTrial && left > 0) {
            // The new count is used+1; for example, with 3 left it stores "1." plus the sig for 1.
            try { SetRegString(LicRegKey, "Trial", (3 - left + 1) + "." + TrialSig(3 - left + 1), false); } catch { }
            Log("무료 체험 1회를 사용했습니다 (" + feature + "). 남은 체험: " + (left - 1) + "회", System.Drawing.Color.DarkOrange);
            RefreshLicenseUi();
            return true;
        }
        string msg = "'" + feature + "' 기능은 Pro 라이선스에서 사용할 수 있습니다." + (allowTrial ? "\n(무료 체험 " + 3 + "회를 모두 사용했습니다)" : "")
                   + "\n\n• 무료판: 점검, PC 찾기, 연결하기, 안내·해결은 계속 무료입니다.\n• Pro: 설정 자동 적용, 공유 폴더 만들기, 리포트·안내문 복사 등"
                   + "\n\n라이선스 화면을 열까요?";
        // Answering Yes opens the license dialog modally before isPro is read.
        if (MessageBox.Show(msg, "Pro 기능", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            ShowLicenseDialog();
        // Returns isPro after the dialog, so applying a Pro key there lets the feature go ahead
        // immediately.
        return isPro;
    }

    string LicenseStatusText() {
        StringBuilder sb = new StringBuilder();
        // A cached online block is listed first, whatever edition branch follows.
        string blk = OnlineBlockReason(lic);
        if (blk != null) sb.AppendLine("※ " + blk);
        // Ticket mode takes priority over the Pro and free branches, matching the sidebar order in
        // RefreshLicenseUi.
        if (ticketMode && ticketDec != null) {
            string todayLine = ticketDec.Kind == TicketLogic.Kind.Active
                ? "이 PC 의 24시간 사용: 진행 중 (~" + TicketLogic.ToLocal(ticketDec.ActiveUntil).ToString("M월 d일 HH:mm") + ")"
                : "이 PC 의 24시간 사용: 없음 (" + ticketDec.Message + ")";
            sb.AppendLine(TicketText.Status(Lic.TicketUses(lic.Scope), ticketDec.Consumed, Lic.D(lic.UseUntil), todayLine));
            sb.AppendLine("사용자/업체: " + lic.Name + "      라이선스 ID: " + lic.Id);
        } else if (isPro) {
            sb.AppendLine("에디션: Pro (정식)");
            sb.AppendLine("사용자/업체: " + lic.Name + "      라이선스 ID: " + lic.Id);
            sb.AppendLine("발급일: " + Lic.D(lic.Issued) + "      업데이트 기간: ~ " + Lic.D(lic.UpdatesUntil));
            sb.AppendLine("이 프로그램 빌드 2026-11-23 → Pro 적용됨");
            sb.AppendLine(Lic.IsActivation(lic.Scope) ? ("사용 범위: 최대 " + Lic.ActSeats(lic.Scope) + "대까지 PC 등록 (이 PC는 등록됨)") : lic.Scope == "USB" ? "사용 범위: 이 USB 전용 (복사본에서는 무료판)" : (lic.Hwid.Length > 0 ? "사용 범위: 이 PC 전용" : "사용 범위: 업체 라이선스 (여러 PC에서 사용 가능)"));
            sb.AppendLine("※ 키의 업데이트 기간이 지나도 이 버전은 계속 Pro로 사용할 수 있습니다.");
        } else {
            sb.AppendLine("에디션: 무료판");
            sb.AppendLine("무료 체험: 남은 " + TrialLeft() + "회 / " + 3 + "회  (공유 폴더 만들기 에만 사용)");
            sb.AppendLine("무료 기능: 점검, PC 찾기, 연결하기, 안내·해결");
            if (lic.Valid) sb.AppendLine("※ 유효한 키가 있지만 적용되지 않았습니다: " + licNote);
            else if (Lic.PubKey() == null) sb.AppendLine("※ 이 빌드에는 라이선스 공개키가 없어 키를 확인할 수 없습니다 (미설정 빌드).");
        }
        // The fingerprint comes from the key actually embedded in this build; a null key is noted
        // on the same line.
        byte[] curPub = null; try { curPub = Lic.PubKey(); } catch { }   // 실제로 붙어 있는 공개키의 지문
        sb.AppendLine("서명 키 지문: " + Lic.Fingerprint(curPub) + (curPub == null ? "  (이 프로그램에는 공개키가 들어 있지 않습니다)" : ""));
        if (lic.Valid) {                                   // v3.0.0: 키 저장 위치·이동성 안내
            bool hasReg = false, hasFile = false;
            try { hasReg = !string.IsNullOrEmpty(GetReg(LicRegKey, "License") as string); } catch { }
            try { string p = LicFilePath; hasFile = p != null && File.Exists(p); } catch { }
            // Where the key is stored and whether the program runs from removable media decide the
            // portability note.
            sb.AppendLine(Lic.PortabilityNote(hasReg, hasFile, RunningFromRemovable(), lic.Scope));
        }
        string pexe = UsbCodeLine(); if (pexe != "") sb.AppendLine("이 프로그램이 실행 중인 USB 코드: " + pexe);
        // Shows the machine code only for activation keys, with an activation hint while Pro is
        // off.
        if (lic.Valid && Lic.IsActivation(lic.Scope)) sb.AppendLine("이 PC의 장치 코드: " + MachineCode() + (isPro ? "" : "   → 도구 메뉴의 [이 PC 활성화]를 누르세요."));
        if (lic.Valid) sb.AppendLine(OnlineStatusLine());          // v3.0.0: 온라인 확인 상태
        return sb.ToString();
    }

    void RefreshLicenseUi() {
        // The label may not exist yet, so only the window title is updated then.
        if (lblEdition != null) {
            if (ticketMode && ticketDec != null && ticketDec.Kind == TicketLogic.Kind.Active) {
                lblEdition.Text = TicketText.SidebarActive(TicketLogic.ToLocal(ticketDec.ActiveUntil).ToString("M/d HH:mm"));
                lblEdition.ForeColor = Theme.SideOk;
            } else if (ticketMode && ticketDec != null) {
                lblEdition.Text = TicketText.SidebarIdle(ticketDec.Remaining);
                // An idle ticket turns red once no uses remain.
                lblEdition.ForeColor = ticketDec.Remaining > 0 ? Theme.SideOk : Color.FromArgb(255, 140, 140);
            } else if (isPro) {
                lblEdition.Text = "Pro  ·  " + lic.Name;
                lblEdition.ForeColor = Theme.SideOk;
            } else {
                int left = TrialLeft();
                lblEdition.Text = "무료판  ·  체험 " + left + "회 남음";
                // Red once all free trials are used up.
                lblEdition.ForeColor = left > 0 ? Theme.SideWarn : Color.FromArgb(255, 140, 140);
            }
        }
        Text = "ShareMedic v4.0.52" + (isPro ? " [Pro]" : ticketMode ? " [횟수권]" : " [무료판]") + " (2026-11-23) - Windows 공유/네트워크/프린터 오류 응급처치  |  pcsupport.example";
    }

    void ShowLicenseDialog() {
        string lsUsb;
        string usbCode = UsbCodeForExe(out lsUsb);
        string usbPretty = usbCode == null ? null : UsbId.Pretty(usbCode);
        // The dialog gets callbacks for status, applying and removing keys, buying and USB tools,
        // so it works on this form's state; RefreshLicenseUi runs after it closes.
        using (LicenseDialog dlg = new LicenseDialog(LicenseStatusText, MachineCode(), ApplyLicenseKey, RemoveLicense,
            delegate() { OpenSite("/buy.php", true); },
            RunningFromRemovable() && CanWriteExeFolder(),
            delegate() { return lastKeyDetail; },
            usbPretty, lsUsb,
            delegate() { ToolUsbBundle(); },
            delegate(string code) { OpenSite(UsbTool.BuyPath(code, "usb"), true); },
            delegate() { ShowUsbPicker(); },
            delegate() { OpenSite(UsbTool.BuyPath(MachineCode(), "pc"), true); }))
            dlg.ShowDialog(this);
        RefreshLicenseUi();
    }

    /// <summary>
    /// A service passes only when its registry Start value is 2 and it is running; each failure
    /// lists its display name, start type and run state.
    /// </summary>
    CheckResult CheckServices(params string[] names) {
        List<string> bad = new List<string>();
        foreach (string n in names) {
            try {
                using (ServiceController sc = new ServiceController(n)) {
                    ServiceControllerStatus st = sc.Status;
                    int? start = GetRegInt(@"SYSTEM\CurrentControlSet\Services\" + n, "Start");
                    // For example, a running service set to manual is still reported, shown as
                    // manual and running.
                    if (start != 2 || st != ServiceControllerStatus.Running) bad.Add(sc.DisplayName + "[" + StartName(start) + "/" + (st == ServiceControllerStatus.Running ? "실행 중" : "중지") + "]");
                }
            } catch { bad.Add(n + "(없음)"); }
        }
        return bad.Count == 0 ? new CheckResult(true, "정상 (자동 / 실행 중)") : new CheckResult(false, "조치 필요: " + string.Join(", ", bad.ToArray()));
    }

    /// <summary>
    /// Maps the registry Start values 2, 3 and 4; anything else, or a missing value, shows as a
    /// question mark.
    /// </summary>
    static string StartName(int? v) { if (v.HasValue) { switch (v.Value) { case 2: return "자동"; case 3: return "수동"; case 4: return "사용 안 함"; } } return "?"; }

    void FixServices(params string[] names) {
        foreach (string n in names) {
            string disp = n;
            // Reading DisplayName throws when the service does not exist, which is how missing
            // services are skipped.
            try { using (ServiceController sv = new ServiceController(n)) disp = sv.DisplayName; }
            catch { Log("  - " + n + " : 이 PC에 없는 서비스 (건너뜀)", System.Drawing.Color.DarkOrange); continue; }
            try {
                // (v2.7.0) 바꾸기 전에 '원래 상태'를 따로 적어 둔다 → 되돌릴 때 사용.
                try {
                    // The original start value and run state are noted before any change, so the
                    // change log can restore them.
                    string regStart = null; bool wasRunning = false;
                    using (RegistryKey root = HKLM) using (RegistryKey k = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + n)) if (k != null) regStart = Convert.ToString(k.GetValue("Start"));
                    using (ServiceController sv = new ServiceController(n)) wasRunning = sv.Status == ServiceControllerStatus.Running;
                    ChangeLog.Note("svc", n, (regStart ?? "?") + "/" + (wasRunning ? "Running" : "Stopped"), "2/Running");
                } catch { }
                // sc.exe needs the space after "start=" for the option to parse.
                RunProc(Path.Combine(Sys32, "sc.exe"), "config " + n + " start= auto", true, 180);
                using (ServiceController sv = new ServiceController(n)) {
                    if (sv.Status != ServiceControllerStatus.Running) {
                        // Start is skipped if a start is already pending; WaitForStatus throws
                        // after 30 seconds, and the exception is logged as a failure.
                        if (sv.Status != ServiceControllerStatus.StartPending) sv.Start();
                        sv.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    }
                }
                Log("  - " + disp + " : 자동 / 시작됨", System.Drawing.Color.ForestGreen);
            } catch (Exception ex) { Log("  - " + disp + " : 실패 - " + ex.Message, System.Drawing.Color.Red); }
        }
    }

    void RestartService(string name) {
        string net = Path.Combine(Sys32, "net.exe");
        // The /y answers net stop's confirmation when dependent services must also stop.
        RunProc(net, "stop " + name + " /y", true, 180);
        RunProc(net, "start " + name, true, 180);
        using (ServiceController sv = new ServiceController(name)) {
            // A timeout is swallowed, and Refresh re-reads the status so the log shows the real
            // outcome.
            try { sv.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20)); } catch { }
            sv.Refresh();
            Log("  - " + sv.DisplayName + " : " + (sv.Status == ServiceControllerStatus.Running ? "재시작 완료" : "시작 실패 (" + sv.Status + ")"), sv.Status == ServiceControllerStatus.Running ? System.Drawing.Color.ForestGreen : System.Drawing.Color.Red);
        }
    }
}
