/*
 * Handlers for the main window: each reads its input fields, then passes the work to a matching
 * tool routine on form, often through RunWork, and some features are checked by ProGate first.
 * LayoutToolButtons turns the flat toolBtns list into collapsible groups, kept in toolHeaders,
 * toolGroups, toolGroupCount and toolCollapsed. The symptom list works through the syms array,
 * which is indexed in the same order as lbSym. A clipboard check offers to import a connection
 * code it finds. The network reset runs winsock reset, then netcfg -d, and sets needReboot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Management;
using System.Numerics;

// ---------- 화면(UI) ----------
internal partial class MainForm : Form {
    private sealed partial class MainView {
        internal void OnDriveClick(object s, EventArgs e) {
            string host = form.TargetHost();
            string user = form.txtUser.Text.Trim();
            string pass = form.txtPass.Text;
            string share = form.txtShare.Text.Trim();
            // The path is built only from non-empty parts. Host "PC1" with share "\docs\" gives
            // "\\PC1\docs", host "PC1" with no share gives "\\PC1", and an empty host gives ""
            // whatever the share is.
            string unc = host.Length > 0
                ? @"\\" + host + (share.Length > 0 ? @"\" + share.Trim('\\') : "")
                : "";
            form.ToolDrive(unc, user, pass);
        }
        internal void OnTestClick(object s, EventArgs e) {
            // Nothing runs when InputOk fails. The share name has its backslashes trimmed, so
            // TestConnection receives a bare name.
            if (!form.InputOk()) return;
            string host = form.TargetHost();
            string user = form.txtUser.Text.Trim();
            string pass = form.txtPass.Text;
            string share = form.txtShare.Text.Trim().Trim('\\');
            // The control texts are read into locals first, so the lambda given to RunWork uses
            // these values and never reads the controls itself.
            form.RunWork(() => form.TestConnection(host, user, pass, share), null);
        }
        internal void OnGuideClick(object s, EventArgs e) {
            using (TextDialog dlg = new TextDialog("상대 PC에 필요한 설정", 600, 620,
                delegate { return form.ProGate("안내문 복사", false); }, null, null)) {
                // The current host and lastTest are taken before the dialog opens. ShowGuide fills
                // dlg.Box from them only once the Shown event fires.
                HostInfo guideHost = form.CurrentHost();
                TestSummary guideTest = form.lastTest;
                dlg.Shown += (s2, e2) => form.ShowGuide(guideHost, guideTest, dlg.Box);
                dlg.ShowDialog(form);
            }
        }
        internal void OnUpdateRepairClick(object s, EventArgs e) { form.ToolUpdateRepair(); }
        internal void OnPeerSendClick(object s, EventArgs e) { form.ToolPeerSend(); }
        /// <summary>
        /// Draws three labels: the large number at x 14, the "who" line at sy, and the text at sy +
        /// 19. For sy = 100, the text spans 119 to 149, so the caller must move sy on by about 50
        /// for each step to avoid overlap.
        /// </summary>
        internal void AddHelpStep(string number, string who, string text, Color whoColor, int sy) {
            form.NewLabel(cHelp, number, 14, sy, 26, 36, new Font("맑은 고딕", 16, FontStyle.Bold), Theme.Accent);
            form.NewLabel(cHelp, who,   44, sy,       418, 18, Theme.Bold,   whoColor);
            form.NewLabel(cHelp, text,  44, sy + 19,  418, 30, Theme.Normal, Theme.Text);
        }
        internal void OnSharePasswordClick(object s, EventArgs e) { form.ToolShare(true); }
        internal void OnShareOpenClick(object s, EventArgs e) { form.ToolShare(false); }
        internal void OnCopyShareCodeClick(object s, EventArgs e) { form.CopyShareCode(); }
        internal void OnSaveAccessBatClick(object s, EventArgs e) { form.SaveAccessBat(); }
        internal void OnCopyShareInfoClick(object s, EventArgs e) { form.CopyShareInfo(); }
        internal void OnPeerHostClick(object s, EventArgs e) { form.ToolPeerHost(); }
        internal void OnPasswordlessHostClick(object s, EventArgs e) { form.ToolPasswordless("host"); }
        internal void OnUnshareClick(object s, EventArgs e) { form.ToolUnshare(); }
        internal void OnListSharesClick(object s, EventArgs e) { form.RunWork(form.ListShares, null); }
        internal void OnShareDiagClick(object s, EventArgs e) { form.ToolShareDiag(); }
        internal void OnHowClick(object s, EventArgs e) {
            MessageBox.Show(form.lblHow.Text, "다른 PC 에서 접속하는 방법");
        }
        internal void GoUpdateRepair() { form.Nav(0); form.ToolUpdateRepair(); }
        internal void GoHome() { form.Nav(0); }
        internal void FixConnectionSettings() { form.ApplyFixes(form.Preset("base"), "연결 설정 복구"); }
        internal void OpenShareTool() { form.ToolShare(null); }
        internal void OpenShareDiag() { form.ToolShareDiag(); }
        internal void OpenCreds() { form.ToolCreds(); }
        internal void FixLegacyDevices() { form.ApplyFixes(form.Preset("legacy"), "구형 장치 호환 설정"); }
        /// <summary>
        /// The selected index of lbSym is used directly as an index into syms, so both must hold
        /// the same entries in the same order. An index of -1 means nothing is selected, and the
        /// method returns.
        /// </summary>
        internal void ShowSymptom() {
            int curIdx = lbSym.SelectedIndex;
            if (curIdx < 0) return;
            form.RenderGuideText(rtSym, syms[curIdx].Text);
            // The action button is hidden when the entry has no Action, but its text is still
            // updated.
            bSymAct.Visible = (syms[curIdx].Action != null);
            bSymAct.Text = syms[curIdx].ActionLabel;
        }
        internal void OnRefreshSymClick(object s, EventArgs e) { refreshSym(); }
        internal void OnRefreshSymLater(object s, EventArgs e) {
            // BeginInvoke queues refreshSym to run after the current event has finished. Its
            // exception, for example when the window handle is not available, is swallowed.
            try { form.BeginInvoke(refreshSym); } catch { }
        }
        internal void OnSymActionClick(object s, EventArgs e) {
            int idx = lbSym.SelectedIndex;
            // The Action is checked for null again because the button can be clicked while a
            // different entry is selected.
            if (idx >= 0 && syms[idx].Action != null) syms[idx].Action();
        }
        internal void OnCopyGuideClick(object s, EventArgs e) {
            if (!form.ProGate("안내문 복사", false)) return;
            // Lines in the box text are separated by "\n". They are changed to "\r\n" before being
            // placed on the clipboard.
            try { Clipboard.SetText(rtSym.Text.Replace("\n", "\r\n")); form.Log("안내문을 클립보드에 복사했습니다.", Color.SteelBlue); }
            catch (Exception ex) { form.Log("복사 실패: " + ex.Message, Color.Red); }
        }
        /// <summary>
        /// Headers are rebuilt only on the first call or when the number of buttons has changed
        /// since toolGroupCount was saved. On every other call the existing headers are reused and
        /// only repositioned.
        /// </summary>
        internal void LayoutToolButtons() {
            if (toolBtns.Count == 0) return;
            if (toolGroups == null || toolGroupCount != toolBtns.Count) {
                foreach (Button header in toolHeaders) {
                    flow.Controls.Remove(header);
                    header.Dispose();
                }
                toolHeaders.Clear();
                toolGroupCount = toolBtns.Count;
                // Groups come from the button texts, in toolBtns order. Headers are created in the
                // same order, so toolHeaders[i] belongs to toolGroups[i].
                toolGroups = ToolGroups.Arrange(toolBtns.Select(b => b.Text).ToList());
                foreach (ToolGroups.Group grp in toolGroups) {
                    // Each click handler captures its own copy of the group for its iteration.
                    ToolGroups.Group group = grp;
                    Button header = new Button();
                    header.FlatStyle = FlatStyle.Flat;
                    header.TextAlign = ContentAlignment.MiddleLeft;
                    header.BackColor = Color.FromArgb(230, 236, 244);
                    header.ForeColor = Color.FromArgb(30, 50, 90);
                    header.Cursor = Cursors.Hand;
                    header.UseVisualStyleBackColor = false;
                    header.Font = new Font(header.Font.FontFamily, 10f, FontStyle.Bold);
                    header.FlatAppearance.BorderSize = 0;
                    toolTip.SetToolTip(header, "클릭하면 이 구역을 접거나 펼칩니다");
                    header.Click += (s2, e2) => {
                        // When Remove returns false the title was not collapsed, so it is added.
                        // Each click therefore toggles the group, then lays everything out again.
                        if (!toolCollapsed.Remove(group.Title)) toolCollapsed.Add(group.Title);
                        layoutTools();
                    };
                    flow.Controls.Add(header);
                    toolHeaders.Add(header);
                }
            }
            int width = flow.ClientSize.Width - 4;
            int totalHeight;
            // The first plan uses the full client width. If the result is taller than the client
            // area, a vertical scrollbar will appear, so a second plan uses a width reduced by the
            // scrollbar. For example, with a client width of 800 and a scrollbar of 17, the width
            // goes from 796 to 779.
            List<ToolPlan.Place> places = ToolPlan.Build(toolGroups, toolCollapsed, width, 190, 8, 6, 56, 30, 8, out totalHeight);
            if (totalHeight > flow.ClientSize.Height) {
                width = flow.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                places = ToolPlan.Build(toolGroups, toolCollapsed, width, 190, 8, 6, 56, 30, 8, out totalHeight);
            }
            flow.SuspendLayout();
            // Every button is hidden first. Buttons that get no place, such as those in collapsed
            // groups, stay hidden.
            foreach (Button b in toolBtns) b.Visible = false;
            foreach (ToolPlan.Place place in places) {
                if (place.IsHeader) {
                    Button header = toolHeaders[place.Group];
                    // The header text is rebuilt on each pass so that it matches the group's
                    // current collapsed state.
                    header.Text = ToolGroups.HeaderText(toolGroups[place.Group], toolCollapsed.Contains(toolGroups[place.Group].Title));
                    header.SetBounds(place.X + 2, place.Y + 2, place.W - 4, place.H);
                } else {
                    Button b = toolBtns[place.Index];
                    b.SetBounds(place.X, place.Y + 2, place.W, place.H);
                    b.Visible = true;
                }
            }
            // The scroll extent is set from the planned height rather than from the control
            // positions. SuspendLayout and ResumeLayout around this loop apply all the bounds as
            // one batch.
            flow.AutoScrollMinSize = new Size(0, totalHeight + 4);
            flow.ResumeLayout();
        }
        internal void OnFlowResize(object s, EventArgs e) { layoutTools(); }
        internal void OnFormShown(object s, EventArgs e) { layoutTools(); }
        internal void OnToolPageVisible(object s, EventArgs e) {
            // Layout runs only when tp3 has become visible, not when it is hidden.
            if (tp3.Visible) layoutTools();
        }
        /// <summary>
        /// Each new button is added to flow, form.buttons and toolBtns. Its position in toolBtns is
        /// the index that layout places refer to. Adding a button changes the count, which makes
        /// the next layout rebuild the groups. When no tip is given, the tooltip falls back to the
        /// button text.
        /// </summary>
        internal Button ToolButton(string text, string tip) {
            Button c = new Button();
            c.Text = text;
            c.Size = new Size(190, 48);
            Theme.StyleButton(c, 0);
            c.TextAlign = ContentAlignment.MiddleCenter;
            c.UseCompatibleTextRendering = false;
            if (!string.IsNullOrEmpty(tip)) toolTip.SetToolTip(c, tip);
            else toolTip.SetToolTip(c, text);
            flow.Controls.Add(c);
            form.buttons.Add(c);
            toolBtns.Add(c);
            return c;
        }
        internal Button PlainToolButton(string text) { return ToolButton(text, null); }
        internal void OnPasswordlessClick(object s, EventArgs e) { form.ToolPasswordless(null); }
        internal void OnHostRequestClick(object s, EventArgs e) { form.ToolHostRequest(); }
        internal void OnPeerHostToolClick(object s, EventArgs e) { form.ToolPeerHost(); }
        internal void OnPeerSendToolClick(object s, EventArgs e) { form.ToolPeerSend(); }
        internal void OnUnshareToolClick(object s, EventArgs e) { form.ToolUnshare(); }
        internal void OnSendReportClick(object s, EventArgs e) { form.ToolSendReport(); }
        internal void OnSidKirClick(object s, EventArgs e) { form.ToolSidKir(); }
        internal void OnCompatReportClick(object s, EventArgs e) { form.ToolCompatReport(); }
        internal void OnUsbCodeClick(object s, EventArgs e) { form.ToolUsbCode(); }
        internal void OnUsbBundleClick(object s, EventArgs e) { form.ToolUsbBundle(); }
        internal void OnActivateClick(object s, EventArgs e) { form.ToolActivate(); }
        internal void OnActivateManualClick(object s, EventArgs e) { form.ToolActivateManual(); }
        internal void OnUndoClick(object s, EventArgs e) { form.ToolUndo(); }
        internal void OnManualDownloadClick(object s, EventArgs e) { form.OpenManualDownload(); }
        internal void OnCheckUpdateClick(object s, EventArgs e) { form.CheckUpdate(true); }
        internal void OnCopyErrorReportClick(object s, EventArgs e) { form.CopyErrorReport(); }
        internal void OnCredsClick(object s, EventArgs e) { form.ToolCreds(); }
        internal void OnDriveToolClick(object s, EventArgs e) { form.ToolDrive("", "", ""); }
        internal void OnShareToolClick(object s, EventArgs e) { form.ToolShare(null); }
        internal void OnSaveReportClick(object s, EventArgs e) {
            if (form.ProGate("진단 리포트 저장", false)) form.RunWork(form.SaveReport, null);
        }
        internal void OnPwCheckClick(object s, EventArgs e) { form.RunWork(form.ToolPwCheck, null); }
        internal void OnShareDiagToolClick(object s, EventArgs e) { form.ToolShareDiag(); }
        internal void OnListSharesToolClick(object s, EventArgs e) { form.RunWork(form.ListShares, null); }
        internal void OnCredentialManagerClick(object s, EventArgs e) {
            Process.Start(Path.Combine(form.Sys32, "control.exe"), "/name Microsoft.CredentialManager");
        }
        internal void OnNetworkSettingsClick(object s, EventArgs e) {
            // Builds of 22000 and later open the advanced network settings page, and older builds
            // open the status page. Any failure to launch is ignored.
            try { Process.Start(form.Build >= 22000 ? "ms-settings:network-advancedsettings" : "ms-settings:network-status"); }
            catch { }
        }
        internal void OnHostsFileClick(object s, EventArgs e) {
            try {
                // Notepad is started directly, without the shell, to open the hosts file under
                // form.Root. Errors are logged in red instead of being thrown.
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(form.Sys32, "notepad.exe"),
                    Q(Path.Combine(form.Root, @"System32\drivers\etc\hosts")));
                psi.UseShellExecute = false;
                Process.Start(psi);
            } catch (Exception ex) {
                form.Log("hosts 파일을 열 수 없습니다: " + ex.Message, Color.Red);
            }
        }
        internal void OnNetworkResetClick(object s, EventArgs e) {
            string msg = "설정 앱의 [네트워크 초기화]와 동일하게 모든 네트워크 어댑터를 제거 후 재설치합니다.\n\n• Wi-Fi 비밀번호, VPN, 가상 어댑터 설정이 삭제될 수 있습니다.\n• 실행 후 반드시 재부팅해야 합니다.\n\n진행할까요?";
            // The user must confirm before ProGate is consulted, so declining stops here without
            // any gate check. Both checks must pass before the reset runs, and AskReboot is handed
            // to RunWork together with it.
            if (MessageBox.Show(msg, "완전 네트워크 초기화", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes) return;
            if (!form.ProGate("완전 네트워크 초기화", false)) return;
            form.RunWork(ResetNetwork, form.AskReboot);
        }
        internal void OnSaveLogClick(object s, EventArgs e) { form.SaveLogFile(); }
        internal void OnBackupFolderClick(object s, EventArgs e) {
            // The folder path is quoted so that Explorer receives a path containing spaces as a
            // single argument.
            if (Directory.Exists(form.WorkDir))
                Process.Start("explorer.exe", "\"" + form.WorkDir + "\"");
            else
                MessageBox.Show("아직 백업이 없습니다. (설정 적용 시 바탕화면에 자동 생성)", "ShareMedic");
        }
        internal void OnRebootClick(object s, EventArgs e) {
            if (MessageBox.Show("지금 재부팅할까요?", "재부팅", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                form.Reboot();
        }
        internal void OnLogCardPaint(object s, PaintEventArgs e) {
            // The rectangle is drawn one pixel smaller than the card because DrawRectangle covers
            // width + 1 pixels. Drawing at the full size would push the right and bottom edges
            // outside the card.
            using (Pen border = new Pen(Theme.Border))
                e.Graphics.DrawRectangle(border, 0, 0, logCard.Width - 1, logCard.Height - 1);
        }
        internal void OnAbortClick(object s, EventArgs e) { form.AbortWork(); }
        internal void OnClearLogClick(object s, EventArgs e) { form.logBox.Clear(); }
        internal void OnSaveLogFileClick(object s, EventArgs e) { form.SaveLogFile(); }
        internal void OnClipboardCheck(object s, EventArgs e) {
            // Nothing is checked while a job is busy.
            if (form.busy) return;
            try {
                if (!Clipboard.ContainsText()) return;
                string text = Clipboard.GetText();
                string code = ShareCode.Find(text);
                // lastClipCode is set before the prompt, so the same code is never offered again,
                // even after the user answers No. The whole clipboard text, not only the code, is
                // passed to ImportShareCode. Exceptions are swallowed, for example when another
                // process holds the clipboard.
                if (code == null || code == form.lastClipCode) return;
                form.lastClipCode = code;
                if (MessageBox.Show("클립보드에서 접속 코드를 발견했습니다. 불러올까요?", "접속 코드", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                    form.Nav(0);
                    form.ImportShareCode(text, true);
                }
            } catch { }
        }
        internal void FinishScan() {
            // The second scan pass runs before the final scan logs are written.
            form.ScanSecondPass();
            form.ScanFinishLogs();
        }
        internal void ResetNetwork() {
            form.Log("──── 완전 네트워크 초기화 (netcfg -d) ────", Color.Navy);
            // Winsock is reset first, then netcfg -d removes the adapters. needReboot is set
            // whatever the two processes return.
            form.RunProc(Path.Combine(form.Sys32, "netsh.exe"), "winsock reset", true, 180);
            form.RunProc(Path.Combine(form.Sys32, "netcfg.exe"), "-d", false, 180);
            form.needReboot = true;
        }
    }
}
