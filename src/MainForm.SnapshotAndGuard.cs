/*
 * Renders the form's pages and many dialogs off-screen into PNG files with staged demo data. It
 * also drives two Defender guard switches (unwanted-program blocking and protected folders) and an
 * ad-blocking DNS mode from settings rows, and watches the Defender event log for blocked folder
 * writes so it can offer to allow the program. Guard and ad-block changes share one flow: on the
 * UI thread a busy flag is set and the control disabled; Safe.Run applies the change, waits 500 ms
 * and re-reads the real state; BeginInvoke posts that state back and clears the flag.
 * loadingSettings keeps change handlers quiet while controls are set from code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Management;
using System.Net;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Vallalin {
    public partial class MainForm : Form {
        /// <summary>
        /// Builds one screenshot set in dir, in a fixed order. Most scenes are staged by writing
        /// control states directly, not by reading live status. Later pages overwrite earlier
        /// staging, so moving steps around changes what each image shows. The method closes the
        /// form when it is done.
        /// </summary>
        public void Snapshot(string dir) {
            Directory.CreateDirectory(dir);
            StartPosition = FormStartPosition.Manual;
            // The window is shown far outside any screen so it gets real layout and painting
            // without being seen; DrawToBitmap still renders it.
            Location = new Point(-30000, -30000);
            ShowInTaskbar = false;
            Show();
            ApplyStatus(Defender.GetStatus());
            LoadSettings();
            // pump processes messages 20 times with 50 ms sleeps (about 1 s) so layout and
            // painting settle. It then draws the whole window at its current size into
            // dir\name.png.
            Action<string> pump = delegate (string name) {
                for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(50); }
                using (Bitmap bmp = new Bitmap(Width, Height)) { DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height)); bmp.Save(Path.Combine(dir, name + ".png"), System.Drawing.Imaging.ImageFormat.Png); }
            };
            string[] order = { "home", "update", "settings" };
            foreach (string p in order) { ShowPage(p); pump(p); }
            // Gives 40 × 50 ms, about 2 s more, before the settings page is read for scrolling.
            for (int i = 0; i < 40; i++) { Application.DoEvents(); Thread.Sleep(50); }
            ScrollableControl sc = (ScrollableControl)pages["settings"];
            // Theme.S scales the offset, so the lower part of the settings page is captured at any
            // DPI. The scroll is then returned to the top.
            sc.AutoScrollPosition = new Point(0, Theme.S(560)); pump("settings-net");
            sc.AutoScrollPosition = new Point(0, 0);
            ShowPage("home");
            // Stages a paused-protection home screen by hand: banner text, swapped buttons and
            // three info rows with a fixed database version.
            homeBanner.Set(Banner.Warn, "Защита приостановлена вами", "Постоянная защита выключена, осталось 9 мин. Включится сама или кнопкой «Включить защиту сейчас».");
            homePause.Visible = false; homeResume.Visible = true; homeFix.Visible = false;
            homeInfo.Clear(); homeInfo.Add("Постоянная защита", "Приостановлена", Theme.Amber);
            homeInfo.Add("Защита от отключения вирусами", "Включена", Theme.Green);
            homeInfo.Add("Базы", "версия 1.463.101.0, сегодня в 01:38");
            pump("home-paused");
            // Stages install mode: every action button is hidden except homeInstallDone, and the
            // temporary-folders row turns amber.
            homeResume.Visible = false; homeInstall.Visible = false; homePause.Visible = false; homeInstallDone.Visible = true;
            homeBanner.Set(Banner.Warn, "Режим установки", InstallModeSub("Осталось 14 мин"));
            homeInfo.Clear(); homeInfo.Add("Постоянная защита", "Включена", Theme.Green);
            homeInfo.Add("Временные папки", "Не проверяются до 14:52", Theme.Amber);
            pump("home-install");
            // First capture of the decision dialog, without a quarantine date, saved as
            // decision-busy. The second capture, below, calls SetQuarantined three days back first
            // and is saved as decision.
            using (DecisionForm f = new DecisionForm("Virus:DOS/EICAR_Test_File", @"D:\AAct — копия\AAct.exe", 1)) {
                f.StartPosition = FormStartPosition.Manual; f.Location = new Point(-30000, -30000); f.ShowInTaskbar = false; f.TopMost = false;
                f.Show();
                // Dialogs get 20 × 30 ms of pumping, shorter than pump's 50 ms steps.
                for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(30); }
                using (Bitmap bmp = new Bitmap(f.Width, f.Height)) { f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height)); bmp.Save(Path.Combine(dir, "decision-busy.png"), System.Drawing.Imaging.ImageFormat.Png); }
                f.Close();
            }
            using (DecisionForm f = new DecisionForm("Virus:DOS/EICAR_Test_File", @"D:\AAct — копия\AAct.exe", 1)) {
                f.SetQuarantined(DateTime.Now.AddDays(-3)); f.StartPosition = FormStartPosition.Manual; f.Location = new Point(-30000, -30000); f.ShowInTaskbar = false; f.TopMost = false;
                f.Show();
                for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(30); }
                using (Bitmap bmp = new Bitmap(f.Width, f.Height)) { f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height)); bmp.Save(Path.Combine(dir, "decision.png"), System.Drawing.Imaging.ImageFormat.Png); }
                f.Close();
            }
            ShowPage("quarantine");
            // Quarantine, journal and exclusions each get an extra 60 × 50 ms, about 3 s, before
            // the usual pump.
            for (int i = 0; i < 60; i++) { Application.DoEvents(); Thread.Sleep(50); }
            pump("quarantine");
            ShowPage("journal");
            for (int i = 0; i < 60; i++) { Application.DoEvents(); Thread.Sleep(50); }
            pump("journal");
            ShowPage("excl");
            for (int i = 0; i < 60; i++) { Application.DoEvents(); Thread.Sleep(50); }
            pump("excl");
            ShowPage("sbx"); pump("sbx");
            ShowPage("clean"); AnalyzeClean();
            // Waits while cleanBusy stays set, at most 1200 × 50 ms = 60 s. After that the page is
            // captured in whatever state it has reached.
            for (int i = 0; i < 1200 && cleanBusy; i++) { Application.DoEvents(); Thread.Sleep(50); }
            pump("clean");
            ScrollableControl page = (ScrollableControl)pages["clean"];
            // A y of 10000 is far past the page height, so the view lands at the bottom for
            // clean-bottom.
            page.AutoScrollPosition = new Point(0, 10000); pump("clean-bottom");
            page.AutoScrollPosition = new Point(0, 0);
            ShowPage("sbx");
            // Forces the sandbox page into its installed layout. sbxLoading is raised around the
            // assignments from code, the way loadingSettings is used elsewhere.
            sbxBanner.Visible = false; sbxInstall.Visible = false; sbxTools.Visible = true; sbxListCard.Visible = true;
            sbxRunSel.Parent.Visible = true; sbxCard.Visible = true; ShowSandboxTraces();
            sbxLoading = true; sbxBorder.Checked = cfg.GetB("SbxBorder", true); sbxColor.Value = SandboxBorderColor(); ShowBorderColorRow();
            sbxMotw.Checked = Sandbox.AutoSandboxDownloads; sbxLoading = false;
            sbxList.Items.Clear();
            // Two fixed shortcut rows stand in for the sandboxed program list; the rows are built
            // from plain string arrays, with no Tag.
            foreach (string[] r in new string[][] { new string[] { "Notepad++", @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Notepad++.lnk" },
                new string[] { "7-Zip File Manager", @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\7-Zip\7-Zip File Manager.lnk" } }) {
                sbxList.Items.Add(new ListViewItem(r));
            }
            FitLastColumn(sbxList);
            sbxMsg.ForeColor = Theme.Muted; sbxMsg.Text = "Двойной щелчок по программе запускает её в песочнице.";
            pump("sbx-installed");
            ShowPage("scan"); pump("scan");
            // scanStart is set 83 seconds back and OnClock runs once, so the running-scan view
            // shows that elapsed time. scanJob and the scanning state are cleared again before the
            // result view.
            SetScanning(true, "Быстрая проверка…"); scanStart = DateTime.Now.AddSeconds(-83);
            scanJob = new MpJob();
            OnClock();
            pump("scan-running");
            scanJob = null; SetScanning(false, null);
            scanResult.Set(Banner.Warn, "Найдено угроз: 1", "Угрозы обезврежены — опасные файлы помещены в карантин.");
            scanResult.Visible = true;
            scanList.Items.Add(new ListViewItem(new string[] { "Virus:DOS/EICAR_Test_File", "В карантине", @"C:\Users\User\Downloads\eicar.com" }));
            scanListCard.Visible = true; FitLastColumn(scanList);
            pump("scan-result");
            ShowPage("vt"); pump("vt-empty");
            // Sample VirusTotal response with 5 malicious, 1 suspicious, 2 undetected and 1
            // unsupported verdicts. It is parsed by ParseForTest and reused for both the vt page
            // and the quick dialog.
            string sample = "{\"data\":{\"id\":\"x\",\"attributes\":{\"last_analysis_date\":1762150000,\"type_description\":\"Win32 EXE\",\r\n                \"meaningful_name\":\"AAct.exe\",\"popular_threat_classification\":{\"suggested_threat_label\":\"hacktool.autokms/kmsauto\"},\r\n                \"last_analysis_stats\":{\"malicious\":5,\"suspicious\":1,\"undetected\":2,\"harmless\":0,\"timeout\":0,\"type-unsupported\":1},\r\n                \"last_analysis_results\":{\r\n                 \"Avira\":{\"category\":\"type-unsupported\",\"engine_name\":\"Avira\",\"result\":null},\r\n                 \"BitDefender\":{\"category\":\"undetected\",\"engine_name\":\"BitDefender\",\"result\":null},\r\n                 \"Kaspersky\":{\"category\":\"malicious\",\"engine_name\":\"Kaspersky\",\"result\":\"not-a-virus:HEUR:RiskTool.Win32.AutoKMS.gen\"},\r\n                 \"ESET-NOD32\":{\"category\":\"malicious\",\"engine_name\":\"ESET-NOD32\",\"result\":\"a variant of Win32/HackTool.AutoKMS.B\"},\r\n                 \"Yandex\":{\"category\":\"undetected\",\"engine_name\":\"Yandex\",\"result\":null},\r\n                 \"DrWeb\":{\"category\":\"malicious\",\"engine_name\":\"DrWeb\",\"result\":\"Tool.KMSAuto.6\"},\r\n                 \"Microsoft\":{\"category\":\"malicious\",\"engine_name\":\"Microsoft\",\"result\":\"HackTool:Win32/AutoKMS\"},\r\n                 \"Zillya\":{\"category\":\"suspicious\",\"engine_name\":\"Zillya\",\"result\":\"Tool.KMS.Win32\"},\r\n                 \"Avast\":{\"category\":\"malicious\",\"engine_name\":\"Avast\",\"result\":\"Win32:HackKMS-L [Tool]\"}}}}}";
            // vtHash is 64 characters, the length of a SHA-256 hex digest, so the hash field is
            // laid out at full width.
            vtPath = @"D:\AAct — копия\AAct.exe"; vtSize = 1258496; vtHash = new string('a', 64);
            vtOpen.Visible = vtCopy.Visible = true;
            ShowVt(VirusTotal.ParseForTest(sample)); pump("vt");
            // shot does the same off-screen show, pump and capture as the decision dialogs for any
            // form, then closes it. Disposal stays with each caller's using block.
            Action<Form, string> shot = delegate (Form frm, string name) {
                frm.StartPosition = FormStartPosition.Manual; frm.Location = new Point(-30000, -30000); frm.ShowInTaskbar = false; frm.TopMost = false;
                frm.Show();
                for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(30); }
                using (Bitmap bmp = new Bitmap(frm.Width, frm.Height)) { frm.DrawToBitmap(bmp, new Rectangle(0, 0, frm.Width, frm.Height)); bmp.Save(Path.Combine(dir, name + ".png"), System.Drawing.Imaging.ImageFormat.Png); }
                frm.Close();
            };
            // NoAutoStart is set, and the result is filled in from the Shown handler, which fires
            // during shot's pumping. The captured image therefore contains the parsed sample.
            using (VtQuickForm q = new VtQuickForm(Application.ExecutablePath, "") { NoAutoStart = true }) { q.Shown += delegate { q.ShowResult(VirusTotal.ParseForTest(sample)); }; shot(q, "vt-quick"); }
            // The system drive root always exists, so the dialog has a real drive to show (without
            // a system folder, as under Mono, the current one's).
            using (UsbForm u = new UsbForm(Path.GetPathRoot(Environment.SystemDirectory != "" ? Environment.SystemDirectory : Environment.CurrentDirectory))) { shot(u, "usb"); }
            using (ScheduleForm sf = new ScheduleForm(new Settings())) { shot(sf, "schedule"); }
            using (InstallModeForm im = new InstallModeForm()) { shot(im, "install-mode"); }
            using (BrowserWipeForm bw = new BrowserWipeForm()) { shot(bw, "browser-wipe"); }
            using (AboutForm ab = new AboutForm()) { shot(ab, "about"); }
            // This repair dialog is preset from a live diagnosis of the current Defender status.
            // The second one, further down, uses Repair.DemoBroken.
            using (RepairForm rf = new RepairForm(null) { Preset = Repair.Diagnose(Defender.GetStatus(), false) }) { shot(rf, "repair"); }
            using (FirstRunForm fr = new FirstRunForm()) { shot(fr, "first-run"); }
            using (WhatsNewForm wn = new WhatsNewForm("0.29.2")) { shot(wn, "whats-new"); }
            using (CfaBlockForm cb = new CfaBlockForm(@"C:\Games\SomeGame\game.exe", @"C:\Users\User\Documents\My Games\save01.dat")) { shot(cb, "cfa-block"); }
            using (VtUploadForm vu = new VtUploadForm(@"C:\Users\User\Documents\паспорт.pdf")) { shot(vu, "vt-upload-personal"); }
            using (VtUploadForm vu = new VtUploadForm(@"C:\Users\User\Downloads\setup.exe")) { shot(vu, "vt-upload"); }
            // The startup page uses the real autorun list. The first row is selected, if there is
            // one, so the detail text is filled before capture.
            ShowPage("startup"); FillStartup(Autoruns.List()); if (suList.Items.Count > 0) { suList.Items[0].Selected = true; } pump("startup");
            using (RepairForm rf = new RepairForm(null) { Preset = Repair.DemoBroken() }) { shot(rf, "repair-broken"); }
            // A result with Http = 404 and no file info stages the not-found view.
            ShowPage("vt"); ShowVt(new VtResult { Http = 404 }); FillVtInfo(null); pump("vt-404");
            exiting = true; Close();
        }

        /// <summary>
        /// Adds the two guard switches and a button row. The switch handlers ignore changes made
        /// while loadingSettings is set, so only user clicks reach SetGuard.
        /// </summary>
        void BuildGuardRows(SettingsCard card) {
            sPua = new ToggleSwitch(); rPua = card.Add("Защита от нежелательных программ", PuaSub, sPua);
            sPua.CheckedChanged += delegate { if (!loadingSettings) { SetGuard("pua", sPua.Checked); } };
            sCfa = new ToggleSwitch(); rCfa = card.Add("Защита от шифровальщиков", CfaSub, sCfa);
            sCfa.CheckedChanged += delegate { if (!loadingSettings) { SetGuard("cfa", sCfa.Checked); } };
            FlatButton b = new FlatButton("Настроить…", true);
            b.Click += delegate { OpenCfaApps(); };
            card.Add("Разрешённые программы", "Каким программам можно менять защищённые папки", b);
        }

        /// <summary>
        /// Reads both guard states through Safe.Run and posts them to ShowGuard. A failed
        /// BeginInvoke, for example once the window handle is gone, is swallowed.
        /// </summary>
        void LoadGuard() {
            Safe.Run(delegate {
                int pua = Guard.Pua, cfa = Guard.Cfa;
                try { BeginInvoke((Action)delegate { ShowGuard(pua, cfa, null); }); } catch { }
            });
        }

        /// <summary>
        /// State codes as used here: 1 means on; 2 means log only (switch off, darkened-amber
        /// note); a negative pua means the service is unreachable. Any other value shows the switch
        /// off with the default text. Example: pua = 2, cfa = 1 gives PUA off with the log-only
        /// note and CFA on.
        /// </summary>
        void ShowGuard(int pua, int cfa, string err) {
            if (sPua == null) { return; }
            Silent(sPua, pua == 1);
            Silent(sCfa, cfa == 1);
            // Only pua decides whether both switches are enabled. A pending change (guardBusy)
            // also keeps them locked.
            sPua.Enabled = sCfa.Enabled = pua >= 0 && !guardBusy;
            if (err != null) {
                rPua.SetSub("Не получилось: " + err, Theme.Red);
                rCfa.SetSub(CfaSub, Theme.Muted);
                return;
            }
            rPua.SetSub(pua == 2 ? "Сейчас нежелательные программы только записываются в журнал, но не блокируются"
                                 : pua < 0 ? "Недоступно — нет связи со службой защиты" : PuaSub,
                        pua == 2 ? Theme.Mix(Theme.Amber, Color.Black, 0.25f) : Theme.Muted);
            rCfa.SetSub(cfa == 2 ? "Сейчас попытки только записываются в журнал, но не блокируются" : CfaSub,
                        cfa == 2 ? Theme.Mix(Theme.Amber, Color.Black, 0.25f) : Theme.Muted);
        }

        /// <summary>
        /// Applies one guard key. guardBusy drops any click made while a change is running, and
        /// both switches stay disabled until the posted callback clears the flag.
        /// </summary>
        void SetGuard(string key, bool on) {
            if (guardBusy) { return; }
            guardBusy = true;
            sPua.Enabled = sCfa.Enabled = false;
            (key == "pua" ? rPua : rCfa).SetSub(Defender.IsAdmin ? "Применяю…" : "Подтвердите запрос Windows…", Theme.Muted);
            Safe.Run(delegate {
                Dictionary<string, string> prefs = new Dictionary<string, string> {
                    { key, on ? "1" : "0" }
                };
                string err = Guard.ApplyPrefs(prefs);
                Thread.Sleep(500);
                int pua = Guard.Pua, cfa = Guard.Cfa;
                // A success from ApplyPrefs is still checked against the state read back. Example:
                // turning CFA on and reading back 2 (log only) is reported as an error.
                if (err == null) { if ((key == "pua" ? pua == 1 : cfa == 1) != on) { err = "Windows не дала изменить настройку"; } }
                try {
                    BeginInvoke((Action)delegate {
                        guardBusy = false;
                        // ShowGuard is called with no error first, so both switches snap back to
                        // the real states. Only then is the error text written over the row that
                        // was changed.
                        ShowGuard(pua, cfa, null);
                        if (err != null) { (key == "pua" ? rPua : rCfa).SetSub("Не получилось: " + err, Theme.Red); }
                    });
                } catch { }
            });
        }

        /// <summary>
        /// The wait cursor is reset in finally even if CfaAllowed throws. A null list means
        /// failure, and err is shown in a message box.
        /// </summary>
        void OpenCfaApps() {
            Cursor = Cursors.WaitCursor;
            string err;
            List<string> apps;
            try { apps = Guard.CfaAllowed(out err); } finally { Cursor = Cursors.Default; }
            if (apps == null) {
                MessageBox.Show(this, "Не получилось открыть список: " + err, "Разрешённые программы", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (CfaAppsForm f = new CfaAppsForm(apps)) { f.ShowDialog(this); }
        }

        /// <summary>
        /// Subscribes to event 1123 in the Defender operational log, the event Windows writes when
        /// a protected-folder write is blocked. If any setup step throws, for example because the
        /// log is unavailable, cfaWatch stays null and no watching happens.
        /// </summary>
        void StartCfaWatch() {
            try {
                EventLogQuery q = new EventLogQuery("Microsoft-Windows-Windows Defender/Operational", PathType.LogName, "*[System[(EventID=1123)]]");
                cfaWatch = new EventLogWatcher(q);
                cfaWatch.EventRecordWritten += delegate (object s, EventRecordWrittenEventArgs e) {
                    if (e.EventRecord == null) { return; }
                    string xml = "";
                    // If ToXml fails, xml stays empty, EventData returns "" for both fields, and
                    // the event is dropped at the proc check.
                    try { xml = e.EventRecord.ToXml(); } catch { }
                    e.EventRecord.Dispose();
                    string proc = EventData(xml, "Process Name");
                    string target = EventData(xml, "Path");
                    if (proc == "") { return; }
                    // The handler runs off the UI thread, so the dialog is posted to the form with
                    // BeginInvoke.
                    try { BeginInvoke((Action)delegate { OnCfaBlock(proc, target); }); } catch { }
                };
                cfaWatch.Enabled = true;
            } catch { cfaWatch = null; }
        }

        static string EventData(string xml, string name) {
            // Accepts both single- and double-quoted Name attributes. [^<]* stops at the first
            // tag, and entities are decoded, so <Data Name='Path'>C:\a&amp;b</Data> gives C:\a&b.
            // Returns "" when the field is absent.
            Match m = Regex.Match(xml, "<Data Name='" + Regex.Escape(name) + "'>([^<]*)</Data>");
            if (!m.Success) { m = Regex.Match(xml, "<Data Name=\"" + Regex.Escape(name) + "\">([^<]*)</Data>"); }
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : "";
        }

        /// <summary>
        /// Shows at most one allow dialog at a time, and asks about the same process path at most
        /// once per 30 minutes. Example: blocked at 10:00 and asked, blocked again at 10:20 and
        /// ignored, asked again at 10:31.
        /// </summary>
        void OnCfaBlock(string proc, string target) {
            DateTime last;
            if (cfaOpen || (cfaAsked.TryGetValue(proc, out last) && (DateTime.Now - last).TotalMinutes < 30)) { return; }
            // The time is recorded before the dialog opens, so blocks that arrive while it is open
            // are skipped. Those skipped events are not recorded.
            cfaAsked[proc] = DateTime.Now;
            cfaOpen = true;
            bool allow;
            using (CfaBlockForm f = new CfaBlockForm(proc, target)) { f.ShowDialog(); allow = f.Allow; }
            cfaOpen = false;
            if (!allow) { return; }
            // ChangeCfaApp runs through Safe.Run. A non-null list means the program was added, and
            // the balloon links to the settings page. A null list shows err.
            Safe.Run(delegate {
                string err;
                List<string> apps = Guard.ChangeCfaApp(true, proc, out err);
                try {
                    BeginInvoke((Action)delegate {
                        if (apps != null) {
                            Balloon("Программа разрешена", Path.GetFileName(proc) + " теперь может менять защищённые папки. Повторите действие в ней.", ToolTipIcon.Info, "settings");
                        } else {
                            MessageBox.Show("Не получилось разрешить: " + err, "Дозор", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    });
                } catch { }
            });
        }

        /// <summary>
        /// Combo index 0 is off; 1 and 2 are the two filter levels passed to SetAdBlock as the
        /// mode.
        /// </summary>
        void BuildAdBlockRow(SettingsCard card) {
            cAds = MkCombo(270, new string[] { "Выключена", "Реклама и слежка", "Плюс сайты для взрослых" });
            rAds = card.Add("Блокировка рекламы", AdsSub, cAds);
            cAds.SelectedIndexChanged += delegate { if (!loadingSettings) { SetAdBlock(cAds.SelectedIndex); } };
        }

        /// <summary>
        /// Collects the current mode, whether the AdGuard app is running and the adapter count
        /// through Safe.Run, then posts them to ShowAdBlock.
        /// </summary>
        void LoadAdBlock() {
            Safe.Run(delegate {
                int m = AdBlock.CurrentMode();
                bool app = AdBlock.AdGuardAppRunning;
                int adapters = AdBlock.Adapters().Count;
                try { BeginInvoke((Action)delegate { ShowAdBlock(m, app, adapters, null); }); } catch { }
            });
        }

        /// <summary>
        /// The checks run in this order: error, no adapters, mixed mode, AdGuard app running with
        /// filtering off, filtering on. The first match sets the row text.
        /// </summary>
        void ShowAdBlock(int mode, bool app, int adapters, string err) {
            if (cAds == null) { return; }
            loadingSettings = true;
            // A negative mode (applied on only some connections) is clamped to index 0 for
            // display. Example: -1 selects "off" while the amber note asks the user to pick again.
            cAds.SelectedIndex = Math.Max(0, mode);
            loadingSettings = false;
            // The combo is locked while a change is running or when no cable or Wi-Fi adapter was
            // found.
            cAds.Enabled = !adsBusy && adapters > 0;
            if (err != null) {
                rAds.SetSub("Не получилось: " + err, Theme.Red);
                return;
            }
            if (adapters == 0) {
                rAds.SetSub("Не найдено обычных сетевых подключений (кабель или Wi-Fi)", Theme.Muted);
                return;
            }
            string sub = AdsSub;
            Color col = Theme.Muted;
            if (mode < 0) {
                sub = "Включена не на всех подключениях — выберите режим ещё раз";
                col = Theme.Mix(Theme.Amber, Color.Black, 0.25f);
            } else if (app && mode == 0) {
                sub = "У вас работает программа AdGuard — реклама уже блокируется ею. Включать здесь не нужно";
            } else if (mode > 0) {
                sub = "Включена для кабеля и Wi-Fi. Пока работает VPN, запросы идут через него, и фильтр может не действовать";
            }
            rAds.SetSub(sub, col);
        }

        /// <summary>
        /// Applies a filter mode with the same busy, apply, wait, re-read and post flow as
        /// SetGuard. A read-back that differs from the requested mode is reported as an error.
        /// Example: choosing 2 and reading back 1.
        /// </summary>
        void SetAdBlock(int mode) {
            if (adsBusy) { return; }
            // Turning filtering on while the AdGuard app runs needs an explicit Yes; No is the
            // default button.
            if (mode > 0 && AdBlock.AdGuardAppRunning &&
                MessageBox.Show(this, "У вас уже работает программа AdGuard — она сама блокирует рекламу. " +
                    "Включить ещё и AdGuard DNS?\n\nВреда не будет, но и пользы почти никакой.",
                    "Блокировка рекламы", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) {
                // The combo already shows the declined choice, so the real state is reloaded to
                // put it back.
                LoadAdBlock();
                return;
            }
            adsBusy = true;
            cAds.Enabled = false;
            rAds.SetSub(Defender.IsAdmin ? "Применяю…" : "Подтвердите запрос Windows…", Theme.Muted);
            Safe.Run(delegate {
                string err = AdBlock.Set(mode);
                Thread.Sleep(500);
                int m = AdBlock.CurrentMode();
                bool app = AdBlock.AdGuardAppRunning;
                int adapters = AdBlock.Adapters().Count;
                if (err == null && m != mode) { err = "Windows не применила настройку"; }
                try { BeginInvoke((Action)delegate { adsBusy = false; ShowAdBlock(m, app, adapters, err); }); } catch { }
            });
        }

        /// <summary>
        /// Builds the startup page: four action buttons, a hint line and a five-column list. The
        /// VirusTotal, toggle and show-file buttons start disabled. The VirusTotal button and a
        /// double click open the quick check only when the entry's file exists.
        /// </summary>
        void BuildStartup() {
            TableLayoutPanel p = NewPage("startup", "Автозагрузка", "Программы, которые запускаются вместе с Windows. Вирусы почти всегда прописываются сюда, чтобы пережить перезагрузку. Подозрительное — сверху и красным.", false);
            suReload = new FlatButton("Обновить список", true); suReload.Click += delegate { LoadStartup(); };
            suVt = new FlatButton("Проверить в VirusTotal", false) { Color = Theme.Blue, Enabled = false };
            suVt.Click += delegate { StartupItem it = SelStartup(); if (it != null && File.Exists(it.File)) { OpenVtQuick(it.File); } };
            suOpen = new FlatButton("Показать файл", true) { Enabled = false };
            suOpen.Click += delegate {
                StartupItem it = SelStartup();
                if (it == null) { return; }
                // explorer.exe /select opens the folder with the file highlighted. The path is
                // quoted so spaces survive, and any start failure is ignored.
                try { if (File.Exists(it.File)) { Process.Start("explorer.exe", "/select,\"" + it.File + "\""); } } catch { }
            };
            suToggle = new FlatButton("Отключить", true) { Enabled = false };
            suToggle.Click += delegate { ToggleStartup(); };
            Row(p, MkFlow(suVt, suToggle, suOpen, suReload), Theme.S(10), false);
            suMsg = MkWrap("Выберите строку, чтобы увидеть подробности.", Theme.F(9.5f), Theme.Muted);
            Row(p, suMsg, Theme.S(12), false);
            // Each column spec is "header|width", the width given as a number.
            Row(p, MkListCard(out suList, "Программа|190", "Издатель|170", "Откуда|170", "Состояние|95", "Оценка|200"), 0, true);
            suList.SelectedIndexChanged += delegate { ShowStartupSel(); };
            suList.DoubleClick += delegate { StartupItem it = SelStartup(); if (it != null && File.Exists(it.File)) { OpenVtQuick(it.File); } };
        }

        /// <summary>
        /// Returns the first selected row's StartupItem. It returns null when nothing is selected
        /// or when the Tag is not a StartupItem.
        /// </summary>
        StartupItem SelStartup() {
            return suList.SelectedItems.Count > 0 ? suList.SelectedItems[0].Tag as StartupItem : null;
        }
    }
}
