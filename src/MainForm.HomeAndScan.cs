/*
 * Drives the main window's home status, scanning, signature updates, protection pause, install
 * mode, repair and removable-drive handling. Status polls run off the UI thread and return through
 * BeginInvoke to ApplyStatus. ApplyStatus ends an expired pause or install mode, chooses the
 * banner, fills the info lists and raises tray alerts. Scans, updates and administrator actions
 * follow one pattern: a busy flag or job field blocks a second start, the work runs in the
 * background, and the result is applied on the UI thread, followed by a fresh status poll. Pause
 * and install mode store their end times in cfg, and every status poll checks them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Vallalin
{
    public partial class MainForm : Form
    {
        // Уровень 2 подряд при опросах; на третьем — «Безопасность Windows» (правило DefStatus.Level).
        private int failStreak;
        /// <summary>
        /// 1 while a poll is running, 0 otherwise. Interlocked.Exchange swaps it, so the check and
        /// the set happen as one step.
        /// </summary>
        private int refreshing;
        /// <summary>
        /// StopScan sets it and StartScan clears it. FinishScan reads it to report a stopped scan
        /// instead of judging the exit code.
        /// </summary>
        private bool scanStopped;

        #region Главная: состояние защиты

        private void RefreshStatusAsync()
        {
            // Timer ticks and button clicks may overlap; one poll at a time is enough.
            if (Interlocked.Exchange(ref refreshing, 1) == 1) return;
            Safe.Run(delegate
            {
                DefStatus s;
                // The flag is released in finally right after the read, so an exception from
                // GetStatus cannot leave polling blocked for good.
                try { s = Defender.GetStatus(); }
                finally { Interlocked.Exchange(ref refreshing, 0); }
                // BeginInvoke hands the result to the UI thread. It throws once the window handle
                // is gone, for example during shutdown, and the result is then dropped.
                try { BeginInvoke(new Action(delegate { ApplyStatus(s); })); } catch { }
            });
        }

        private void ApplyStatus(DefStatus s)
        {
            // st keeps the latest status for OpenRepair and StartUpdate.
            st = s;
            string left = "", until;
            // Pause and install mode end by time here too, so their exclusions and the switched
            // off protection never outlive them.
            bool paused = s.Ok && PauseActive(s.RealTime, out left);
            // A recorded pause that is no longer active is cleared here. If Defender still reports
            // real-time protection off, DoResume switches it back on, unless a pause or resume
            // call is already running.
            if (!paused && cfg.Get("PauseUntil", "") != "")
            {
                cfg.Set("PauseUntil", "");
                if (s.Ok && !s.RealTime && !pauseBusy) DoResume();
            }
            bool imode = InstallModeActive(out until);
            // An expired install mode is turned off without asking. StopInstallMode clears
            // InstallModeUntil at once, so the next poll does not repeat this.
            if (!imode && cfg.Get("InstallModeUntil", "") != "") StopInstallMode(false);

            // The checks run in priority order and the first match sets the banner: another
            // antivirus in charge, no answer from Defender, a user pause, protection off, an
            // abnormal running mode, install mode, signatures three or more days old, and
            // otherwise all well. For example, a pause with five-day-old signatures still shows
            // the pause banner.
            int state;
            string title, sub;
            if (s.OtherAvMode)
            {
                state = 0; title = "Компьютер защищает " + s.OtherAv;
                sub = "Встроенная защита Windows уступила ему место, чтобы два антивируса не мешали друг другу, — это нормально.";
            }
            else if (!s.Ok)
            {
                state = 2; title = "Защита не отвечает";
                sub = "Служба защиты Windows не сообщает своё состояние" + (string.IsNullOrEmpty(s.Error) ? "" : " (" + s.Error + ")") + ". Нажмите «Починить защиту».";
            }
            else if (paused)
            {
                state = Banner.Warn; title = "Защита приостановлена вами";
                sub = "Постоянная защита выключена, " + left + ". Включится сама или кнопкой «Включить защиту сейчас».";
            }
            else if (!s.AvEnabled || !s.RealTime)
            {
                state = 2; title = "Защита выключена";
                sub = "Постоянная защита не работает — открываемые файлы не проверяются. Нажмите «Починить защиту».";
            }
            else if (s.RunningMode != "Normal")
            {
                state = 2; title = "Защита работает не полностью";
                sub = "Режим работы защиты — " + ModeText(s.RunningMode) + ", хотя другого антивируса нет. Нажмите «Починить защиту».";
            }
            else if (imode)
            {
                state = Banner.Warn; title = "Режим установки";
                sub = InstallModeSub(until);
            }
            else if (s.SigAgeDays >= 3)
            {
                state = Banner.Warn; title = "Базы устарели";
                sub = "Базы не обновлялись " + s.SigAgeDays + " дн. — защита может не узнать новые вирусы. Нажмите «Обновить базы».";
            }
            else
            {
                state = 0; title = "Компьютер защищён";
                sub = "Постоянная защита включена, базы свежие. Ничего делать не нужно.";
            }
            homeBanner.Set(state, title, sub);

            // Protection rows appear only when Defender answered. The firewall and other-antivirus
            // rows depend on their own fields and can appear without that answer.
            homeInfo.Clear();
            if (s.Ok)
            {
                // Amber for a user pause, green when both the antivirus and real-time protection
                // are on, red otherwise.
                homeInfo.Add("Постоянная защита", paused ? "Приостановлена" : s.AvEnabled && s.RealTime ? "Включена" : "Выключена",
                    paused ? Theme.Amber : s.AvEnabled && s.RealTime ? Theme.Green : Theme.Red);
                homeInfo.Add("Защита от отключения вирусами", s.Tamper ? "Включена" : "Выключена", s.Tamper ? Theme.Green : Theme.Amber);
                homeInfo.Add("Базы", "версия " + s.SigVersion + ", " + Ago(s.SigUpdated), s.SigAgeDays >= 3 ? Theme.Amber : Theme.Text);
                homeInfo.Add("Быстрая проверка", Ago(s.QuickScanEnd));
                homeInfo.Add("Полная проверка", Ago(s.FullScanEnd));
                // Any running mode other than Normal is shown red, unless another antivirus is
                // expected to have taken over.
                homeInfo.Add("Режим работы", ModeText(s.RunningMode), s.RunningMode == "Normal" || s.OtherAvMode ? Theme.Text : Theme.Red);
                if (imode) homeInfo.Add("Временные папки", "Не проверяются, " + until.ToLowerInvariant(), Theme.Amber);
            }
            // An empty FirewallOff means nothing is reported off. Otherwise FirewallOn separates a
            // partial shutdown (amber, «Выключен») from a complete one (red, «Выключен
            // полностью»).
            if (s.FirewallKnown)
                homeInfo.Add("Брандмауэр", s.FirewallOff == "" ? "Включён" : (s.FirewallOn ? "Выключен: " : "Выключен полностью: ") + s.FirewallOff,
                    s.FirewallOff == "" ? Theme.Green : s.FirewallOn ? Theme.Amber : Theme.Red);
            if (s.OtherAv != "") homeInfo.Add("Другой антивирус", s.OtherAv);

            // Pause and install are offered only in normal operation when neither is already
            // active. Pause is also hidden while tamper protection is on. The fix button appears
            // exactly when the banner is at state 2.
            bool normal = s.Ok && !s.OtherAvMode;
            homeFix.Visible = state == 2;
            homeResume.Visible = paused;
            homePause.Visible = normal && !paused && !imode && !s.Tamper;
            homeInstall.Visible = normal && !paused && !imode;
            homeInstallDone.Visible = imode;
            // The update button becomes the primary style once signatures are three or more days
            // old, matching the stale-signature banner. Invalidate repaints it in the new style.
            homeUpdate.Secondary = s.SigAgeDays < 3;
            homeUpdate.Invalidate();

            updInfo.Clear();
            updInfo.Add("Версия баз", s.Ok ? s.SigVersion : "неизвестна");
            updInfo.Add("Обновлены", s.Ok ? Ago(s.SigUpdated) : "неизвестно", s.Ok && s.SigAgeDays >= 3 ? Theme.Amber : Theme.Text);
            if (s.EngineVersion != "") updInfo.Add("Версия движка", s.EngineVersion);
            if (s.ProductVersion != "") updInfo.Add("Версия защиты", s.ProductVersion);

            if (tray != null)
            {
                // The tray icon follows the banner state; state 3 shares icon 0.
                tray.Icon = trayIcons[state == 3 ? 0 : state];
                string tip = "Дозор — " + title;
                // The tooltip is held to 63 characters, the NotifyIcon limit: 62 characters plus
                // the ellipsis.
                tray.Text = tip.Length > 63 ? tip.Substring(0, 62) + "…" : tip;
            }

            // A pause the user asked for is off on purpose: no alarm, no Windows Security.
            int level = paused ? Banner.Warn : s.Level;
            // Counts consecutive polls at level 2; any other level resets the count to zero.
            failStreak = level == 2 ? failStreak + 1 : 0;
            // Balloons fire only when the level changes: moving into level 2 from below warns, and
            // moving out of it reports recovery. A negative lastLevel suppresses the alarm on the
            // very first poll.
            if (lastLevel >= 0 && level == 2 && lastLevel < 2)
                Balloon("Защита не работает", sub, ToolTipIcon.Warning, "home");
            else if (lastLevel == 2 && level < 2)
                Balloon("Защита снова работает", title, ToolTipIcon.Info, "home");
            // The test is equality, not greater-or-equal, so Windows Security opens once per
            // streak, on the third failing poll, and not on every later one.
            if (failStreak == 3)
            {
                // Third poll in a row with protection broken: Windows' own window explains more.
                Balloon("Защита Windows не работает", "Дозор открыл «Безопасность Windows» — там видно, что с ней. Или нажмите «Починить защиту».", ToolTipIcon.Warning, "home");
                try { Process.Start("windowsdefender://threat"); } catch { }
            }
            lastLevel = level;
        }

        #endregion

        #region Проверка

        private void BuildScan()
        {
            TableLayoutPanel t = NewPage("scan", "Проверка", "Найденные угрозы защита сразу обезвреживает и помещает в карантин.", false);

            cQuick = new OptionCard("\uE721", "Быстрая проверка", "Места, где обычно прячутся вирусы. Несколько минут");
            cQuick.Click += delegate { StartScan(1, null); };
            cFull = new OptionCard("\uE7F4", "Полная проверка", "Все файлы на всех дисках. Может занять час и больше");
            cFull.Click += delegate { StartScan(2, null); };
            cFolder = new OptionCard("\uE8B7", "Проверить папку", "Например, «Загрузки» или флешку");
            cFolder.Click += delegate
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog { Description = "Какую папку проверить?", ShowNewFolderButton = false })
                    if (d.ShowDialog(this) == DialogResult.OK) StartScan(3, d.SelectedPath);
            };
            cFile = new OptionCard("\uE8A5", "Проверить файл", "Один файл, например скачанный установщик");
            cFile.Click += delegate
            {
                using (OpenFileDialog d = new OpenFileDialog { Title = "Какой файл проверить?", Filter = "Все файлы|*.*" })
                    if (d.ShowDialog(this) == DialogResult.OK) StartScan(3, d.FileName);
            };
            TableLayoutPanel grid = new TableLayoutPanel { ColumnCount = 2, RowCount = 2, AutoSize = true, BackColor = Color.Transparent, Margin = Padding.Empty };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            // Cards fill the 2×2 grid row by row: index i goes to column i % 2 and row i / 2. For
            // example, cFolder (i = 2) lands at column 0, row 1. Only the left column gets a right
            // margin, which leaves a single gap between the columns.
            OptionCard[] cards = { cQuick, cFull, cFolder, cFile };
            for (int i = 0; i < cards.Length; i++)
            {
                cards[i].Dock = DockStyle.Fill;
                cards[i].Margin = new Padding(0, 0, i % 2 == 0 ? Theme.S(12) : 0, Theme.S(12));
                grid.Controls.Add(cards[i], i % 2, i / 2);
            }
            Row(t, grid, Theme.S(6), false);

            scanBox = new Card { Height = Theme.S(128), Visible = false };
            scanTitle = MkLabel("", Theme.F(12f, true), Theme.Text);
            scanTitle.Location = new Point(Theme.S(20), Theme.S(16));
            scanTime = MkLabel("", Theme.F(9.5f), Theme.Muted);
            scanTime.Location = new Point(Theme.S(20), Theme.S(44));
            scanBar = new ActivityBar { Location = new Point(Theme.S(20), Theme.S(72)) };
            scanStop = new FlatButton("Остановить", true);
            scanStop.Click += delegate { StopScan(); };
            scanBox.Controls.AddRange(new Control[] { scanTitle, scanTime, scanBar, scanStop });
            // On every resize, the bar width, the wrap width of the time text and the
            // right-aligned spot of the stop button are recomputed.
            scanBox.Resize += delegate
            {
                scanBar.Width = scanBox.Width - Theme.S(40);
                scanTime.MaximumSize = new Size(scanBox.Width - Theme.S(40), 0);
                scanStop.Location = new Point(scanBox.Width - scanStop.Width - Theme.S(20), Theme.S(12));
            };
            Row(t, scanBox, Theme.S(12), false);

            scanResult = new Banner { Height = Theme.S(96), Visible = false };
            Row(t, scanResult, Theme.S(12), false);
            scanListCard = MkListCard(out scanList, "Угроза|240", "Что сделано|170", "Файл|300");
            scanListCard.Visible = false;
            Row(t, scanListCard, 0, true);
        }

        /// <summary>1 — быстрая, 2 — полная, 3 — указанный файл или папка. Пока идёт проверка, новые ждут в очереди.</summary>
        private void StartScan(int type, string path)
        {
            // While a scan runs, new requests wait in pending in arrival order, and FinishScan
            // starts the next one. OnClock is called after queuing.
            if (scanJob != null)
            {
                pending.Enqueue(new KeyValuePair<int, string>(type, path));
                OnClock();
                return;
            }
            scanType = type;
            scanPath = path;
            // scanStart feeds both the duration shown at the end and the since value given to the
            // worker.
            scanStart = DateTime.Now;
            scanStopped = false;
            scanJob = new MpJob();
            SetScanning(true, ScanName(type, path) + "…");
            // Only type 3 adds a target, which follows -File after quoting by Defender.QuoteArg.
            // Types 1 and 2 pass just the scan type.
            ScanWork w = new ScanWork
            {
                args = "-Scan -ScanType " + type + (type == 3 ? " -File " + Defender.QuoteArg(path) : ""),
                job = scanJob,
                since = scanStart,
                form = this
            };
            // A background thread does not keep the process alive after the window closes. The
            // worker reports back through its form field.
            new Thread(w.Run) { IsBackground = true }.Start();
        }

        /// <summary>
        /// For type 3 the name is the last path part after trailing slashes are trimmed, so
        /// D:\Downloads\ gives «Downloads». A drive root such as E:\ trims to E:, whose file name
        /// is empty, so the full path is shown instead.
        /// </summary>
        private static string ScanName(int type, string path)
        {
            if (type == 1) return "Быстрая проверка";
            if (type == 2) return "Полная проверка";
            string n = Path.GetFileName((path ?? "").TrimEnd('\\', '/'));
            return "Проверка «" + (n == "" ? path : n) + "»";
        }

        private void StopScan()
        {
            if (scanJob == null) return;
            // Clearing pending means a stop also drops the queued scans. The flag lets FinishScan
            // show a stopped result.
            scanStopped = true;
            pending.Clear();
            scanStop.Enabled = false;
            scanTime.Text = "Останавливаю…";
            // The job is copied to a local, so the background cancel targets this scan even if
            // scanJob changes before the cancel runs.
            MpJob job = scanJob;
            Safe.Run(delegate { job.Cancel(true); });
        }

        /// <summary>
        /// Switching off only hides the progress card. Switching on also hides the previous result
        /// and empties the list for the new run.
        /// </summary>
        private void SetScanning(bool on, string title)
        {
            scanBox.Visible = on;
            scanBar.Running = on;
            scanStop.Enabled = on;
            if (!on) return;
            scanTitle.Text = title;
            scanTime.Text = "Начинаю…";
            scanResult.Visible = false;
            scanListCard.Visible = false;
            scanList.Items.Clear();
        }

        private void FinishScan(MpJob job, string output, int code, string err, List<Detection> found)
        {
            // A result of a job that is no longer the current one was already handled.
            if (job != scanJob) return;
            scanJob = null;
            SetScanning(false, null);
            string what = ScanName(scanType, scanPath);
            string took = Dur(DateTime.Now - scanStart);

            scanList.BeginUpdate();
            scanList.Items.Clear();
            bool allSafe = true;
            // Each detection becomes a row. A status rejected by Defender.StatusIsSafe paints the
            // row red and clears allSafe, which later selects the red banner.
            foreach (Detection d in found)
            {
                ListViewItem li = new ListViewItem(new string[] { d.Name, Defender.StatusText(d.StatusId), string.Join("; ", d.Files.ToArray()) });
                if (!Defender.StatusIsSafe(d.StatusId)) { li.ForeColor = Theme.Red; allSafe = false; }
                scanList.Items.Add(li);
            }
            scanList.EndUpdate();
            FitLastColumn(scanList);

            // Result priority: an error from the run first, then a user stop, then threats
            // (detections found or exit code 2), then exit code 0 as clean. Any other code counts
            // as a failure and shows the last output line, e.g. code 7 with last line "abc" gives
            // «Защита вернула код 7: abc.».
            int state;
            string title, sub;
            if (err != null) { state = 2; title = "Проверка не удалась"; sub = err; }
            else if (scanStopped)
            {
                state = 3; title = "Проверка остановлена";
                sub = "Прошло " + took + "." + (found.Count > 0 ? " Найденное до остановки — ниже." : " До остановки угроз не нашлось.");
            }
            else if (found.Count > 0 || code == 2)
            {
                state = allSafe ? Banner.Warn : 2;
                // Exit code 2 without any parsed detection still reports at least one threat.
                title = "Найдено угроз: " + Math.Max(1, found.Count);
                sub = allSafe ? "Угрозы обезврежены — опасные файлы помещены в карантин." : "Не все угрозы удалось обезвредить — посмотрите список ниже и журнал угроз.";
            }
            else if (code == 0) { state = 0; title = "Угроз не найдено"; sub = what + " заняла " + took + "."; }
            else
            {
                string[] lines = output.Trim().Split('\n');
                state = 2; title = "Проверка не удалась";
                sub = "Защита вернула код " + code + (lines[lines.Length - 1].Trim() != "" ? ": " + lines[lines.Length - 1].Trim() : "") + ".";
            }
            scanResult.Set(state, title, sub);
            scanResult.Visible = true;
            scanListCard.Visible = found.Count > 0;
            // A balloon appears only when the main window is hidden; otherwise the banner on the
            // page is enough.
            if (!Visible) Balloon(title, sub, state == 0 ? ToolTipIcon.Info : ToolTipIcon.Warning, "scan");
            RefreshStatusAsync();
            // Queued scans start one at a time, only after this result has been shown.
            if (pending.Count > 0)
            {
                KeyValuePair<int, string> next = pending.Dequeue();
                StartScan(next.Key, next.Value);
            }
        }

        /// <summary>Время проверки: «45 с», «3 мин 05 с», «1 ч 02 мин».</summary>
        private static string Dur(TimeSpan t)
        {
            // Whole hours or minutes come from the truncated total, and the smaller unit is padded
            // to two digits. For example, 3725 s gives «1 ч 02 мин» and 185 s gives «3 мин 05 с».
            // A negative span gives «0 с».
            if (t.TotalHours >= 1) return (int)t.TotalHours + " ч " + t.Minutes.ToString("00") + " мин";
            if (t.TotalMinutes >= 1) return (int)t.TotalMinutes + " мин " + t.Seconds.ToString("00") + " с";
            return Math.Max(0, (int)t.TotalSeconds) + " с";
        }

        #endregion

        #region Обновление баз

        private void BuildUpdate()
        {
            TableLayoutPanel t = NewPage("update", "Обновление баз", "Базы — это описания известных вирусов. Windows обновляет их сама несколько раз в день, здесь можно обновить сразу.");
            updInfo = new InfoList();
            Row(t, updInfo, Theme.S(16));
            updBtn = new FlatButton("Обновить базы");
            updBtn.Click += delegate { StartUpdate(); };
            Row(t, MkFlow(updBtn), Theme.S(8));
            updBar = new ActivityBar { Visible = false };
            Row(t, updBar, Theme.S(10));
            updMsg = MkWrap("", Theme.F(10f), Theme.Muted);
            Row(t, updMsg, 0);
        }

        private void StartUpdate()
        {
            // A non-null updJob blocks a second update. All three update controls stay disabled
            // while it runs.
            if (updJob != null) return;
            MpJob job = updJob = new MpJob();
            UpdBarOn(true);
            updBtn.Enabled = false;
            homeUpdate.Enabled = false;
            if (miUpdate != null) miUpdate.Enabled = false;
            updMsg.ForeColor = Theme.Muted;
            updMsg.Text = "Обновляю базы… Обычно это занимает до минуты.";
            // The signature version before the update is captured on the UI thread, empty when the
            // last status is missing or failed. It is passed to FinishUpdate along with the new
            // status.
            string before = st != null && st.Ok ? st.SigVersion : "";
            Safe.Run(delegate
            {
                StringBuilder sb = new StringBuilder();
                int code = -1;
                string err = null;
                // A failing run leaves code at -1 and puts its message in err. The status is read
                // afterwards either way.
                try { code = job.Run("-SignatureUpdate", sb); }
                catch (Exception e) { err = e.Message; }
                DefStatus s = Defender.GetStatus();
                try { BeginInvoke(new Action(delegate { FinishUpdate(before, sb.ToString(), code, err, s); })); } catch { }
            });
        }

        private void UpdBarOn(bool on)
        {
            updBar.Visible = on;
            updBar.Running = on;
        }

        #endregion

        #region Пауза защиты

        private void DoPause(string arg)
        {
            // pauseBusy blocks overlapping pause and resume calls. The confirmation question
            // defaults to No.
            if (pauseBusy) return;
            if (MessageBox.Show(this, "Постоянная защита перестанет проверять файлы " + (arg == "restart" ? "до перезагрузки компьютера" : "на " + arg + " мин") + ". Приостановить?",
                    "Пауза защиты", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            pauseBusy = true;
            homePause.Enabled = false;
            Safe.Run(delegate
            {
                string o, err;
                bool ok = Defender.RunAdmin(out o, out err, "pause", arg);
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        pauseBusy = false;
                        homePause.Enabled = true;
                        if (!ok) { MessageBox.Show(this, "Не получилось приостановить защиту: " + err, "Пауза защиты", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                        // PauseUntil stores either "restart|" plus the boot time, or the end time,
                        // both in round-trip "o" form. For example, arg 15 at 10:00 stores 10:15.
                        // pauseSetAt starts the one-minute grace that PauseActive uses.
                        cfg.Set("PauseUntil", arg == "restart" ? "restart|" + BootTime().ToString("o") : DateTime.Now.AddMinutes(int.Parse(arg)).ToString("o"));
                        pauseSetAt = DateTime.Now;
                        RefreshStatusAsync();
                    }));
                }
                catch { }
            });
        }

        private void DoResume()
        {
            if (pauseBusy) return;
            pauseBusy = true;
            homeResume.Enabled = false;
            Safe.Run(delegate
            {
                string o, err;
                bool ok = Defender.RunAdmin(out o, out err, "resume");
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        pauseBusy = false;
                        homeResume.Enabled = true;
                        // PauseUntil is cleared only on success, so a failed resume leaves the
                        // pause recorded.
                        if (ok) cfg.Set("PauseUntil", "");
                        else MessageBox.Show(this, "Не получилось включить защиту: " + err, "Пауза защиты", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        RefreshStatusAsync();
                    }));
                }
                catch { }
            });
        }

        private static DateTime BootTime()
        {
            // Boot time is now minus the uptime from TickCount. TickCount is read as unsigned, so
            // a signed value that has turned negative after about 24.9 days still gives a positive
            // uptime. Seconds are dropped so that stored and later readings compare by minute.
            DateTime b = DateTime.Now.AddMilliseconds(-(long)(uint)Environment.TickCount);
            return new DateTime(b.Year, b.Month, b.Day, b.Hour, b.Minute, 0);
        }

        /// <summary>
        /// Time the last pause was recorded. For one minute after it, PauseActive counts the pause
        /// as running even while Defender still reports protection on.
        /// </summary>
        private DateTime pauseSetAt;

        /// <summary>Пауза, поставленная пользователем, ещё действует; left — «осталось 9 мин» или «до перезагрузки».</summary>
        private bool PauseActive(bool realTime, out string left)
        {
            left = "";
            string v = cfg.Get("PauseUntil", "");
            // Defender's status follows a pause a moment later: until then it still reads protection on.
            if (v == "" || realTime && DateTime.Now - pauseSetAt > TimeSpan.FromMinutes(1)) return false;
            // A pause until restart stays active only while the current boot time matches the
            // stored one, so a reboot ends it by itself.
            if (v.StartsWith("restart|"))
            {
                DateTime boot;
                left = "до перезагрузки";
                // The same boot, within a minute: the tick count drifts a little.
                return DateTime.TryParse(v.Substring(8), null, System.Globalization.DateTimeStyles.RoundtripKind, out boot) && Math.Abs((BootTime() - boot).TotalMinutes) <= 1;
            }
            DateTime until;
            // A timed pause ends at its stored time. Remaining minutes round up, so 8 min 20 s
            // left reads «осталось 9 мин».
            if (!DateTime.TryParse(v, null, System.Globalization.DateTimeStyles.RoundtripKind, out until) || until <= DateTime.Now) return false;
            left = "осталось " + (int)Math.Ceiling((until - DateTime.Now).TotalMinutes) + " мин";
            return true;
        }

        #endregion

        #region Режим установки

        private void StartInstallMode()
        {
            if (imodeBusy) return;
            int minutes;
            using (InstallModeForm f = new InstallModeForm())
            {
                f.ShowDialog(this);
                minutes = f.Minutes;
            }
            // A dialog result of zero or less means the user cancelled.
            if (minutes <= 0) return;
            // The excluded paths are the user temp folder, without its trailing separator, and the
            // Windows Temp folder, when that folder is known.
            List<string> paths = new List<string> { Path.GetTempPath().TrimEnd('\\', '/') };
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (win != "") paths.Add(Path.Combine(win, "Temp"));
            // The config is written only in the success callback, so a refused or failed admin
            // call leaves no install mode recorded.
            RunInstallMode(true, paths, delegate
            {
                cfg.Set("InstallModePaths", string.Join("|", paths.ToArray()));
                cfg.Set("InstallModeUntil", DateTime.Now.AddMinutes(minutes).ToString("o"));
            });
        }

        /// <summary>Выключает режим установки; byUser — по кнопке, иначе срок вышел сам.</summary>
        private void StopInstallMode(bool byUser)
        {
            // The paths come from InstallPathsSet. When none are recorded there is nothing to
            // undo, and only a status refresh follows.
            List<string> paths = new List<string>(InstallPathsSet());
            // Cleared at once, so the clock does not end the mode a second time.
            cfg.Set("InstallModeUntil", "");
            if (paths.Count == 0) { RefreshStatusAsync(); return; }
            // Ended by time, it asks nothing: the clock has already told the user.
            RunInstallMode(false, paths, delegate { cfg.Set("InstallModePaths", ""); });
        }

        private void RunInstallMode(bool on, List<string> paths, Action done)
        {
            imodeBusy = true;
            homeInstall.Enabled = homeInstallDone.Enabled = false;
            // The admin helper gets "imode", then "on" or "off", then each path as a separate
            // argument.
            List<string> args = new List<string> { "imode", on ? "on" : "off" };
            args.AddRange(paths);
            Safe.Run(delegate
            {
                string o, err;
                bool ok = Defender.RunAdmin(out o, out err, args.ToArray());
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        imodeBusy = false;
                        // Both buttons are re-enabled whatever the outcome. done runs only when
                        // the helper reported success.
                        homeInstall.Enabled = homeInstallDone.Enabled = true;
                        if (ok) done();
                        else MessageBox.Show(this, (on ? "Не получилось включить режим установки: " : "Не получилось выключить режим установки: ") + err, "Режим установки", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        RefreshStatusAsync();
                    }));
                }
                catch { }
            });
        }

        /// <summary>Режим установки включён; until — «Осталось 14 мин».</summary>
        private bool InstallModeActive(out string until)
        {
            until = "";
            DateTime end;
            // A missing, unparsable or past InstallModeUntil counts as off. Remaining minutes
            // round up, so 13 min 10 s gives «Осталось 14 мин».
            if (!DateTime.TryParse(cfg.Get("InstallModeUntil", ""), null, System.Globalization.DateTimeStyles.RoundtripKind, out end) || end <= DateTime.Now) return false;
            until = "Осталось " + (int)Math.Ceiling((end - DateTime.Now).TotalMinutes) + " мин";
            return true;
        }

        private string InstallModeSub(string until)
        {
            return "Временные папки не проверяются, чтобы установщики работали быстрее. " + until + ". Закончили — нажмите «Готово, проверять снова».";
        }

        #endregion

        #region Починка защиты и флешки

        private void OpenRepair()
        {
            // RepairForm receives callbacks, not values: the pause state, the install paths and
            // opening the exclusions page are all evaluated when it asks for them. The status is
            // refreshed only when the form reports a change.
            using (RepairForm f = new RepairForm(delegate { string l; return st != null && PauseActive(st.RealTime, out l); }))
            {
                f.InstallPaths = delegate { return InstallPathsSet(); };
                f.OpenExclusions = delegate { ShowPage("excl"); };
                f.ShowDialog(this);
                if (f.Changed) RefreshStatusAsync();
            }
        }

        protected override void WndProc(ref Message m)
        {
            // The base handler runs first, so normal message processing is unchanged; only
            // device-change messages are examined further.
            base.WndProc(ref m);
            if (m.Msg != WM_DEVICECHANGE) return;
            foreach (char d in ArrivedVolumes(m)) OnVolumeArrived(d);
        }

        /// <summary>Буквы дисков из сообщения DBT_DEVICEARRIVAL о томе (DEV_BROADCAST_VOLUME).</summary>
        private static List<char> ArrivedVolumes(Message m)
        {
            List<char> list = new List<char>();
            // Only a volume arrival is parsed. In DEV_BROADCAST_VOLUME the device type sits at
            // offset 4 and the unit mask at offset 12. Bit 0 stands for A, so a mask of 0x10 gives
            // E.
            if ((int)m.WParam != DBT_DEVICEARRIVAL || m.LParam == IntPtr.Zero) return list;
            if (Marshal.ReadInt32(m.LParam, 4) != DBT_DEVTYP_VOLUME) return list;
            int mask = Marshal.ReadInt32(m.LParam, 12);
            for (int i = 0; i < 26; i++) if ((mask & (1 << i)) != 0) list.Add((char)('A' + i));
            return list;
        }

        private void OnVolumeArrived(char drive)
        {
            string mode = cfg.Get("UsbMode", "ask");
            DateTime seen;
            // One question per drive in ten minutes: Windows sends arrival more than once.
            if (mode == "off" || (usbSeen.TryGetValue(drive, out seen) && (DateTime.Now - seen).TotalMinutes < 10)) return;
            // The time is stored before any question, so repeated arrivals while the dialog is
            // open are skipped as well.
            usbSeen[drive] = DateTime.Now;
            string root = drive + ":\\";
            // "ask" shows UsbForm and continues only if the user agrees; "scan" skips the
            // question. The drive root is then scanned, or queued if a scan is already running.
            if (mode != "scan")
                using (UsbForm f = new UsbForm(root))
                {
                    f.ShowDialog();
                    if (!f.Scan) return;
                }
            ShowMain();
            ShowPage("scan");
            StartScan(3, root);
        }

        #endregion

        /// <summary>Размер по-человечески: «512 байт», «3,4 МБ».</summary>
        private static string SizeText(long bytes)
        {
            // Divides by 1024 until the value is under 1024 or the last unit is reached. Bytes
            // print as whole numbers; larger units get one decimal below 10. For example, 3 565
            // 158 bytes becomes 3481.6 KB and then 3.4 MB, using the current culture's decimal
            // separator.
            string[] units = { "байт", "КБ", "МБ", "ГБ", "ТБ" };
            double v = Math.Max(0, bytes);
            int i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return (i == 0 ? v.ToString("0") : v.ToString(v < 10 ? "0.0" : "0")) + " " + units[i];
        }
    }
}
