/*
 * Starts the tray application and runs its background detection loop. Start sets up first-run
 * integration, settings, the tray icon and two timers, then both the polling timer and a Windows
 * event-log watcher call PollDetections. PollDetections compares the detection list with lastSeen
 * and passes UI work to the form thread. There, ProcessDecisions queues decision windows, which
 * ShowDecision shows modally one at a time while decisionOpen is set. RunDecision restores a file
 * on a background thread when a restore option is chosen. OnClock runs scheduled scans, the daily
 * update check and the install-mode and pause countdowns, and closing the window only hides it
 * until QuitNow sets exiting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Management;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Vallalin
{
    public partial class MainForm : Form
    {
        public void Start(bool show, string scan)
        {
            // The Installed flag is stored even if either integration setter throws, so a failed
            // setter is not retried on later starts.
            if (!cfg.GetB("Installed", false))
            {
                try { Integration.AutoStart = true; } catch { }
                try { Integration.ContextMenu = true; } catch { }
                cfg.Set("Installed", true);
            }
            cfg.Set("UserExited", false);       // значок появился — значит пользователь запустил приложение
            // OnClock reads startedAt to hold back the first update check until 60 s after start.
            startedAt = DateTime.Now;

            Safe.Run(delegate { CleanUpdateLeftovers(); });
            Integration.Refresh();
            LoadSettings();
            SyncFileMenu();
            try { StartSandboxBorder(); } catch (Exception e) { Installer.LogError(e); }    // фоновый слой, не должен мешать запуску
            DetectIntro();

            ContextMenuStrip menu = BuildTrayMenu();
            // Balloon, OnClock and OnFormClosing test tray against null, so the tray icon also
            // marks that Start has run.
            tray = new NotifyIcon
            {
                Icon = trayIcons[0],
                Text = "Дозор",
                ContextMenuStrip = menu,
                Visible = true
            };
            tray.MouseClick += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) ShowMain();
            };
            // balloonPage holds the page from the most recent Balloon call; a null page only
            // brings up the window.
            tray.BalloonTipClicked += delegate
            {
                ShowMain();
                if (balloonPage != null) ShowPage(balloonPage);
            };

            RefreshStatusAsync();

            // The first poll runs at once (due time 0) and then every 15 s. PollDetections
            // prevents overlapping runs itself.
            poll = new System.Threading.Timer(delegate { PollDetections(); }, null, 0, 15000);
            StartEventWatch();
            StartCfaWatch();
            // Kept in statusTimer, so it stays reachable after Start returns. Its first tick comes
            // after 60 s.
            statusTimer = new System.Threading.Timer(delegate { RefreshStatusAsync(); }, null, 60000, 60000);

            if (show) ShowMain();
            // A non-null scan argument starts the same mode-3 scan that a "SCAN|" message starts
            // in OnIpc.
            if (scan != null)
            {
                ShowPage("scan");
                StartScan(3, scan);
            }

            // Режим «Только Дозор» включается один раз при первом запуске. После этого
            // выключить его снова можно в настройках, и этот код его не возвращает.
            // Когда он уже включён, снова прячем уведомления Защитника.
            if (!cfg.GetB("OnlyModeApplied", false))
            {
                cfg.Set("OnlyModeApplied", true);
                // The flag is saved before the call, so this silent switch is tried once even if
                // SetOnlyMode fails. It is skipped when the UI is already hidden.
                if (!Defender.DefenderUiHidden) SetOnlyMode(true, true);   // тихо, без вопросов
            }
            else if (sOnly.Checked && !Defender.DefenderToastsHidden)
            {
                try { Defender.DefenderToastsHidden = true; } catch { }    // править HKLM может только админ, тихо промолчим
            }
        }

        public void OnIpc(string msg)
        {
            try
            {
                // Messages are handled on the form thread through BeginInvoke. The empty catch
                // covers the case where the form cannot accept BeginInvoke, for example before its
                // handle exists.
                this.BeginInvoke(new Action(delegate
                {
                    if (msg == "EXIT") { QuitNow(); return; }              // установщику: освободить exe
                    // The text after the 3-character prefix is passed on unchanged, and the main
                    // window is not shown for this message.
                    if (msg.StartsWith("VT|")) { OpenVtQuick(msg.Substring(3)); return; }   // второй запуск с пунктом меню
                    ShowMain();
                    // For example "SCAN|abc" shows the window, switches to the scan page and calls
                    // StartScan(3, "abc").
                    if (msg.StartsWith("SCAN|"))
                    {
                        ShowPage("scan");
                        StartScan(3, msg.Substring(5));
                    }
                }));
            }
            catch { }
        }

        // ---- показ окна и всплывашек ----
        private void ShowMain()
        {
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
            // The intro is deferred through BeginInvoke, so it runs after Show and Activate have
            // finished.
            if (introPending != null) this.BeginInvoke(new Action(ShowIntroIfPending));  // после показа окна
        }

        private void Balloon(string title, string text, ToolTipIcon icon, string page)
        {
            // Before Start creates the tray icon, balloons are silently dropped.
            if (tray == null) return;
            balloonPage = page;
            // NotifyIcon rejects empty tip text, so an empty or null text is replaced by a single
            // space.
            tray.ShowBalloonTip(8000, title, string.IsNullOrEmpty(text) ? " " : text, icon);
        }

        // ------------------------------------------------------------------
        //  Статус, фон и окно решения
        // ------------------------------------------------------------------
        // ключ для привязки окна к угрозе — ThreatId плюс отметка времени добавления записи.
        private static string DetKey(Detection d)
        {
            // ThreatId 42 with Time.Ticks 100 gives "42|100". The tick part tells apart two
            // records of the same threat.
            return d.ThreatId + "|" + d.Time.Ticks;
        }

        /// <summary>
        /// Any value other than "auto", including a missing key, which defaults to "ask", means
        /// windows ask the user.
        /// </summary>
        private bool AutoMode { get { return cfg.Get("ThreatMode", "ask") == "auto"; } }

        // обновляет открытое окно решения по свежему списку и ставит новые угрозы в очередь окон.
        private void ProcessDecisions(List<Detection> list, List<Detection> fresh)
        {
            // lastDetections must be replaced before keys are queued, because ShowNextLive looks
            // keys up in this list.
            lastDetections = list;
            if (liveForm != null && liveKey != null)
            {
                // While a live window is open, it is refreshed with the record that has the same
                // key. State changes then appear without reopening it.
                Detection now = list.Find(delegate(Detection x) { return DetKey(x) == liveKey; });
                if (now != null) liveForm.SetState(now);
            }

            // In auto mode or with notifications off, fresh detections are not queued. Auto mode
            // only gets the balloon in PollDetections.
            if (AutoMode || !cfg.GetB("Notify", true)) return;

            foreach (Detection d in fresh) liveQueue.Enqueue(DetKey(d));
            ShowNextLive();
        }

        private void ShowNextLive()
        {
            // Keys whose record is no longer in lastDetections are skipped. After one window opens
            // the method returns, and ShowDecision schedules the next one when it closes.
            while (!decisionOpen && liveQueue.Count > 0)
            {
                string key = liveQueue.Dequeue();
                Detection d = lastDetections.Find(delegate(Detection x) { return DetKey(x) == key; });
                if (d == null) continue;
                string path = d.Files.Count > 0 ? d.Files[0] : "";
                DecisionForm f = new DecisionForm(d.Name, path, 1);
                f.SetState(d);
                // liveForm and liveKey are set before the modal dialog opens, so ProcessDecisions,
                // running during the dialog's message loop, can update this window.
                liveForm = f; liveKey = key;
                ShowDecision(f, d.Name, path);
                return;
            }
        }

        // открывает окно решения про файл, который уже в карантине. same — сколько ещё таких. Если окно
        // уже открыто, вызов ставится в очередь, а не перекрывает то, что уже открыто.
        private void OpenDecision(string threat, long threatId, string path, bool inQuarantine, int same, DateTime quarantinedLocal)
        {
            // The captured arguments replay this exact call later. ShowDecision dequeues these
            // calls before any live detections.
            if (decisionOpen) { decisionQueue.Enqueue(delegate { OpenDecision(threat, threatId, path, inQuarantine, same, quarantinedLocal); }); return; }
            DecisionForm f = new DecisionForm(threat, path, same);
            f.SetQuarantined(quarantinedLocal);
            ShowDecision(f, threat, path);
        }

        private void ShowDecision(DecisionForm f, string threat, string path)
        {
            // decisionOpen stays true for the whole modal period. Any OpenDecision or ShowNextLive
            // call made meanwhile queues its window instead.
            decisionOpen = true;
            Decision c; bool deferred;
            using (f)
            {
                // The dialog is owned by the form only when the form is visible; otherwise it has
                // no owner.
                f.ShowDialog(Visible ? this : null);
                c = f.Choice;
                deferred = f.Deferred;
            }
            // waitKey must be read before liveKey is cleared below. Windows from OpenDecision
            // never set liveKey, so for them waitKey is null even if deferred.
            string waitKey = deferred ? liveKey : null;
            decisionOpen = false;
            liveForm = null; liveKey = null;
            RunDecision(c, threat, waitKey, path);
            // Queued quarantine windows come before live detections. BeginInvoke opens the next
            // one after this call has unwound.
            if (decisionQueue.Count > 0) this.BeginInvoke(decisionQueue.Dequeue());
            else if (liveQueue.Count > 0) this.BeginInvoke(new Action(ShowNextLive));
        }

        private void RunDecision(Decision c, string threat, string waitKey, string path)
        {
            // Keep, and a window closed without a choice (None), need no restore: the file stays
            // in quarantine, so the quarantine page is not opened.
            if (c == Decision.None || c == Decision.Keep) return;
            ShowMain();
            ShowPage("quarantine");
            // The prefix asks for confirmation only when the process is not elevated. The second
            // part depends on whether the restore waits for a deferred threat.
            qMsg.Text = (Defender.IsAdmin ? "" : "Подтвердите запрос Windows. ") + (waitKey != null ? "Жду, пока файл обезвредится, и восстановлю его…" : "Восстанавливаю…");
            qRestore.Enabled = false; qReload.Enabled = false;

            // путь с «?» не годится для исключения — тогда только восстанавливаем.
            string exclude = c == Decision.RestoreExclude && path.IndexOf('?') < 0 ? path : null;
            // On failure, RestoreElevated returns null items and fills err; the failure branch
            // below reads both.
            Safe.Run(delegate
            {   // восстановление может занять время — выполняем в фоне, не блокируя интерфейс
                string err;
                List<QItem> items = Defender.RestoreElevated(threat, exclude, waitKey, out err);
                try
                {
                    // The empty catch drops the UI update if the form can no longer accept
                    // BeginInvoke.
                    this.BeginInvoke(new Action(delegate
                    {
                        if (items == null)
                        {
                            // On failure only qReload is re-enabled, while qRestore stays
                            // disabled.
                            qReload.Enabled = true; qMsg.Text = "";
                            MessageBox.Show(this, "Не получилось: " + err, "Карантин", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                        FillQuarantine(items, null, false);
                        qMsg.Text = (exclude == null ? "Восстановлено: " : "Восстановлено и добавлено в исключения: ") + threat;
                        // Clearing xLoaded makes the exclusions list reload, so the new exclusion
                        // shows up.
                        if (exclude != null) xLoaded = false;
                        if (current == "journal") LoadJournal();
                    }));
                }
                catch { }
            });
        }

        private void StartEventWatch()
        {
            try
            {
                // The query reads the operational log and keeps only event IDs 1116 and 1117.
                System.Diagnostics.Eventing.Reader.EventLogQuery query =
                    new System.Diagnostics.Eventing.Reader.EventLogQuery(
                        "Microsoft-Windows-Windows Defender/Operational",
                        System.Diagnostics.Eventing.Reader.PathType.LogName,
                        "*[System[(EventID=1116 or EventID=1117)]]");
                evw = new System.Diagnostics.Eventing.Reader.EventLogWatcher(query);
                // запись держит нативный хэндл — сразу освобождаем
                evw.EventRecordWritten += delegate(object s, System.Diagnostics.Eventing.Reader.EventRecordWrittenEventArgs e)
                {
                    if (e.EventRecord != null) e.EventRecord.Dispose();
                    Safe.Run(delegate
                    {
                        // Each event starts six polls with growing pauses, 9 s in all. A record
                        // that reaches the detection list late is still picked up. Overlapping
                        // polls are merged by PollDetections.
                        foreach (int delay in new int[] { 700, 800, 1000, 1500, 2000, 3000 })
                        {
                            System.Threading.Thread.Sleep(delay);
                            PollDetections();
                        }
                    });
                };
                // The watcher delivers events only after Enabled is set.
                evw.Enabled = true;
            }
            catch { evw = null; }   // журнал может быть недоступен — опрос всё равно работает
        }

        private void PollDetections()
        {
            // Exchange returns the previous value, so 1 means another poll is running. That run
            // repeats itself once in the finally block when it sees pollAgain.
            if (System.Threading.Interlocked.Exchange(ref polling, 1) == 1)   // не накладывать несколько опросов
            { System.Threading.Interlocked.Exchange(ref pollAgain, 1); return; }   // помечаем «повторить после», чтобы событие не потерялось насовсем
            try
            {
                try
                {
                    List<Detection> list = Defender.GetDetections();
                    DateTime fresh = lastSeen;
                    List<Detection> freshList = new List<Detection>();
                    foreach (Detection d in list)
                    {
                        if (d.Time > fresh) fresh = d.Time;
                        // On the first poll lastSeen is MinValue, so records already present at
                        // startup never count as fresh and open no windows.
                        if (lastSeen != DateTime.MinValue && d.Time > lastSeen) freshList.Add(d);
                    }
                    // A first poll with an empty list sets lastSeen one second before now, so any
                    // later record counts as fresh.
                    if (lastSeen == DateTime.MinValue) fresh = list.Count > 0 ? fresh : DateTime.Now.AddSeconds(-1);
                    lastSeen = fresh;

                    // Подпись журнала: меняется, когда у угроз меняется состояние, даже если новых записей нет.
                    StringBuilder sb = new StringBuilder();
                    foreach (Detection d in list) sb.Append(d.ThreatId).Append(':').Append(d.StatusId).Append(':').Append(d.Changed.Ticks).Append(';');
                    string sig = sb.ToString();
                    // On the first poll journalSig is null, so the signature is only stored and no
                    // change is reported.
                    bool journalChanged = journalSig != null && sig != journalSig;
                    journalSig = sig;

                    if (freshList.Count > 0 || journalChanged)
                    {
                        this.BeginInvoke(new Action(delegate
                        {
                            if (journalChanged || freshList.Count > 0) qItems.Clear();   // кэш карантина мог устареть
                            if (current == "journal") LoadJournal();
                            // Balloons appear only in auto mode; ask mode shows decision windows
                            // through ProcessDecisions instead. With three fresh records the text
                            // ends with "И ещё угроз: 2".
                            if (freshList.Count > 0 && cfg.GetB("Notify", true) && AutoMode)
                            {
                                Detection d = freshList[0];
                                string fname = d.Files.Count > 0 ? Path.GetFileName(d.Files[0]) : "";
                                string body = d.Name + (fname != "" ? "\nФайл: " + fname : "") + "\n" + Defender.StatusText(d.StatusId)
                                            + (freshList.Count > 1 ? "\nИ ещё угроз: " + (freshList.Count - 1) : "");
                                Balloon(Defender.StatusIsSafe(d.StatusId) ? "Угроза обезврежена" : "Обнаружена угроза", body,
                                    Defender.StatusIsSafe(d.StatusId) ? ToolTipIcon.Info : ToolTipIcon.Warning, "quarantine");
                            }
                            ProcessDecisions(list, freshList);
                        }));
                    }
                }
                catch { }
            }
            finally
            {
                // polling is reset before pollAgain is checked. A skipped request then runs here
                // on the same thread, as a nested call.
                System.Threading.Interlocked.Exchange(ref polling, 0);
                if (System.Threading.Interlocked.Exchange(ref pollAgain, 0) == 1) PollDetections();
            }
        }

        private void OnClock()
        {
            if (scanJob != null)
            {
                // The tail appears only while other scans are waiting in pending.
                string tail = pending.Count > 0 ? " · в очереди ещё " + pending.Count : "";
                scanTime.Text = "Прошло " + Dur(DateTime.Now - scanStart) + tail + ". Процент проверки не сообщается — просто дождитесь окончания.";
            }
            // Scheduled scans start only before minute 50 of the hour, when tray exists and no
            // scan is running.
            if (tray != null && scanJob == null && DateTime.Now.Minute < 50)
            {
                string today = DateTime.Today.ToString("yyyy-MM-dd");
                // LastDaily holds today's date as yyyy-MM-dd, so the daily scan starts at most
                // once per day, in the configured hour.
                if (cfg.GetB("Daily", false) && DateTime.Now.Hour == cfg.GetI("DailyHour", 13) && cfg.Get("LastDaily", "") != today)
                {
                    cfg.Set("LastDaily", today);
                    StartScan(1, null);
                }
                else if (cfg.GetB("Weekly", false) && DateTime.Now.Hour == cfg.GetI("WeeklyHour", 3)
                    && ((int)DateTime.Now.DayOfWeek + 6) % 7 == cfg.GetI("WeeklyDay", 6) && cfg.Get("LastWeekly", "") != today)
                {
                    // (DayOfWeek + 6) % 7 maps Monday to 0 and Sunday to 6, so the default
                    // WeeklyDay 6 means Sunday. Being an else branch, it does not run in a tick
                    // where the daily scan started.
                    cfg.Set("LastWeekly", today);
                    StartScan(2, null);
                }
            }
            // The update check runs once per day, only after 60 s of uptime and when no check is
            // running.
            if (tray != null && verBtn != null && !updBusy && (DateTime.Now - startedAt).TotalSeconds > 60
                && cfg.Get("LastUpdateCheck", "") != DateTime.Today.ToString("yyyy-MM-dd"))
                CheckUpdatesAsync(false);

            // режим установки: по окончании срока возвращаем обычный статус, иначе обновляем отсчёт
            string until;
            if (cfg.Get("InstallModeUntil", "") != "" && st != null)
            {
                // When install mode has ended, ApplyStatus restores the normal status. Otherwise
                // the countdown banner is refreshed only on the home page, with a warning shown
                // and no pause active.
                if (!InstallModeActive(out until)) { ApplyStatus(st); Balloon("Режим установки выключен", "Временные папки снова проверяются.", ToolTipIcon.Info, "home"); }
                else if (current == "home" && homeBanner.State == Banner.Warn && cfg.Get("PauseUntil", "") == "") homeBanner.Set(Banner.Warn, "Режим установки", InstallModeSub(until));
            }
            // пауза: когда срок вышел, обновляем статус, иначе показываем оставшееся время
            if (cfg.Get("PauseUntil", "") != "" && st != null && scanJob == null)
            {
                string left;
                // An expired pause ends this tick with a status refresh. The banner below is only
                // refreshed while time remains.
                if (!PauseActive(st.RealTime, out left)) { RefreshStatusAsync(); return; }
                if (current == "home" && homeBanner.State == Banner.Warn) homeBanner.Set(Banner.Warn, "Защита приостановлена вами", "Постоянная защита выключена, " + left + ". Включится сама или кнопкой «Включить защиту сейчас».");
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close with the tray present turns into hiding. QuitNow sets exiting, so
            // its Application.Exit closes the form normally.
            if (!exiting && e.CloseReason == CloseReason.UserClosing && tray != null)
            {
                e.Cancel = true;    // крестик только прячет окно в трей
                Hide();
                // TrayHint is saved as shown, so this hint balloon appears only once.
                if (!cfg.GetB("TrayHint", false))
                {
                    cfg.Set("TrayHint", true);
                    Balloon("Дозор работает дальше", "Значок у часов. Чтобы закрыть совсем — правая кнопка → Выход.", ToolTipIcon.Info, null);
                }
                return;
            }
            base.OnFormClosing(e);
        }

        private void ExitApp()
        {
            // Exit is cancelled unless the user agrees to stop a running scan.
            if (scanJob != null && MessageBox.Show(this, "Идёт проверка. Остановить её и выйти?", "Дозор", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // в режиме «Только Дозор» сторож перезапустит приложение — предупреждаем об этом
            if (Defender.DefenderUiHidden && Installer.WatchdogExists
                && MessageBox.Show(this, "Сейчас о найденных угрозах сообщает только Дозор, поэтому он сам запустится снова через несколько минут.\n\n"
                    + "Чтобы закрыть его насовсем, выключите режим «Только Дозор» в настройках. Выйти сейчас?", "Дозор",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                return;
            // UserExited marks a deliberate exit. Start resets it to false on the next launch.
            cfg.Set("UserExited", true);
            QuitNow();
        }

        private void QuitNow()
        {
            // The scan is cancelled and the icon is disposed before exiting, so the tray icon
            // disappears at once.
            if (scanJob != null) scanJob.Cancel(true);
            exiting = true;
            if (tray != null) { tray.Visible = false; tray.Dispose(); }
            Application.Exit();
        }
    }
}
