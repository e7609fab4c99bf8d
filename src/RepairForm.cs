/*
 * Shows a health check of the built-in Windows protection and rebuilds all of its controls from
 * the current state after every change. Rediagnose, CheckExclusions and DoFix follow one pattern:
 * they set a busy flag and call Build, run their work through Safe.Run, then marshal the result
 * back with BeginInvoke and call Build again. Build reads the shared fields (report, excl, msg and
 * the busy flags) to choose the cards, the verdict text and the buttons. DoFix ends by calling
 * Rediagnose with its summary, so the fresh check appears under a note of what the fix did.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Vallalin {
    // Проверка целостности встроенной защиты Windows и списка исключений.
    internal class RepairForm : VallalinDialog {
        /// <summary>
        /// Null until the first diagnosis arrives; Build treats null as still checking and then
        /// offers only the Close button.
        /// </summary>
        private HealthReport report;
        /// <summary>
        /// Status line shown below the verdict; Build skips it while it is empty.
        /// </summary>
        private string msg = "";
        private Color msgColor = Theme.Muted;
        /// <summary>
        /// Called once per diagnosis and passed to Repair.Diagnose; a null delegate counts as not
        /// paused.
        /// </summary>
        private readonly Func<bool> paused; // пауза, установленная пользователем
        /// <summary>
        /// True while a diagnosis or a fix runs; Build then hides every button but Close, so a
        /// second run cannot start over the first.
        /// </summary>
        private bool busy;
        public bool Changed; // были ли внесены изменения
        /// <summary>
        /// Set by the caller before the form is shown; the Shown handler uses it instead of running
        /// a new diagnosis.
        /// </summary>
        public HealthReport Preset; // уже есть готовая проверка — не гоняем повторно
        public Func<ICollection<string>> InstallPaths; // известные установки Vallalin
        public Action OpenExclusions; // перейти к списку исключений
        /// <summary>
        /// Null means the exclusions are unknown, either unread or refused for lack of rights.
        /// Build shows that as a Check button, not as an empty list.
        /// </summary>
        private List<Excl> excl;
        private string exclErr;
        private bool exclBusy;

        // подозрительные исключения: широкая маска или путь из временного каталога
        private List<string> SuspiciousExcl() {
            // Returns one display line per exclusion that Guard.ExclReason flags, made of the
            // value and the reason. The list is empty when the exclusions are unknown.
            List<string> res = new List<string>();
            if (excl == null) return res;
            ICollection<string> known = InstallPaths != null ? InstallPaths() : null;
            foreach (Excl x in excl) {
                string why = Guard.ExclReason(x, known);
                // Extension entries are shown as a mask, e.g. value ".tmp" becomes "*.tmp".
                if (why != null) res.Add((x.Kind == "ext" ? "*." + x.Value.TrimStart('.') : x.Value) + " — " + why);
            }
            return res;
        }

        private void CheckExclusions() {
            // Build runs first so that the row shows its in-progress text while the Windows prompt
            // is open.
            exclBusy = true; exclErr = null; Build();
            Safe.Run(delegate {
                string err; bool need;
                List<Excl> l = Defender.GetExclusions(true, out err, out need);
                // On an error or missing rights, excl is set to null and the error text is kept,
                // with a fixed text when the error is null. A result that arrives after the form
                // is gone makes BeginInvoke throw, and the catch drops it.
                try { this.BeginInvoke((Action)delegate { exclBusy = false; if (need || err != null) { excl = null; exclErr = err ?? "нет прав"; } else excl = l; Build(); }); } catch {}
            });
        }

        /// <summary>
        /// Build runs once here with no report, to show the placeholder. Diagnosis waits for Shown
        /// so that BeginInvoke has a window handle to post to.
        /// </summary>
        public RepairForm(Func<bool> pausedByUser) : base("Проверка защиты", 660) {
            paused = pausedByUser;
            Build();
            Shown += delegate {
                // With a preset report no diagnosis is run, and the exclusions stay unread until
                // the user asks for them.
                if (Preset != null) { report = Preset; Build(); return; }
                Rediagnose("");
            };
        }

        /// <summary>
        /// The after text, such as a fix summary, stays on screen during the new check and after
        /// it.
        /// </summary>
        private void Rediagnose(string after) {
            busy = true; msg = after; Build();
            Safe.Run(delegate {
                DefStatus st; HealthReport r;
                // Any exception from reading the status or from diagnosing becomes a single Warn
                // check that holds the exception message, so a report is still shown.
                try { st = Defender.GetStatus(); r = Repair.Diagnose(st, paused != null && paused()); }
                catch (Exception ex) { r = new HealthReport(); r.Checks.Add(new HealthCheck { Title = "Проверка", Level = HealthLevel.Warn, Detail = ex.Message }); }
                // When already running as administrator, the exclusions are read directly with no
                // prompt; if that fails, excl keeps its previous value.
                if (Defender.IsAdmin) { try { excl = AdminOps.ListExcl(); } catch {} }
                try { this.BeginInvoke((Action)delegate { report = r; busy = false; Build(); }); } catch {}
            });
        }

        /// <summary>
        /// Clears and recreates every control, placing them top-down by advancing Y, then sizes the
        /// window to fit.
        /// </summary>
        private void Build() {
            SuspendLayout();
            Controls.Clear();
            Y = Pad;

            // --- шапка с вердиктом
            AddText("Проверка защиты", Theme.F(13.5f, true), Theme.Text, Theme.S(4));
            AddText("Дозор проверяет, не выключена ли и не сломана ли встроенная защита Windows — штатными командами, «твикерами» или вирусами. Проверка ничего не меняет.",
                Theme.F(9.5f), Theme.Muted, Theme.S(14));

            SettingsCard card = null;
            if (report == null) AddText("Проверяю…", Theme.F(10.5f, true), Theme.Text, Theme.S(4));
            else {
                card = AddCard(0);
                foreach (HealthCheck c in report.Checks) {
                    // Badge by level: OK shows green, Warn shows amber, and any other level shows
                    // red.
                    Label badge = new Label { AutoSize = true, Font = Theme.F(10f, true), BackColor = Color.Transparent,
                        Text = c.Level == HealthLevel.OK ? "В порядке" : (c.Level == HealthLevel.Warn ? "Внимание" : "Неполадка"),
                        ForeColor = c.Level == HealthLevel.OK ? Theme.Green : (c.Level == HealthLevel.Warn ? Theme.Amber : Theme.Red) };
                    card.Add(c.Title, c.Detail, badge);
                }
                // --- подозрительные исключения
                List<string> susp = SuspiciousExcl();
                Control eb;
                string exclLine;
                if (exclBusy) { eb = new Label { AutoSize = true, Font = Theme.F(10f, true), Text = "Проверяю…", ForeColor = Theme.Muted }; exclLine = "Подтвердите запрос Windows"; }
                else if (excl == null) {
                    FlatButton gb = new FlatButton("Проверить", true);
                    gb.Click += delegate { CheckExclusions(); };
                    eb = gb;
                    exclLine = "Windows показывает исключения только с правами администратора" + (exclErr != null ? " (" + exclErr + ")" : "");
                }
                else if (susp.Count == 0) { eb = new Label { AutoSize = true, Font = Theme.F(10f, true), Text = "В порядке", ForeColor = Theme.Green }; exclLine = excl.Count == 0 ? "Исключений нет" : "Исключений: " + excl.Count + ", подозрительных нет"; }
                else {
                    eb = new Label { AutoSize = true, Font = Theme.F(10f, true), Text = "Внимание", ForeColor = Theme.Amber };
                    // At most four entries are listed; with six, the first four are shown, then a
                    // line with the remaining count of 2.
                    List<string> show = susp.Count > 4 ? susp.GetRange(0, 4) : susp;
                    exclLine = string.Join("\n", show.ToArray()) + (susp.Count > 4 ? "\n…и ещё " + (susp.Count - 4) : "") + "\nЕсли исключение ставили вы сами для нужной программы — оставьте его. Если не помните — уберите во вкладке «Исключения».";
                }
                card.Add("Подозрительные исключения", exclLine, eb);
                // The card grows as rows are added, so Y is moved past its final bottom edge by
                // hand.
                Y = card.Bottom + Theme.S(14);

                // --- вывод и то, что Дозор умеет сделать
                bool auto = report.Need("auto"), deep = report.Need("deep");
                string verdict; Color vc;
                // Order matters: all OK comes first, then deep damage ahead of auto-fixable
                // issues, so deep problems get the two-step advice even when auto fixes also
                // apply.
                if (report.Worst == HealthLevel.OK) { verdict = "Защита в порядке, чинить нечего."; vc = Theme.Green; }
                else if (deep) { verdict = "Часть защиты удалена из Windows. Сначала нажмите «Исправить», затем «Восстановить файлы Windows»."; vc = Theme.Red; }
                else if (auto) { verdict = "Дозор может это исправить. Windows попросит права администратора."; vc = report.Worst == HealthLevel.Error ? Theme.Red : Theme.Text; }
                else { verdict = "Остались только настройки, которые Windows разрешает менять вручную."; vc = Theme.Text; }
                AddText(verdict, Theme.F(10f, true), vc, Theme.S(6));
                if (deep) AddText("Восстановление — штатные команды Windows (DISM и sfc), 10–30 минут, нужен интернет. Если и после него защита не вернётся, поможет только переустановка Windows поверх текущей с сохранением файлов и программ — ссылка ниже.", Theme.F(9f), Theme.Muted, Theme.S(6));
            }
            if (msg != "") AddText(msg, Theme.F(9.5f), msgColor, Theme.S(6));

            // --- кнопки
            Y += Theme.S(10);
            List<FlatButton> row = new List<FlatButton>();
            if (report != null && !busy) {
                // The fix button is red when the worst level is Error and green otherwise.
                if (report.Need("auto")) { FlatButton bf = new FlatButton("Исправить", false); bf.Color = report.Worst == HealthLevel.Error ? Theme.Red : Theme.Green; bf.Click += delegate { DoFix(); }; row.Add(bf); }
                if (report.Need("deep")) {
                    FlatButton br = new FlatButton("Восстановить файлы Windows", report.Need("auto"));
                    // Starts Repair.StartDeepRepair and reports the outcome in msg, in red on
                    // failure.
                    br.Click += delegate {
                        string err;
                        if (Repair.StartDeepRepair(out err)) { msg = "Восстановление запущено в отдельном окне. Когда закончится — перезагрузите компьютер и снова откройте проверку."; msgColor = Theme.Text; }
                        else { msg = "Не получилось: " + err; msgColor = Theme.Red; }
                        Build();
                    };
                    row.Add(br);
                    FlatButton brw = new FlatButton("Переустановка Windows", true);
                    brw.Click += delegate { try { Process.Start(Repair.WindowsDownloadUrl()); } catch { } };
                    row.Add(brw);
                }
                // Shown only when no deep repair is needed.
                if (report.Need("manual") && !report.Need("deep")) {
                    FlatButton bm = new FlatButton("Открыть «Безопасность Windows»", true);
                    // Tries the windowsdefender: URI first, and falls back to the ms-settings page
                    // if that launch throws.
                    bm.Click += delegate { try { Process.Start("windowsdefender://threatsettings"); } catch { try { Process.Start("ms-settings:windowsdefender"); } catch {} } };
                    row.Add(bm);
                }
                if (SuspiciousExcl().Count > 0 && OpenExclusions != null) {
                    FlatButton bx = new FlatButton("Открыть исключения", true);
                    // Closes this dialog before handing over to the exclusions view.
                    bx.Click += delegate { Close(); OpenExclusions(); };
                    row.Add(bx);
                }
                FlatButton bc = new FlatButton("Проверить снова", true);
                bc.Click += delegate { Rediagnose(""); };
                row.Add(bc);
            }
            // Close is always added, so row has at least one button and row[0] below exists.
            FlatButton bclose = new FlatButton("Закрыть", true);
            bclose.Click += delegate { Close(); };
            row.Add(bclose);

            // Buttons flow left to right and wrap when the next one would pass W - Pad. The x >
            // Pad test keeps a single button that is too wide on its own line. Every line uses the
            // first button's height.
            int x = Pad, lineH = row[0].Height;
            foreach (FlatButton b in row) {
                if (x + b.Width > W - Pad && x > Pad) { x = Pad; Y += lineH + Theme.S(10); }
                b.Location = new Point(x, Y); Controls.Add(b);
                x += b.Width + Theme.S(10);
            }
            Y += lineH;
            // The client height follows the content, so the window grows or shrinks on each
            // rebuild.
            ClientSize = new Size(W, Y + Pad);
            ResumeLayout();
        }

        // исправить через повышение прав (служебный режим с явным ключом)
        private void DoFix() {
            // Runs "def-repair" through Defender.RunAdmin, adding "upd" when the report asks for
            // base updates, then parses the tagged output.
            busy = true; msg = "Исправляю… Windows попросит права администратора."; msgColor = Theme.Text; Build();
            // Read on the UI thread before the worker starts.
            bool upd = report.UpdateBases;
            Safe.Run(delegate {
                string outp, err;
                bool ok = Defender.RunAdmin(out outp, out err, "def-repair", upd ? "upd" : "");
                try { this.BeginInvoke((Action)delegate {
                    // Set even when the elevated run fails.
                    Changed = true;
                    if (!ok) { busy = false; msg = "Не получилось: " + err; msgColor = Theme.Red; Build(); return; }
                    List<string> okList = new List<string>();
                    List<string> failList = new List<string>();
                    bool reboot = false;
                    // Lines starting "OK|" or "FAIL|" carry a step text, "REBOOT|" only sets the
                    // flag, and other lines are ignored; e.g. "FAIL|X" adds "X" to the failures.
                    foreach (string line in outp.Split('\n')) {
                        string t = line.Trim();
                        if (t.StartsWith("OK|")) okList.Add(t.Substring(3));
                        else if (t.StartsWith("FAIL|")) failList.Add(t.Substring(5));
                        else if (t.StartsWith("REBOOT|")) reboot = true;
                    }
                    string result = okList.Count == 0 && failList.Count == 0 ? "Исправлять было нечего." : "";
                    // The items are joined with "; " and the first letter is lowercased to follow
                    // the prefix; items "Enabled A" and "B" give "enabled A; B.".
                    if (okList.Count > 0) { string s = string.Join("; ", okList.ToArray()); result = "Сделано: " + char.ToLower(s[0]) + s.Substring(1) + "."; }
                    if (failList.Count > 0) result += (result != "" ? "\n" : "") + "Не вышло: " + string.Join("; ", failList.ToArray());
                    if (reboot) result += "\nПерезагрузите компьютер, чтобы Windows применила изменения.";
                    // A single failure turns the whole summary red.
                    msgColor = failList.Count > 0 ? Theme.Red : Theme.Green;
                    // The summary goes to Rediagnose, which keeps busy true and shows it until the
                    // new check finishes.
                    Rediagnose(result);
                }); } catch {}
            });
        }
    }
}
