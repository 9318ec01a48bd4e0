/*
 * Runs the tool's follow-up actions: sending or filing error reports, rolling back a session's
 * changes, showing a share result, removing a share, checking settings after a reboot, opening
 * guest access and advising on failed connections. Most actions run net.exe or secedit.exe through
 * RunProc and hand the text output to helper classes such as Unshare, GuestOpen, PostReboot and
 * ShareResult, which make the decisions. Dialogs raised from worker code go through Ui. Entry
 * points refuse to start while the shared busy flag is set. Settings changes are recorded with
 * ChangeLog.Note so AutoRollback and CheckAfterReboot can later compare them with current values.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

// ============================================================================
//  ShareMedic - Windows 폴더 공유 진단/복구 도구
// ============================================================================

partial class MainForm : Form
{
    // ========================================================================
    //  오류 보고서 보내기
    // ========================================================================

    void ToolSendReport()
    {
        // The report dialog is refused while busy is set. The pending count passed to the dialog
        // is read once, when the dialog opens.
        if (busy) { MessageBox.Show("다른 작업이 진행 중입니다. 끝난 뒤 다시 시도하세요.", "ShareMedic"); return; }
        using (var dlg = new ReportDialog(PendingReports().Count))
        {
            // Rebuilds the preview from BuildReportText using the mask checkbox, then moves the
            // caret to 0 so the top of the report is visible. It runs on Shown and on every mask
            // toggle, so the preview matches what send and save will build.
            Action refresh = () =>
            {
                dlg.Preview.Text = BuildReportText(dlg.ChkMask.Checked);
                dlg.Preview.SelectionStart = 0;
            };
            dlg.Shown += delegate { refresh(); };
            dlg.ChkMask.CheckedChanged += delegate { refresh(); };

            // 보내기
            dlg.BtnSend.Click += delegate
            {
                dlg.LblStatus.Text = "보내는 중입니다...";
                dlg.LblStatus.ForeColor = Color.DimGray;
                dlg.BtnSend.Enabled = false;
                dlg.Cursor = Cursors.WaitCursor;
                // Lets the status text and wait cursor paint before the blocking send runs on the
                // UI thread.
                Application.DoEvents();
                string detail;
                string tag;
                // The body is rebuilt from BuildReportText with the current mask setting rather
                // than read from the preview box.
                string body = BuildReportText(dlg.ChkMask.Checked);
                string ver, bld;
                // The same version and build strings go to the online send and to the fallback
                // file, so a saved report carries the same metadata.
                ReportMeta(out ver, out bld);
                // The returned tag "ok" means the server accepted the report, and detail holds the
                // text for the status line. The finally block restores the cursor however the send
                // ends.
                try { tag = SendReportOnline(body, dlg.TxtContact.Text.Trim(), dlg.TxtNote.Text.Trim(), out detail, ver, bld); }
                finally { dlg.Cursor = Cursors.Default; }

                if (tag == "ok")
                {
                    dlg.LblStatus.Text = "✔ " + detail;
                    dlg.LblStatus.ForeColor = Color.ForestGreen;
                    Log("오류 보고서를 보냈습니다. " + detail, Color.ForestGreen);
                }
                else if (ReportLogic.ShouldKeepAsFile(tag))
                {
                    // A non-ok tag that ShouldKeepAsFile accepts keeps the report as a pending
                    // file with the same contact, note and metadata. SavePendingReport returns the
                    // path, or null with the reason in ferr.
                    string ferr;
                    string saved = SavePendingReport(body, dlg.TxtContact.Text.Trim(), dlg.TxtNote.Text.Trim(), out ferr, ver, bld);
                    if (saved != null)
                    {
                        dlg.LblStatus.Text = "⚠ " + detail + "\n파일로 보관했습니다: " + saved + "\n인터넷이 되면 이 창의 [보관된 N건 보내기]를 누르세요.";
                        dlg.LblStatus.ForeColor = Color.DarkOrange;
                        Log("오류 보고서를 보내지 못해 파일로 보관했습니다: " + saved, Color.DarkOrange);
                        try
                        {
                            // The resend button is relabelled with a fresh count; errors while
                            // recounting are ignored because the file is already saved.
                            dlg.BtnPending.Text = "보관된 " + PendingReports().Count + "건 보내기";
                            dlg.BtnPending.Enabled = true;
                        }
                        catch { }
                    }
                    else
                    {
                        dlg.LblStatus.Text = "✖ " + detail + "\n보관 파일도 만들지 못했습니다: " + ferr + "\n[파일로 저장(보관)]으로 다른 위치에 저장하세요.";
                        dlg.LblStatus.ForeColor = Color.Firebrick;
                        // Send is re-enabled only on the failure paths. After a success or a saved
                        // fallback it stays disabled, so the same body is not sent twice.
                        dlg.BtnSend.Enabled = true;
                    }
                }
                else
                {
                    // Any other tag is treated as a refusal by the server, and no file is kept.
                    dlg.LblStatus.Text = "✖ 서버가 보고서를 받지 않았습니다: " + detail;
                    dlg.LblStatus.ForeColor = Color.Firebrick;
                    dlg.BtnSend.Enabled = true;
                }
            };

            // 파일로 저장
            dlg.BtnSave.Click += delegate
            {
                string ver, bld;
                ReportMeta(out ver, out bld);
                string err;
                // Writes the same pending format as the fallback path, so this file can later go
                // out through the pending button.
                string saved = SavePendingReport(BuildReportText(dlg.ChkMask.Checked), dlg.TxtContact.Text.Trim(), dlg.TxtNote.Text.Trim(), out err, ver, bld);
                if (saved == null)
                {
                    dlg.LblStatus.Text = "✖ 저장하지 못했습니다: " + err;
                    dlg.LblStatus.ForeColor = Color.Firebrick;
                    return;
                }
                dlg.LblStatus.Text = "✔ 파일로 보관했습니다: " + saved + "\n나중에 [보관된 N건 보내기]를 누르거나, 이 파일을 개발자에게 직접 전달하세요.";
                dlg.LblStatus.ForeColor = Color.ForestGreen;
                Log("오류 보고서를 파일로 보관했습니다: " + saved, Color.ForestGreen);
                try
                {
                    dlg.BtnPending.Text = "보관된 " + PendingReports().Count + "건 보내기";
                    dlg.BtnPending.Enabled = true;
                }
                catch { }
                // Opens Explorer with the saved file selected; if that fails, nothing further
                // happens.
                try { Process.Start("explorer.exe", "/select,\"" + saved + "\""); } catch { }
            };

            // 보관된 것 한꺼번에 보내기
            dlg.BtnPending.Click += delegate
            {
                dlg.LblStatus.Text = "보관된 보고서를 보내는 중입니다...";
                dlg.LblStatus.ForeColor = Color.DimGray;
                dlg.Cursor = Cursors.WaitCursor;
                Application.DoEvents();
                string msg;
                // SendAllPending tries the stored reports and summarises the outcome in msg; the
                // finally block restores the cursor even if it throws.
                try { SendAllPending(out msg); }
                finally { dlg.Cursor = Cursors.Default; }
                // The count is read again after sending, so the button shows how many remain and
                // is disabled at zero.
                int left = PendingReports().Count;
                // The status is shown as a warning when msg contains the failure phrase, otherwise
                // as success.
                dlg.LblStatus.Text = (msg.Contains("못했습니다") ? "⚠ " : "✔ ") + msg;
                dlg.LblStatus.ForeColor = msg.Contains("못했습니다") ? Color.DarkOrange : Color.ForestGreen;
                dlg.BtnPending.Text = "보관된 " + left + "건 보내기";
                dlg.BtnPending.Enabled = left > 0;
            };

            dlg.ShowDialog(this);
        }
    }

    // ========================================================================
    //  되돌리기
    // ========================================================================

    List<Undo.Outcome> AutoRollback(Undo.Session sess, string why)
    {
        // A null or empty session returns an empty list without logging, so callers can call this
        // unconditionally.
        if (sess == null || sess.Count == 0) return new List<Undo.Outcome>();
        Log("──── " + why + " → 이번 작업이 바꾼 설정 " + sess.Count + "개를 원래대로 되돌립니다 ────", Color.DarkOrange);

        List<Undo.Outcome> r;
        // RollbackSession reads each target through ReadCurrent and restores through WriteBack. If
        // it throws, the error is logged and an empty list is returned, so the caller sees no
        // outcomes.
        try { r = ChangeLog.RollbackSession(sess, ReadCurrent, WriteBack); }
        catch (Exception ex)
        {
            Log("  ✖ 자동 되돌리기 중 오류: " + ex.Message + "  → [고급 설정 > 도구 > 원래대로 되돌리기]로 직접 되돌릴 수 있습니다.", Color.Red);
            return new List<Undo.Outcome>();
        }

        foreach (var o in r)
        {
            // Colour by state: restored is green, failed is red, and everything else (skipped,
            // changed) is orange.
            Color c = o.State == "restored" ? Color.ForestGreen
                    : o.State == "failed"   ? Color.Red
                    : Color.DarkOrange;
            // A "changed" outcome is labelled as skipped; any state not listed gets the failure
            // mark.
            string mark = o.State == "restored" ? "✔ 복원" : o.State == "skipped" ? "· 이미 원래 값"
                        : o.State == "changed" ? "⚠ 건너뜀" : "✖ 실패";
            Log("  " + mark + "  " + Undo.Describe(o.Entry) + (o.Detail.Length > 0 ? "   (" + o.Detail + ")" : ""), c);
        }
        // The summary line turns red if even one entry failed.
        Log("  " + Undo.Session.Summary(r), r.Any(o => o.State == "failed") ? Color.Red : Color.ForestGreen);
        // Failed or changed entries stay in the change log, and the user is pointed to the manual
        // rollback tool to continue.
        if (r.Any(o => o.State == "failed" || o.State == "changed"))
            Log("  못 되돌린 항목은 변경 기록에 남아 있습니다. [고급 설정 > 도구 > 원래대로 되돌리기]로 이어서 시도할 수 있습니다.", Color.DarkOrange);
        // Only a restored entry of kind "reg" sets needReboot; restored account or user-right
        // entries do not.
        if (r.Any(o => o.State == "restored" && o.Entry.Kind == "reg")) needReboot = true;

        // 되돌린 설정이 SMB 클라이언트(LanmanWorkstation)에 닿으면 1회 재기동해 실제로 반영한다
        // (되돌리기만 하고 두면, 되돌렸는데도 바꾸기 전 접속 오류가 그대로 남았습니다).
        try
        {
            // Targets of the restored registry entries go to NeedsWorkstationRefresh. When it says
            // yes, ApplySmbClientSettings restarts the client; if that throws, needReboot is set
            // instead.
            if (ApplyPlan.NeedsWorkstationRefresh(r.Where(o => o.State == "restored" && o.Entry.Kind == "reg").Select(o => o.Entry.Target)))
            {
                Log("  SMB 클라이언트 설정을 복원했으므로 Workstation 서비스를 다시 시작해 실제로 반영합니다...", Color.DimGray);
                ApplySmbClientSettings();
            }
        }
        catch (Exception ex)
        {
            Log("  Workstation 서비스를 다시 시작하지 못했습니다: " + ex.Message + " (재부팅하면 반영됩니다)", Color.DarkOrange);
            needReboot = true;
        }
        return r;
    }

    // ========================================================================
    //  결과 창 + 다음 동작 (공유/계정/테스트/전송)
    // ========================================================================
    void ShowShareResult(string verdict, List<ShareLogic.Step> steps,
                         List<string> todo, List<string> extraTodo,
                         string name, string acct, bool usePw, bool portOk)
    {
        // Any failure while building the result view is only logged in orange, so the share work
        // that came before it is not affected.
        try
        {
            List<string> ips = LocalIps();
            // The first local IP is used. When none is found, a placeholder text is shown in its
            // place.
            string ip = ips.Count > 0 ? ips[0] : "(IP 확인 필요)";
            // Shows both forms: with share name Docs the line reads \\<ip>\Docs followed by the
            // \\<machine name>\Docs alternative.
            string addrAll = "\\\\" + ip + "\\" + name + "   (또는 \\\\" + Environment.MachineName + "\\" + name + ")";

            // 상대 PC 안내문에 넣을 모드별 한 줄
            var modeLines = new List<string>();
            // Without a password the guide lines come from EveryoneNote.Lines(Build), trimmed.
            // With a password, one fixed line about entering the account and password is used.
            if (!usePw)
            {
                foreach (string l in EveryoneNote.Lines(Build)) modeLines.Add(l.Trim());
            }
            else
            {
                modeLines.Add("접속하는 PC의 [접속하기]에서 계정과 비밀번호를 입력하고 [연결하기]를 누르면 한 번에 연결됩니다.");
            }
            // The MACHINE\account login name is filled only in password mode and is empty
            // otherwise.
            string me = usePw ? (Environment.MachineName + "\\" + acct) : string.Empty;

            ShareResult.View v = ShareResult.Build(verdict, steps, todo, extraTodo, modeLines, addrAll, me, portOk);
            string text = ShareResult.Text(v);

            // 본문에도 같은 결론을 남긴다(전체 로그 복사용)
            Log(string.Empty, Color.Black);
            // The same conclusion is written to the main log, so a full log copy includes it.
            Log((v.Level == "done" ? "✔ " : v.Level == "todo" ? "⚠ " : "✖ ") + v.Title,
                v.Level == "done" ? Color.ForestGreen : v.Level == "todo" ? Color.DarkOrange : Color.Red);

            Ui(delegate
            {
                string chosen = null;
                // A "fail" result offers no actions. Otherwise ShareGuide.ActionsFor chooses them
                // for this PC's remaining to-dos in "pw" or "everyone" mode.
                List<ShareGuide.Action> acts = v.Level == "fail" ? new List<ShareGuide.Action>()
                                                                 : ShareGuide.ActionsFor(v.ThisPcTodo, usePw ? "pw" : "everyone");
                using (var dlg = new ShareResultDialog(v, text, acts))
                {
                    dlg.BtnCopyAddr.Click += delegate
                    {
                        // The clipboard gets only the IP form of the address, without the
                        // machine-name alternative.
                        try { Clipboard.SetText(@"\\" + ip + @"\" + name); dlg.BtnCopyAddr.Text = "복사했습니다"; } catch { }
                    };
                    // Choosing an action records its id and closes the dialog with OK.
                    dlg.ActionChosen += delegate(string id)
                    {
                        chosen = id;
                        dlg.DialogResult = DialogResult.OK;
                        dlg.Close();
                    };
                    dlg.ShowDialog(this);
                }
                // The chosen id is stored in pendingShareAction. Closing without a choice leaves
                // the previous value untouched.
                if (chosen != null) pendingShareAction = chosen;
            });
        }
        catch (Exception ex)
        {
            Log("결과 창을 만들지 못했습니다: " + ex.Message, Color.DarkOrange);
        }
    }

    // ========================================================================
    //  공유 해제
    // ========================================================================
    void ToolUnshare()
    {
        if (busy) { MessageBox.Show("다른 작업이 진행 중입니다. 끝난 뒤 다시 시도하세요.", "ShareMedic"); return; }
        List<Unshare.Item> items;
        try
        {
            // The share list is read on the UI thread with a 15-second limit. Unshare.Parse leaves
            // out administrative shares, as the empty-list message says.
            ProcResult pr = RunProc(Path.Combine(Sys32, "net.exe"), "share", true, 15);
            items = Unshare.Parse(pr.Output);
        }
        catch (Exception ex)
        {
            MessageBox.Show("공유 목록을 읽지 못했습니다: " + ex.Message, "공유 해제하기");
            return;
        }
        if (items.Count == 0)
        {
            MessageBox.Show("이 PC에서 해제할 공유 폴더가 없습니다.\n\n(C$, ADMIN$ 같은 시스템 관리 공유는 목록에 보이지 않습니다)",
                            "공유 해제하기", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using (var dlg = new UnshareDialog(items))
        {
            // Cancelling, or closing with no selection, ends the tool with nothing changed.
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Selected == null) return;
            Unshare.Item it = dlg.Selected;
            // The name must pass Unshare.SafeName before it is placed into a net.exe command line;
            // other names are sent to manual tools.
            if (!Unshare.SafeName(it.Name))
            {
                MessageBox.Show("이 공유 이름('" + it.Name + "')에는 안전하게 처리할 수 없는 문자가 있어 여기서 해제하지 않습니다.\n\n[고급 설정 > 도구 > 네트워크 설정 열기] 또는 Windows 의 '공유 폴더' 관리 도구에서 직접 해제하세요.\n\n폴더와 파일은 그대로입니다.",
                                "공유 해제하기", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The session count is shown in the confirmation text; it is -1 when counting failed.
            int sessions = CountSmbSessions();
            // Button2 (No) is the default, so pressing Enter does not remove the share.
            if (MessageBox.Show(Unshare.ConfirmText(it, sessions), "공유 해제 확인 - 폴더와 파일은 지워지지 않습니다",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            RunWork(() =>
            {
                Log("──── 공유 해제 ────  " + it.Name + "  (" + it.Path + ")", Color.Navy);
                // The exit code of the delete is not used; success is judged by listing the shares
                // again afterwards.
                ProcResult del = RunProc(Path.Combine(Sys32, "net.exe"), Unshare.Command(it.Name), true, 20);
                bool gone = false;
                try
                {
                    ProcResult after = RunProc(Path.Combine(Sys32, "net.exe"), "share", true, 15);
                    // gone becomes true only if the re-listing succeeds and no share has the same
                    // name (ignoring case). If the listing throws, gone stays false and the result
                    // is reported as a failure.
                    gone = !Unshare.Parse(after.Output).Any(x => x.Name.Equals(it.Name, StringComparison.OrdinalIgnoreCase));
                }
                catch { }
                string text = Unshare.ResultText(it, gone,
                    gone ? string.Empty : (del.Output ?? string.Empty).Trim().Replace("\r", " ").Replace("\n", " "));
                Log(text, gone ? Color.ForestGreen : Color.Red);
                try { lastShare = null; } catch { }
                Ui(delegate
                {
                    MessageBox.Show(text, "공유 해제", MessageBoxButtons.OK, gone ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                });
            }, null);
        }
    }

    /// <summary>
    /// Counts the rows in net session output that start with two backslashes, a non-space name and
    /// whitespace; these are the connected client rows. Returns 0 when none match and -1 on any
    /// error.
    /// </summary>
    int CountSmbSessions()
    {
        try
        {
            ProcResult pr = RunProc(Path.Combine(Sys32, "net.exe"), "session", true, 8);
            string output = pr.Output ?? string.Empty;
            int count = 0;
            foreach (string line in output.Replace("\r", string.Empty).Split('\n'))
            {
                if (Regex.IsMatch(line, @"^\\\\\S+\s")) count++;
            }
            return count;
        }
        catch { return -1; }
    }

    // ========================================================================
    //  재부팅 후 반영 확인
    // ========================================================================
    //  부팅 시각은 WMI/PowerShell 을 띄우지 않고 GetTickCount64 하나로 직접 계산합니다.
    DateTime SystemBootTime()
    {
        // GetTickCount64 gives milliseconds since boot. If the call fails, Environment.TickCount
        // masked to a non-negative value is used; it wraps after about 24.8 days (2147483647 ms).
        long uptimeMs;
        try { uptimeMs = (long)GetTickCount64(); }
        catch { uptimeMs = Environment.TickCount & int.MaxValue; }
        return PostReboot.BootTime(DateTime.Now, uptimeMs);
    }

    void CheckAfterReboot()
    {
        try
        {
            DateTime now = DateTime.Now;
            DateTime boot = SystemBootTime();
            List<Undo.Entry> entries = ChangeLog.Load();
            string lastVerified = ReadRecentValue("LastVerifiedBoot");
            // Select picks the change entries that are due for checking, given this boot time and
            // the boot recorded as last verified.
            List<Undo.Entry> targets = PostReboot.Select(entries, boot, lastVerified, now, 7);
            // Counts entries changed after the current boot. The waiting message appears only when
            // nothing is due yet.
            int waiting = PostReboot.WaitingCount(entries, boot, now);
            if (waiting > 0 && targets.Count == 0)
                Log("재부팅 대기: 이번 부팅 뒤에 바꾼 설정 " + waiting + "개가 있습니다. 재부팅하시면 다음에 켤 때 반영 여부를 알려 드립니다.", Color.DimGray);

            if (targets.Count > 0)
            {
                // Evaluate compares each recorded value with what ReadCurrent reports now.
                List<PostReboot.Result> results = PostReboot.Evaluate(targets, ReadCurrent);
                PostReboot.ShareCheck share = null;
                string last = ReadRecentValue("LastShare");
                // The stored LastShare value is checked only when present; otherwise share stays
                // null.
                if (!string.IsNullOrEmpty(last)) share = BuildShareCheck(last);
                string text = PostReboot.Text(results, share);
                string title = PostReboot.Title(results);
                // All is OK only when every result counts as "ok".
                bool allOk = PostReboot.Count(results, "ok") == results.Count;
                Log("재부팅 후 반영 확인: " + (allOk ? "모두 반영됨 (" + results.Count + "개)" : "확인이 필요한 설정이 있습니다"),
                    allOk ? Color.ForestGreen : Color.DarkOrange);
                Ui(delegate
                {
                    using (var dlg = new TextDialog(title, 760, 560, null, null, null))
                    {
                        dlg.Box.Text = text;
                        dlg.ShowDialog(this);
                    }
                });
            }
            // This boot is recorded after every pass that does not throw, including passes with no
            // targets, and it is passed back to Select on later runs.
            WriteRecentValue("LastVerifiedBoot", PostReboot.FormatTime(boot));
        }
        catch (Exception ex)
        {
            Log("재부팅 후 반영 확인을 하지 못했습니다: " + ex.Message, Color.DimGray);
        }
    }

    PostReboot.ShareCheck BuildShareCheck(string lastShare)
    {
        var sc = new PostReboot.ShareCheck();
        try
        {
            // The stored value is split on '|': the first part is the share name and the optional
            // second part is the address.
            string[] parts = lastShare.Split('|');
            sc.Name = parts[0];
            if (parts.Length > 1) sc.Address = parts[1];
            try
            {
                ProcResult pr = RunProc(Path.Combine(Sys32, "net.exe"), "share", true, 15);
                // Each probe has its own try block, so one failed probe leaves only its own field
                // at the default.
                sc.Exists = Unshare.Parse(pr.Output).Any(x => x.Name.Equals(sc.Name, StringComparison.OrdinalIgnoreCase));
            }
            catch { }
            try
            {
                using (var svc = new ServiceController("LanmanServer"))
                    sc.ServerRunning = svc.Status == ServiceControllerStatus.Running;
            }
            catch { }
            // Port 445 is tested on the loopback address with a 1500 ms limit.
            try { sc.Port445 = TcpOpen("127.0.0.1", 445, 1500); } catch { }
        }
        catch { }
        return sc;
    }

    // ========================================================================
    //  게스트 접속 열기
    // ========================================================================
    int? LocalGuestProbe()
    {
        // The -1 start value means "no result". It stays -1 when the server service is stopped or
        // the probe throws, and the method then returns null.
        int result = -1;
        var worker = new Thread(() =>
        {
            try
            {
                if (!ServiceRunning("LanmanServer")) return;
                string ipc = @"\\127.0.0.1\IPC$";
                // An existing IPC$ connection to loopback is dropped first, so a cached session
                // does not decide the result.
                Native.Disconnect(ipc);
                string err;
                string id = Guid.NewGuid().ToString("N");
                // Connects with a random throwaway user name and password. The return code shows
                // how the server treats an unknown account; 0 means the connection was accepted
                // and is dropped at once.
                int rc = Native.Connect(ipc, "ShareMedicProbe" + id.Substring(0, 8), "Pw" + id.Substring(8, 10), out err);
                if (rc == 0) Native.Disconnect(ipc);
                result = rc;
            }
            catch { }
        });
        worker.IsBackground = true;
        worker.Start();
        // An 8-second Join keeps a hung connection attempt from blocking. A timeout returns null,
        // and the background thread is left to finish on its own.
        if (!worker.Join(8000)) return null;
        return result < 0 ? (int?)null : result;
    }

    static GuestAcct GuestAccountInfo()
    {
        try
        {
            // The built-in guest account is found by its SID ending in -501 rather than by name,
            // so a renamed guest is still found. Returns the first match, or null when there is
            // none or WMI fails.
            using (var searcher = new ManagementObjectSearcher("SELECT Name, Disabled FROM Win32_UserAccount WHERE LocalAccount = TRUE AND SID LIKE '%-501'"))
            {
                foreach (ManagementObject mo in searcher.Get())
                    return new GuestAcct { Name = Convert.ToString(mo["Name"]), Disabled = Convert.ToBoolean(mo["Disabled"]) };
            }
        }
        catch { }
        return null;
    }

    void SetGuestActiveRaw(string name, bool on)
    {
        // The name must pass SafeAccountName before it is quoted into the net user command line.
        if (!GuestOpen.SafeAccountName(name))
            throw new Exception("Guest 계정 이름을 안전하게 쓸 수 없어 중단합니다: " + name);
        ProcResult pr = RunProc(Path.Combine(Sys32, "net.exe"), "user " + Q(name) + " /active:" + (on ? "yes" : "no"), true, 30);
        // A non-zero exit code throws with the command output, so nothing is recorded for a failed
        // change.
        if (pr.Code != 0)
            throw new Exception("Guest 계정을 " + (on ? "켜지" : "끄지") + " 못했습니다 (net user 종료 코드 " + pr.Code + "). " + (pr.Output ?? string.Empty).Trim());
    }

    void SetGuestActive(string name, bool on)
    {
        SetGuestActiveRaw(name, on);
        // Records the old and new state after a successful change, so rollback can reverse it.
        ChangeLog.Note("acct", name, on ? "inactive" : "active", on ? "active" : "inactive");
    }

    string SeceditReadRight(string right)
    {
        // A unique temporary .inf path stops concurrent runs from reading each other's export.
        string cfg = Path.Combine(Path.GetTempPath(), "sm_" + Guid.NewGuid().ToString("N") + ".inf");
        try
        {
            ProcResult pr = RunProc(Path.Combine(Sys32, "secedit.exe"), "/export /cfg " + Q(cfg) + " /areas USER_RIGHTS", true, 60);
            // Success is judged by whether the export file exists, not by the exit code.
            if (!File.Exists(cfg))
                throw new Exception("secedit 로 사용자 권한을 읽지 못했습니다 (종료 코드 " + pr.Code + "). 관리자 권한으로 실행했는지 확인하세요.");
            // The export is read as UTF-16 (Encoding.Unicode). ParseRight returns the value of the
            // named right.
            return GuestOpen.ParseRight(File.ReadAllText(cfg, Encoding.Unicode), right);
        }
        finally
        {
            try { File.Delete(cfg); } catch { }
        }
    }

    void SeceditApplyRight(string right, string value)
    {
        string id = Guid.NewGuid().ToString("N");
        string cfg = Path.Combine(Path.GetTempPath(), "sm_" + id + ".inf");
        string db = Path.Combine(Path.GetTempPath(), "sm_" + id + ".sdb");
        try
        {
            // The template is written as UTF-16 and configures only USER_RIGHTS against a fresh
            // temporary database.
            File.WriteAllText(cfg, GuestOpen.BuildTemplate(right, value), Encoding.Unicode);
            ProcResult pr = RunProc(Path.Combine(Sys32, "secedit.exe"), "/configure /db " + Q(db) + " /cfg " + Q(cfg) + " /areas USER_RIGHTS /quiet", true, 120);
            if (pr.Code != 0)
                throw new Exception("secedit 로 사용자 권한을 바꾸지 못했습니다 (종료 코드 " + pr.Code + "). " + (pr.Output ?? string.Empty).Trim());
        }
        finally
        {
            // Removes the template, the database and its .jfm companion file, ignoring files that
            // could not be deleted.
            foreach (string f in new[] { cfg, db, db + ".jfm" })
            {
                try { File.Delete(f); } catch { }
            }
        }
    }

    void GuestOpenFix()
    {
        // Maps a probe code to a state through GuestProbe.Interpret; a null probe becomes
        // "unknown". Later steps test for "offered" and "refused".
        Func<int?, string> st = r => r.HasValue ? GuestProbe.Interpret(r.Value) : "unknown";
        int? last = LocalGuestProbe();
        string state = st(last);
        Log("  ① 게스트 접속 시험 (적용 전): " + (last.HasValue ? GuestProbe.StateText(last.Value, state) : "판정 불가 (시험하지 못함)"),
            state == "offered" ? Color.ForestGreen : Color.DarkOrange);
        // If guests are already offered, nothing is changed and nothing is recorded.
        if (state == "offered")
        {
            Log("  ✔ 이미 계정이 없는 PC 에게 게스트 접속을 내주고 있습니다. 바꿀 설정이 없습니다.", Color.ForestGreen);
            return;
        }
        GuestAcct guest = GuestAccountInfo();
        if (guest == null) throw new Exception("이 PC 에서 내장 Guest 계정을 찾지 못했습니다.");

        // Waits 700 ms before probing again. A "refused" result gets one more try after 1200 ms.
        // It also updates the captured last code, which the log lines use.
        Func<string> retest = () =>
        {
            Thread.Sleep(700);
            last = LocalGuestProbe();
            string s = st(last);
            if (s == "refused")
            {
                Thread.Sleep(1200);
                last = LocalGuestProbe();
                s = st(last);
            }
            return s;
        };

        bool changed = false;
        if (guest.Disabled)
        {
            Log("  ② Guest 계정 켜기", Color.Navy);
            SetGuestActive(guest.Name, true);
            changed = true;
            state = retest();
            Log("     게스트 접속 시험: " + (last.HasValue ? GuestProbe.StateText(last.Value, state) : "판정 불가"),
                state == "offered" ? Color.ForestGreen : Color.DarkOrange);
        }
        else
        {
            Log("  ② Guest 계정은 이미 켜져 있습니다.", Color.DimGray);
        }

        if (state != "offered")
        {
            // Step 3 runs only if enabling the guest was not enough, or the guest was already on.
            // The right is changed only when it was read (non-null) and at least one guest entry
            // was removed.
            string before = SeceditReadRight("SeDenyNetworkLogonRight");
            int removed = 0;
            string after = GuestOpen.RemoveGuest(before, guest.Name, out removed);
            if (before != null && removed > 0)
            {
                Log("  ③ '네트워크에서 이 컴퓨터에 대한 액세스 거부' 목록에서 Guest 빼기", Color.Navy);
                SeceditApplyRight("SeDenyNetworkLogonRight", after);
                // Records the normalized before and after lists so rollback can write the original
                // list back.
                ChangeLog.Note("right", "SeDenyNetworkLogonRight", GuestOpen.Normalize(before), GuestOpen.Normalize(after));
                changed = true;
                state = retest();
                Log("     게스트 접속 시험: " + (last.HasValue ? GuestProbe.StateText(last.Value, state) : "판정 불가"),
                    state == "offered" ? Color.ForestGreen : Color.DarkOrange);
            }
            else
            {
                Log("  ③ '네트워크에서 이 컴퓨터에 대한 액세스 거부' 목록에 Guest 가 없습니다(건너뜀).", Color.DimGray);
            }
        }

        if (state == "offered")
        {
            Log("  ✔ 이제 계정이 없는 PC 도 비밀번호 없이 접속할 수 있습니다. 접속하는 PC 에서 계정 칸을 비우고 다시 연결해 보세요.", Color.ForestGreen);
            Log("     되돌리려면 [고급 설정 > 도구 > 원래대로 되돌리기]를 쓰세요.", Color.DimGray);
            return;
        }
        string why = last.HasValue ? "시험 결과: " + GuestProbe.StateText(last.Value, state) : "시험을 판정하지 못했습니다";
        Log("  ✖ 게스트 접속이 아직 허용되지 않습니다. (" + why + ")", Color.Red);
        Log("    직접 확인할 것:", Color.DarkOrange);
        foreach (string step in HostGuestGuide.StepsGuestOnButRefused())
            Log("     - " + step, Color.DarkOrange);
        // Throws only when something was changed. The message says the changes will be reverted,
        // and that is left to whoever catches it. With no changes it just returns after the guide.
        if (changed)
            throw new Exception("바꾼 설정으로도 게스트 접속이 확인되지 않아 바꾼 설정을 되돌립니다. " + why);
    }

    // ========================================================================
    //  접속 실패 안내
    // ========================================================================
    void CopyHostRequest(string host, string share, int rc)
    {
        // Without a local IP, the request is built with an empty string in its place.
        string myIp = string.Empty;
        try
        {
            List<string> ips = LocalIps();
            if (ips.Count > 0) myIp = ips[0];
        }
        catch { }
        // The text combines this PC's name and IP with the target host, share and return code, for
        // the other PC's operator.
        string msg = HostRequestMessage.Build(Environment.MachineName, myIp, host, share, rc);
        try
        {
            Clipboard.SetText(msg);
            Log("  상대 PC 담당자에게 보낼 안내문을 복사했습니다. 메신저·문자·메일에 붙여넣어 보내세요.", Color.ForestGreen);
        }
        catch (Exception ex)
        {
            Log("  안내문을 복사하지 못했습니다: " + ex.Message, Color.Red);
        }
    }

    void ShowFailAdvice(string adv, string host, string share, int rc)
    {
        // Applicable(rc) decides whether the return code gets the dialog with copy and peer
        // options or only a plain message box.
        bool offer = HostRequestMessage.Applicable(rc);
        Ui(delegate
        {
            if (!offer)
            {
                MessageBox.Show(adv, "연결되지 않는 이유", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string choice;
            using (var dlg = new FailAdviceDialog(adv))
            {
                dlg.ShowDialog(this);
                choice = dlg.Choice;
            }
            if (choice == "copy") CopyHostRequest(host, share, rc);
            else if (choice == "peer") RunWhenIdle(ToolPeerSend);
        });
    }

    void RunWhenIdle(Action a)
    {
        // A WinForms timer ticks on the UI thread every 400 ms. The action runs on the first tick
        // when busy is false, even if busy was never set.
        var t = new System.Windows.Forms.Timer { Interval = 400 };
        t.Tick += delegate
        {
            if (busy) return;
            // The timer is stopped and disposed before the action runs, so the action fires
            // exactly once.
            t.Stop();
            t.Dispose();
            a();
        };
        t.Start();
    }

    int? UserShareCountSafe()
    {
        try
        {
            ProcResult pr = RunProc(Path.Combine(Sys32, "net.exe"), "share", true, 15);
            return Unshare.Parse(pr.Output).Count;
        }
        catch { return null; }
    }

    bool LooksLikeShareFolderPc(out int shares)
    {
        int? count = UserShareCountSafe();
        // An unknown count is reported as 0 shares.
        shares = count.HasValue ? count.Value : 0;
        string why;
        string log = string.Empty;
        try { log = logBox.Text; } catch { }
        // The hint uses the log text, the share count and whether the peer host is running. The
        // method returns true only when Infer names the sharing PC.
        return RoleHint.Infer(log, shares, peerHost != null && peerHost.Running, out why) == "공유하는 PC";
    }
}
