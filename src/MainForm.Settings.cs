/*
 * Builds the settings page and keeps its controls in step with cfg, Windows integration and the
 * protection helpers. LoadSettings fills the controls while loadingSettings is set, and every
 * change handler checks that flag, so neither filling nor Silent writes anything back. Slow or
 * elevated actions (only mode, update check and install, sandbox release lookup) set a busy flag
 * and run in the background. They finish on the UI thread through BeginInvoke, where the flag is
 * cleared and the row text reports the outcome.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Vallalin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The order matters. Index 0 maps to ThreatMode "ask", 1 to "auto" with Notify on, and 2
        /// to "auto" with Notify off, in both the change handler and LoadSettings.
        /// </summary>
        private static readonly string[] ThreatModes = { "Спрашивать, что делать", "Обезвреживать и сообщать", "Обезвреживать молча" };
        /// <summary>
        /// Same order as the items of the USB combo, so the selected index picks the stored mode.
        /// </summary>
        private static readonly string[] UsbModes = { "ask", "scan", "off" };

        private void BuildSettings()
        {
            TableLayoutPanel t = NewPage("settings", "Настройки", null);

            Row(t, MkLabel("Защита", Theme.F(11.5f, true), Theme.Text), Theme.S(8));
            cardProt = new SettingsCard();
            sOnly = new ToggleSwitch();
            rOnly = cardProt.Add("Только Дозор", OnlySubDefault, sOnly);
            sOnly.CheckedChanged += delegate { if (!loadingSettings) SetOnlyMode(sOnly.Checked, false); };
            BuildGuardRows(cardProt);
            cThreat = MkCombo(270, ThreatModes);
            cardProt.Add("Когда найдена угроза", "Защита обезвреживает её сама. Дозор может спросить, оставить ли файл в карантине", cThreat);
            cThreat.SelectedIndexChanged += delegate
            {
                if (loadingSettings) return;
                cfg.Set("ThreatMode", cThreat.SelectedIndex == 0 ? "ask" : "auto");
                cfg.Set("Notify", cThreat.SelectedIndex != 2);
            };
            Row(t, cardProt, Theme.S(22));

            Row(t, MkLabel("Проверки", Theme.F(11.5f, true), Theme.Text), Theme.S(8));
            cardScan = new SettingsCard();
            FlatButton sched = new FlatButton("Настроить…", true);
            sched.Click += delegate
            {
                using (ScheduleForm f = new ScheduleForm(cfg)) f.ShowDialog(this);
                rSched.SetSub(ScheduleText(cfg, DateTime.Now), Theme.Muted);
            };
            rSched = cardScan.Add("Проверка по расписанию", "", sched);
            sUsb = MkCombo(270, new[] { "Спрашивать, проверить ли", "Проверять сразу", "Не проверять" });
            cardScan.Add("Флешки и внешние диски", "Что делать, когда подключают диск", sUsb);
            // Math.Max turns index -1, when nothing is selected, into "ask".
            sUsb.SelectedIndexChanged += delegate { if (!loadingSettings) cfg.Set("UsbMode", UsbModes[Math.Max(0, sUsb.SelectedIndex)]); };
            Row(t, cardScan, Theme.S(22));

            Row(t, MkLabel("Windows", Theme.F(11.5f, true), Theme.Text), Theme.S(8));
            cardWin = new SettingsCard();
            sAuto = new ToggleSwitch();
            SettingRow rAuto = cardWin.Add("Запускать вместе с Windows", "Дозор сидит у часов и сообщает о найденном", sAuto);
            // Integrate applies the change. On failure it flips the switch back without running
            // this handler again.
            sAuto.CheckedChanged += delegate { if (!loadingSettings) Integrate(rAuto, sAuto, delegate(bool on) { Integration.AutoStart = on; }); };
            sMenu = new ToggleSwitch();
            SettingRow rMenu = cardWin.Add("Пункт «Проверить Дозором» в меню файлов", "Правой кнопкой по файлу или папке в Проводнике", sMenu);
            sMenu.CheckedChanged += delegate { if (!loadingSettings) Integrate(rMenu, sMenu, delegate(bool on) { Integration.ContextMenu = on; }); };
            BuildAdBlockRow(cardWin);
            sbxRowBtn = new FlatButton("Установить", true);
            // When the sandbox is installed and no newer release is pending, the button opens the
            // sandbox page; otherwise it installs or updates.
            sbxRowBtn.Click += delegate { if (Sandbox.Installed && pendingSbie == null) { ShowPage("sbx"); } else { InstallSandbox(); } };
            rSbx = cardWin.Add("Песочница Sandboxie-Plus", "", sbxRowBtn);
            verBtn = new FlatButton("Проверить обновления", true);
            // The same button checks first, and once an update has been found it installs that
            // update.
            verBtn.Click += delegate { if (pendingUpdate != null) InstallUpdate(); else CheckUpdatesAsync(true); };
            rUpd = cardWin.Add("Версия Дозора " + Version, "", verBtn);
            FlatButton about = new FlatButton("О программе", true);
            about.Click += delegate { using (AboutForm f = new AboutForm()) f.ShowDialog(this); };
            cardWin.Add("Дозор", "Что это за программа и откуда её части", about);
            Row(t, cardWin, 0);
        }

        /// <summary>Когда проверки по расписанию и когда ближайшая, например «Быстрая — каждый день в 13:00. Следующая — завтра в 13:00».</summary>
        private static string ScheduleText(Settings cfg, DateTime now)
        {
            // Defaults are daily at 13:00 and weekly on day 6 at 03:00. WeeklyDay counts from
            // Monday as 0, matching ((int)DayOfWeek + 6) % 7 below, where Sunday becomes 6. The
            // DayNames index is clamped to 0–6.
            bool daily = cfg.GetB("Daily", false), weekly = cfg.GetB("Weekly", false);
            if (!daily && !weekly) return "Выключена";
            int dh = cfg.GetI("DailyHour", 13), wd = cfg.GetI("WeeklyDay", 6), wh = cfg.GetI("WeeklyHour", 3);
            string text = (daily ? "Быстрая — каждый день в " + dh.ToString("00") + ":00" : "")
                + (daily && weekly ? "; " : "")
                + (weekly ? "полная — " + DayNames[Math.Max(0, Math.Min(6, wd))] + " в " + wh.ToString("00") + ":00" : "");
            // Runs start within the first 50 minutes of the hour and once a day (OnClock): today's
            // is still ahead only when it has not run yet.
            string today = now.ToString("yyyy-MM-dd");
            bool dailyDone = cfg.Get("LastDaily", "") == today, weeklyDone = cfg.Get("LastWeekly", "") == today;
            DateTime next = DateTime.MaxValue;
            // Eight days, from today through the same weekday next week, are searched for the
            // earliest slot, so a weekly run whose hour has passed today is found seven days
            // later. Example: Tuesday at 14:20, daily at 13 and not yet run today. Today no longer
            // counts, so the next run is tomorrow at 13:00.
            for (int d = 0; d <= 7; d++)
            {
                DateTime day = now.Date.AddDays(d);
                bool later = d > 0;
                if (daily && (later || !dailyDone && (now.Hour < dh || (now.Hour == dh && now.Minute < 50))) && day.AddHours(dh) < next) next = day.AddHours(dh);
                if (weekly && ((int)day.DayOfWeek + 6) % 7 == wd && (later || !weeklyDone && (now.Hour < wh || (now.Hour == wh && now.Minute < 50))) && day.AddHours(wh) < next) next = day.AddHours(wh);
            }
            // Today and tomorrow are named in words; later dates are shown as day.month.
            string when = next.Date == now.Date ? "сегодня" : next.Date == now.Date.AddDays(1) ? "завтра" : next.ToString("dd.MM");
            // The first letter is capitalised because the text may begin with the lower-case
            // weekly part.
            return char.ToUpper(text[0]) + text.Substring(1) + ". Следующая — " + when + " в " + next.ToString("HH:mm");
        }

        /// <summary>Включает или выключает пункт интеграции; при ошибке переключатель возвращается.</summary>
        private void Integrate(SettingRow row, ToggleSwitch sw, Action<bool> apply)
        {
            // On success the subtitle keeps its current text and switches back to the muted
            // colour.
            try { apply(sw.Checked); row.SetSub(row.Sub.Text, Theme.Muted); }
            catch (Exception e) { Silent(sw, !sw.Checked); row.SetSub("Не получилось: " + e.Message, Theme.Red); }
        }

        private void LoadSettings()
        {
            loadingSettings = true;
            try
            {
                // If the integration reads fail, the switches stay as they are.
                try { sAuto.Checked = Integration.AutoStart; sMenu.Checked = Integration.ContextMenu; } catch { }
                sOnly.Checked = Defender.DefenderUiHidden;
                // The reverse of the combo mapping: anything other than "auto" selects 0, and
                // "auto" selects 1 or 2 depending on Notify.
                cThreat.SelectedIndex = cfg.Get("ThreatMode", "ask") != "auto" ? 0 : cfg.GetB("Notify", true) ? 1 : 2;
                // An unknown stored mode gives -1 from IndexOf and falls back to "ask".
                sUsb.SelectedIndex = Math.Max(0, Array.IndexOf(UsbModes, cfg.Get("UsbMode", "ask")));
                rSched.SetSub(ScheduleText(cfg, DateTime.Now), Theme.Muted);
                string last = cfg.Get("LastUpdateCheck", "");
                // The update line is left alone while a check runs or an update is waiting,
                // because those write their own text.
                if (!updBusy && pendingUpdate == null) rUpd.SetSub(last == "" ? "Обновления ещё не проверялись" : "Обновления проверены " + (last == DateTime.Today.ToString("yyyy-MM-dd") ? "сегодня" : last), Theme.Muted);
            }
            finally { loadingSettings = false; }
            ShowSbieRow(pendingSbie);
            LoadGuard();
            LoadAdBlock();
        }

        /// <summary>«Только Дозор»: прячет значок и уведомления «Безопасности Windows». quiet — без вопросов (первый запуск).</summary>
        private void SetOnlyMode(bool on, bool quiet)
        {
            if (onlyBusy) return;
            // Turning off, and the quiet first-run path, skip the question. A refusal puts the
            // switch back without calling this method again.
            if (on && !quiet && MessageBox.Show(this, "Стандартный значок и уведомления защиты Windows пропадут — о найденных угрозах будет сообщать только Дозор. "
                    + "Поэтому он будет запускаться вместе с Windows и сам перезапустится, если его закрыть.\n\nВключить?",
                    "Только Дозор", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                Silent(sOnly, false);
                return;
            }
            onlyBusy = true;
            sOnly.Enabled = false;
            rOnly.SetSub(Defender.IsAdmin ? "Применяю…" : "Подтвердите запрос Windows…", Theme.Muted);
            Safe.Run(delegate
            {
                // Guard.ApplyPrefs returns null on success or an error text otherwise. Enabling
                // also turns on autostart, and a failure there is ignored.
                string err = Guard.ApplyPrefs(new Dictionary<string, string> { { "only", on ? "1" : "0" } });
                if (err == null && on) { try { Integration.AutoStart = true; } catch { } }
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        onlyBusy = false;
                        sOnly.Enabled = true;
                        // The switch shows the state read back afterwards, not the state that was
                        // requested.
                        Silent(sOnly, Defender.DefenderUiHidden);
                        // After a successful enable, Notify is set on and LoadSettings reloads
                        // every control, so the threat combo and the autostart switch show the new
                        // values.
                        if (err == null && on) { cfg.Set("Notify", true); LoadSettings(); }
                        rOnly.SetSub(err == null ? OnlySubDefault : "Не получилось: " + err, err == null ? Theme.Muted : Theme.Red);
                    }));
                }
                catch { }
            });
        }

        /// <summary>Проверка новой версии Дозора; manual — по кнопке, иначе раз в день сама.</summary>
        private void CheckUpdatesAsync(bool manual)
        {
            // updBusy is shared with InstallUpdate, so a check and a download never run at the
            // same time.
            if (updBusy) return;
            updBusy = true;
            verBtn.Enabled = false;
            if (manual) rUpd.SetSub("Проверяю обновления…", Theme.Muted);
            Safe.Run(delegate
            {
                string err;
                UpdateInfo u = Updater.Check(out err);
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        updBusy = false;
                        verBtn.Enabled = true;
                        // Also after a failure: the clock would otherwise ask again every second.
                        cfg.Set("LastUpdateCheck", DateTime.Today.ToString("yyyy-MM-dd"));
                        // Only automatic checks raise a balloon for a new version. When no update
                        // comes back, an error is shown red only for a manual check and muted for
                        // an automatic one.
                        if (u != null)
                        {
                            pendingUpdate = u;
                            verBtn.Text = "Обновить до " + u.Version;
                            rUpd.SetSub("Вышла версия " + u.Version + (string.IsNullOrEmpty(u.Notes) ? "" : ": " + u.Notes), Theme.Green);
                            if (!manual) Balloon("Вышла новая версия Дозора", "Версия " + u.Version + ". Обновить можно в настройках.", ToolTipIcon.Info, "settings");
                        }
                        else if (err != null) rUpd.SetSub(err, manual ? Theme.Red : Theme.Muted);
                        else rUpd.SetSub("У вас последняя версия", Theme.Muted);
                    }));
                }
                catch { }
            });
        }

        /// <summary>Скачивает обновление, сверяет отпечаток и запускает его установку; этот Дозор закрывается.</summary>
        private void InstallUpdate()
        {
            UpdateInfo u = pendingUpdate;
            if (updBusy || u == null) return;
            updBusy = true;
            verBtn.Enabled = false;
            rUpd.SetSub("Скачиваю версию " + u.Version + "…", Theme.Muted);
            Safe.Run(delegate
            {
                string err;
                // Progress callbacks come from the download thread and reach the row through
                // BeginInvoke.
                string file = Updater.Download(u, delegate(int p)
                {
                    try { BeginInvoke(new Action(delegate { rUpd.SetSub("Скачиваю версию " + u.Version + "… " + p + "%", Theme.Muted); })); } catch { }
                }, out err);
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        updBusy = false;
                        verBtn.Enabled = true;
                        // A null file means the download failed, and err explains why. The
                        // installer is started only for a file that Updater.Download returned.
                        if (file == null) { rUpd.SetSub(err, Theme.Red); return; }
                        try { Updater.RunInstaller(file); }
                        catch (Exception e) { rUpd.SetSub("Не удалось запустить установку: " + e.Message, Theme.Red); return; }
                        // The application quits only once the installer has started.
                        QuitNow();
                    }));
                }
                catch { }
            });
        }

        /// <summary>Удаляет временные папки прежних обновлений Дозора и песочницы.</summary>
        private void CleanUpdateLeftovers()
        {
            // Removes every temp folder matching vallalin-update-*. Deletion errors are ignored,
            // so one locked folder does not stop the rest.
            string mine = Path.GetDirectoryName(Application.ExecutablePath);
            foreach (string d in Directory.GetDirectories(Path.GetTempPath(), "vallalin-update-*"))
            {
                // The copy that is running now may itself be in such a folder.
                if (string.Equals(Path.GetFullPath(d).TrimEnd('\\', '/'), mine.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) continue;
                try { Directory.Delete(d, true); } catch { }
            }
        }
        /// <summary>
        /// Строка песочницы в настройках: не установлена — «Установить», установлена — её
        /// версия, вышла новее — «Обновить до …». Без выпуска проверяет GitHub в фоне.
        /// </summary>
        private void ShowSbieRow(SbieRelease release)
        {
            if (rSbx == null) return;
            // A release that is passed in is kept in pendingSbie; later calls without one reuse
            // it.
            if (release != null) pendingSbie = release;
            bool ins = Sandbox.Installed;
            string ver = ins ? Sandbox.InstalledVersion : "";
            // When a known release is newer than the installed version (empty when nothing is
            // installed), the row offers install or update. Otherwise it shows the installed
            // version or a short description.
            if (pendingSbie != null && Sandbox.IsNewer(pendingSbie.Version, ver))
            {
                sbxRowBtn.Text = ins ? "Обновить до " + pendingSbie.Version : "Установить";
                rSbx.SetSub(ins ? "Установлена версия " + ver + ", вышла " + pendingSbie.Version : "Не установлена. Последняя версия — " + pendingSbie.Version, ins ? Theme.Green : Theme.Muted);
            }
            else
            {
                sbxRowBtn.Text = ins ? "Открыть" : "Установить";
                rSbx.SetSub(ins ? "Установлена версия " + (ver == "" ? "неизвестна" : ver) : "Не установлена. Запускает программы изолированно, не пуская их в систему", Theme.Muted);
            }
            // The release lookup runs only while no release is known, and never twice at once. A
            // failed lookup leaves pendingSbie null, so a later call tries again.
            if (release != null || pendingSbie != null || sbieChecking) return;
            sbieChecking = true;
            Safe.Run(delegate
            {
                string err;
                SbieRelease rel = Sandbox.Latest(out err);
                // A found release re-enters ShowSbieRow with that release, which returns early
                // before starting another lookup.
                try { BeginInvoke(new Action(delegate { sbieChecking = false; if (rel != null) ShowSbieRow(rel); })); } catch { }
            });
        }

        /// <summary>Переключатель меняется без вызова своего обработчика.</summary>
        private void Silent(ToggleSwitch t, bool on)
        {
            // The previous flag value is restored rather than false, so a Silent call inside
            // LoadSettings keeps the guard on.
            bool was = loadingSettings;
            loadingSettings = true;
            t.Checked = on;
            loadingSettings = was;
        }

        /// <summary>Выпадающий список для строки настроек.</summary>
        private static ComboBox MkCombo(int width, string[] items)
        {
            // DropDownList allows only the listed items, so SelectedIndex is always an item index
            // or -1.
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Theme.S(width), Font = Theme.F(10f) };
            c.Items.AddRange(items);
            return c;
        }
    }
}
