/*
 * Builds and drives five pages of the main window: the result of a signature update, the
 * quarantine list, the threat journal, the exclusions list and disk cleanup. The list pages follow
 * one pattern: a Load method shows a waiting message and disables its button, hands the slow
 * Defender or Cleaner call to Safe.Run, and comes back to the UI thread through BeginInvoke to
 * rebuild a ListView and set the status label. Every list row keeps its source object in Tag, and
 * the selection handlers and action buttons read it back from there. Build methods must run first,
 * because they create the controls that the Load and Fill methods write to. On the cleanup page,
 * the fields cleanBusy, cleanAnalyzed, cleanCats, cleanToggles and cleanRows are shared by
 * analysis, browser wiping and the running total, so that only one job runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Vallalin
{
    public partial class MainForm : Form
    {
        #region Страница «Обновление баз»

        /// <summary>
        /// Runs when an update job ends. It re-enables the three update entry points, applies the
        /// new status and then builds a message. The update counts as successful only when err is
        /// null and code is 0. For example, before "1.2" and s.SigVersion "1.3" reports an update
        /// to 1.3, while equal versions report that the bases were already current.
        /// </summary>
        private void FinishUpdate(string before, string output, int code, string err, DefStatus s)
        {
            updJob = null;
            UpdBarOn(false);
            updBtn.Enabled = true;
            homeUpdate.Enabled = true;
            // The menu item is optional here, so it is guarded for null.
            if (miUpdate != null) miUpdate.Enabled = true;
            ApplyStatus(s);

            string text;
            Color color;
            if (err == null && code == 0)
            {
                color = Theme.Green;
                // An empty before value counts as no change, so the "already newest" text is shown
                // even if a version appeared.
                text = s.SigVersion != before && before != ""
                    ? "Готово: базы обновлены до версии " + s.SigVersion + "."
                    : "Готово: у вас уже самые свежие базы (версия " + s.SigVersion + ").";
            }
            else
            {
                color = Theme.Red;
                // Looks for the first token of "0x" followed by exactly eight hex digits anywhere
                // in the tool's output.
                Match h = Regex.Match(output, "0x[0-9A-Fa-f]{8}");
                // Priority of the reason: err wins, then the explained hex token, then the raw
                // exit code. For example, output with no such token and code 2 gives "код 2".
                text = "Не удалось обновить базы: " + (err ?? (h.Success ? Defender.ExplainHr(h.Value) : "код " + code))
                     + ". Проверьте интернет и попробуйте ещё раз.";
            }
            updMsg.ForeColor = color;
            updMsg.Text = text;
            // A balloon is shown only while the window is hidden. Its icon follows the same
            // success test as the text.
            if (!Visible) Balloon("Обновление баз", text, err == null && code == 0 ? ToolTipIcon.Info : ToolTipIcon.Warning, "update");
        }

        #endregion

        #region Страница «Карантин»

        /// <summary>
        /// Builds the quarantine page. The decision button stays disabled until a row is selected,
        /// and a double-click on a row does the same as that button.
        /// </summary>
        private void BuildQuarantine()
        {
            TableLayoutPanel page = NewPage("quarantine", "Карантин",
                "Здесь лежат обезвреженные файлы. Пока они в карантине, они не могут навредить.", false);

            qReload = new FlatButton("Обновить список", true);
            // The button loads with elevation requested. The parameterless LoadQuarantine loads
            // without it.
            qReload.Click += delegate { LoadQuarantine(true); };

            qRestore = new FlatButton("Что сделать с угрозой…", false);
            qRestore.Enabled = false;
            qRestore.Click += delegate { DecideSelected(); };

            qMsg = MkLabel("", Theme.F(9.5f), Theme.Muted);
            qMsg.Margin = new Padding(Theme.S(6), Theme.S(10), 0, 0);

            Row(page, MkFlow(qRestore, qReload, qMsg), Theme.S(14), false);

            Row(page, MkListCard(out qList, "Угроза|220", "Помещён|125", "Хранится до|115", "Файл|300"), 0, true);

            qList.SelectedIndexChanged += delegate { qRestore.Enabled = qList.SelectedIndices.Count > 0; };
            qList.DoubleClick += delegate { DecideSelected(); };
        }

        /// <summary>
        /// Default load that does not ask Windows for administrator rights.
        /// </summary>
        private void LoadQuarantine() { LoadQuarantine(false); }

        /// <summary>
        /// Asks the user to confirm the Windows prompt only when elevation is requested and the
        /// process is not already an administrator. The reload button stays disabled until
        /// FillQuarantine turns it back on.
        /// </summary>
        private void LoadQuarantine(bool elevate)
        {
            qMsg.Text = (elevate && !Defender.IsAdmin) ? "Подтвердите запрос Windows…" : "Загружаю…";
            qReload.Enabled = false;
            Safe.Run(delegate
            {
                string err;
                bool needAdmin;
                List<QItem> items = Defender.GetQuarantine(elevate, out err, out needAdmin);
                // Results go back to the UI thread. If BeginInvoke throws, for example because the
                // window handle is gone, the exception is swallowed and the list is left as it
                // was.
                try { BeginInvoke((Action)delegate { FillQuarantine(items, err, needAdmin); }); } catch { }
            });
        }

        /// <summary>
        /// Rebuilds the quarantine list from the background result. It also stores the items in
        /// qItems, which DecideSelected later counts. When administrator rights are needed, the
        /// reload button is renamed to offer showing the quarantine.
        /// </summary>
        private void FillQuarantine(List<QItem> items, string err, bool needAdmin)
        {
            qReload.Enabled = true;
            qItems = items;
            qReload.Text = needAdmin ? "Показать карантин" : "Обновить список";
            qList.BeginUpdate();
            qList.Items.Clear();
            foreach (QItem q in items)
            {
                // DateTime.MinValue marks an unknown placement time. It is converted to local time
                // only when known, so the marker survives and shows as a dash.
                DateTime d = q.When == DateTime.MinValue ? DateTime.MinValue : q.When.ToLocalTime();
                DateTime purge = Defender.PurgeDate(d);
                // Order of checks: auto-delete switched off (PurgeDays zero or less), then unknown
                // purge date, then a purge date already at or before now ("скоро"), otherwise the
                // date itself.
                string purgeText = Defender.PurgeDays <= 0 ? "не удаляется"
                    : purge == DateTime.MinValue ? "—"
                    : purge <= DateTime.Now ? "скоро" : purge.ToString("dd.MM.yyyy");
                ListViewItem li = new ListViewItem(new string[] {
                    q.Threat,
                    d == DateTime.MinValue ? "—" : d.ToString("dd.MM.yyyy HH:mm"),
                    purgeText,
                    q.Path
                });
                li.Tag = q;
                qList.Items.Add(li);
            }
            qList.EndUpdate();
            FitLastColumn(qList);

            // The admin notice takes precedence, and its err text is shown without the "Ошибка"
            // prefix. With three items and PurgeDays 30, the text reads "Файлов в карантине: 3.
            // Они удаляются сами через 30 дн.".
            if (needAdmin)
                qMsg.Text = err ?? "Windows показывает карантин только с правами администратора.";
            else
                qMsg.Text = err != null ? "Ошибка: " + err
                    : (items.Count == 0 ? "Карантин пуст"
                        : "Файлов в карантине: " + items.Count
                          + (Defender.PurgeDays > 0 ? ". Они удаляются сами через " + Defender.PurgeDays + " дн." : ""));
            // The rebuilt list has no selected row, so this disables the decision button until the
            // user picks one.
            qRestore.Enabled = qList.SelectedIndices.Count > 0;
        }

        /// <summary>Открыть выбор действия для угрозы, выбранной в карантине.</summary>
        private void DecideSelected()
        {
            // Only the first selected row is used.
            if (qList.SelectedItems.Count == 0) return;
            QItem q = (QItem)qList.SelectedItems[0].Tag;
            int same = 0;
            // Counts every quarantine entry with the same threat name, including the selected one,
            // so the count is at least 1. For example, three entries named alike give same = 3.
            foreach (QItem x in qItems) if (x.Threat == q.Threat) same++;
            OpenDecision(q.Threat, q.ThreatId, q.Path, true, same, q.When == DateTime.MinValue ? DateTime.MinValue : q.When.ToLocalTime());
        }

        #endregion

        #region Страница «Журнал»

        /// <summary>
        /// Builds the journal page. "В исключения…" turns the selected detection's first file into
        /// a path exclusion. "Что сделать с угрозой…" opens the decision dialog and is enabled only
        /// for detections whose StatusId is 3.
        /// </summary>
        private void BuildJournal()
        {
            TableLayoutPanel page = NewPage("journal", "Журнал угроз", "Всё, что защита находила на этом компьютере: при проверках и при открытии файлов.", false);

            FlatButton reload = new FlatButton("Обновить", true);
            reload.Click += delegate { LoadJournal(); };

            FlatButton toExcl = new FlatButton("В исключения…", true);
            toExcl.Enabled = false;
            toExcl.Click += delegate
            {
                if (jList.SelectedItems.Count == 0) return;
                Detection d = (Detection)jList.SelectedItems[0].Tag;
                // A detection without files cannot be excluded, so the click does nothing.
                if (d == null || d.Files.Count == 0) return;
                // Only the first file becomes an exclusion, even when the detection lists several.
                ChangeExcl(true, "path", d.Files[0]);
            };

            FlatButton decide = new FlatButton("Что сделать с угрозой…", false);
            decide.Enabled = false;
            decide.Click += delegate
            {
                if (jList.SelectedItems.Count == 0) return;
                Detection d = (Detection)jList.SelectedItems[0].Tag;
                if (d == null) return;
                // The journal passes a count of 1 and the detection's Changed time. Because the
                // button is enabled only for StatusId 3, the flag it passes is true whenever the
                // click comes from the enabled button.
                OpenDecision(d.Name, d.ThreatId, d.Files.Count > 0 ? d.Files[0] : "", d.StatusId == 3, 1, d.Changed);
            };

            jMsg = MkLabel("", Theme.F(9.5f), Theme.Muted);
            jMsg.Margin = new Padding(Theme.S(6), Theme.S(10), 0, 0);

            Row(page, MkFlow(decide, reload, toExcl, jMsg), Theme.S(14), false);

            Row(page, MkListCard(out jList, "Когда|130", "Угроза|220", "Опасность|100", "Статус|150", "Файл|300"), 0, true);

            jList.SelectedIndexChanged += delegate
            {
                bool has = jList.SelectedIndices.Count > 0;
                toExcl.Enabled = has;
                // The is-check runs before the cast, so a row whose Tag is not a Detection
                // disables the button instead of throwing.
                decide.Enabled = has && jList.SelectedItems[0].Tag is Detection
                                 && ((Detection)jList.SelectedItems[0].Tag).StatusId == 3;
            };
        }

        /// <summary>
        /// Loads the journal without asking for elevation. An exception from GetDetections is kept
        /// as its message, list stays null, and the list is then shown empty with the error.
        /// </summary>
        private void LoadJournal()
        {
            jMsg.Text = "Загружаю…";
            Safe.Run(delegate
            {
                List<Detection> list = null;
                string err = null;
                try { list = Defender.GetDetections(); }
                catch (Exception e) { err = e.Message; }
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        jList.BeginUpdate();
                        jList.Items.Clear();
                        if (list != null)
                        {
                            foreach (Detection d in list)
                            {
                                ListViewItem li = new ListViewItem(new string[] {
                                    d.Time.ToString("dd.MM.yyyy HH:mm"),
                                    d.Name,
                                    Defender.SeverityText(d.Severity),
                                    Defender.StatusText(d.StatusId),
                                    string.Join("; ", d.Files.ToArray())
                                });
                                // Rows with a safe status keep the default colour. Statuses that
                                // wait on the user's choice are amber, and every other status is
                                // red.
                                if (!Defender.StatusIsSafe(d.StatusId)) li.ForeColor = Defender.StatusIsUserChoice(d.StatusId) ? Theme.Amber : Theme.Red;
                                li.Tag = d;
                                jList.Items.Add(li);
                            }
                        }
                        jList.EndUpdate();
                        FitLastColumn(jList);
                        jMsg.Text = err != null ? "Ошибка: " + err
                            : (list.Count == 0 ? "Угроз не находилось" : "Записей: " + list.Count + ". История хранится за последние недели.");
                    });
                }
                catch { }
            });
        }

        #endregion

        #region Страница «Исключения»

        /// <summary>
        /// Builds the exclusions page. Folder, file and extension additions all go through
        /// ChangeExcl, and removal passes the selected entry's own Kind and Value.
        /// </summary>
        private void BuildExcl()
        {
            TableLayoutPanel page = NewPage("excl", "Исключения",
                "Файлы и папки, которые защита не проверяет. Добавляйте только то, в чём уверены: вирус в исключённой папке никто не заметит.", false);

            xShow = new FlatButton("Показать", true);
            // Showing the list requests elevation, because the page text says Windows lists
            // exclusions only for administrators.
            xShow.Click += delegate { LoadExcl(true); };

            xAddFolder = new FlatButton("Добавить папку…", false);
            xAddFolder.Click += delegate
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog())
                {
                    d.Description = "Какую папку не проверять?";
                    d.ShowNewFolderButton = false;
                    // Only a confirmed dialog adds anything. The path is passed on exactly as the
                    // dialog returns it.
                    if (d.ShowDialog(this) == DialogResult.OK) ChangeExcl(true, "path", d.SelectedPath);
                }
            };

            xAddFile = new FlatButton("Добавить файл…", true);
            xAddFile.Click += delegate
            {
                using (OpenFileDialog d = new OpenFileDialog())
                {
                    d.Title = "Какой файл не проверять?";
                    d.Filter = "Все файлы|*.*";
                    if (d.ShowDialog(this) == DialogResult.OK) ChangeExcl(true, "path", d.FileName);
                }
            };

            xAddExt = new FlatButton("Тип файла…", true);
            xAddExt.Click += delegate
            {
                string s = Ask("Файлы с каким расширением не проверять? Например: iso", "Исключение по расширению");
                if (string.IsNullOrEmpty(s)) return;
                // Normalises the extension. For example, " *.iso " becomes "*.iso" after Trim,
                // ".iso" after trimming the star and "iso" after trimming the dot. Input of just
                // "*" ends up empty and is dropped on the next check.
                s = s.Trim().TrimStart('*');
                s = s.TrimStart('.');
                if (s == "") return;
                ChangeExcl(true, "ext", s);
            };

            xRemove = new FlatButton("Убрать", true);
            xRemove.Enabled = false;
            xRemove.Click += delegate
            {
                if (xList.SelectedItems.Count == 0) return;
                Excl e = (Excl)xList.SelectedItems[0].Tag;
                // Removal sends the entry's own Kind, so an extension entry is removed as an
                // extension and not as a path.
                ChangeExcl(false, e.Kind, e.Value);
            };

            Row(page, MkFlow(xShow, xAddFolder, xAddFile, xAddExt, xRemove), Theme.S(10), false);

            xMsg = MkWrap("Windows показывает и меняет исключения только с правами администратора — каждое действие нужно подтвердить.",
                Theme.F(9.5f), Theme.Muted);
            Row(page, xMsg, Theme.S(12), false);

            Row(page, MkListCard(out xList, "Тип|130", "Путь|400"), 0, true);

            xList.SelectedIndexChanged += delegate
            {
                Excl cur = xList.SelectedItems.Count > 0 ? xList.SelectedItems[0].Tag as Excl : null;
                // Temporary entries cannot be removed from this page.
                xRemove.Enabled = cur != null && cur.Kind != "temp";
                // Guard.ExclReason returns a reason text for a suspicious entry and null
                // otherwise. A reason replaces the summary with a red warning.
                string why = cur != null ? Guard.ExclReason(cur, InstallPathsSet()) : null;
                if (why != null) { xMsg.ForeColor = Theme.Red; xMsg.Text = "Подозрительно: " + why + ". Если это исключение ставили вы сами для нужной программы — оставьте; если не помните его — уберите."; }
                else
                {
                    // Any other entry, or none, brings back the list's summary in place of an
                    // earlier entry's warning.
                    List<Excl> all = new List<Excl>();
                    foreach (ListViewItem li in xList.Items) all.Add((Excl)li.Tag);
                    xMsg.ForeColor = Theme.Muted; xMsg.Text = ExclSummary(all);
                }
                // Applied last, so for a temporary entry this amber text replaces both the warning
                // and the summary.
                if (cur != null && cur.Kind == "temp") { xMsg.ForeColor = Theme.Mix(Theme.Amber, Color.Black, 0.25f); xMsg.Text = TempExclText; }
            };
        }

        /// <summary>
        /// Gives the label for the type column. Kinds other than temp, ext and proc are checked on
        /// disk, folder before file. A path that exists as neither, or whose check throws, is
        /// labelled as missing from disk.
        /// </summary>
        private static string ExclKind(Excl e)
        {
            if (e.Kind == "temp") return "Временное";
            if (e.Kind == "ext") return "Расширение";
            if (e.Kind == "proc") return "Программа";
            try
            {
                if (Directory.Exists(e.Value)) return "Папка";
                if (File.Exists(e.Value)) return "Файл";
            }
            catch { }
            return "Нет на диске";
        }

        /// <summary>
        /// Rebuilds the exclusions list and counts suspicious entries, which get red rows and a
        /// suffix on their type. An error returns early, before xLoaded is set and before the show
        /// button is renamed to "Обновить".
        /// </summary>
        private void FillExcl(List<Excl> list, string err, bool needAdmin)
        {
            xShow.Enabled = true;
            xList.BeginUpdate();
            xList.Items.Clear();
            HashSet<string> inst = InstallPathsSet();
            int suspicious = 0;
            // list can be null when an error is reported, so the rows are skipped.
            if (list != null)
                foreach (Excl e in list)
                {
                    string why = Guard.ExclReason(e, inst);
                    ListViewItem li = new ListViewItem(new string[] { ExclKind(e) + (why != null ? " — подозрительно" : ""),
                                          e.Kind == "ext" ? "*." + e.Value.TrimStart('.') : e.Value });
                    if (why != null) { li.ForeColor = Theme.Red; suspicious++; }
                    li.Tag = e;
                    xList.Items.Add(li);
                }
            xList.EndUpdate();
            FitLastColumn(xList);
            // Nothing is selected after the rebuild, so removal is disabled until a row is picked
            // again.
            xRemove.Enabled = xList.SelectedIndices.Count > 0;

            if (err != null)
            {
                xMsg.ForeColor = Theme.Red;
                xMsg.Text = err;
                return;
            }
            xMsg.ForeColor = Theme.Muted;
            if (needAdmin)
                xMsg.Text = "Windows показывает и меняет исключения только с правами администратора — каждое действие нужно подтвердить.";
            else
            {
                xLoaded = true;
                xShow.Text = "Обновить";
                xMsg.Text = ExclSummary(list);
                // The suspicious count is added to the summary and turns the whole message red.
                if (suspicious > 0) { xMsg.ForeColor = Theme.Red; xMsg.Text += " Подозрительных: " + suspicious + " — выберите строку, чтобы узнать почему. Если исключение ваше и осознанное (например, для нужной программы) — оставьте его."; }
            }
        }

        /// <summary>
        /// Temporary entries are counted apart from the user's own. For example, 5 entries with 2
        /// temporary ones give "Исключений: 3." followed by the note about 2 temporary ones. An
        /// empty list gives the "nothing excluded" text.
        /// </summary>
        private static string ExclSummary(List<Excl> list)
        {
            int temp = list.FindAll(delegate (Excl e) { return e.Kind == "temp"; }).Count;
            int your = list.Count - temp;
            if (list.Count == 0) return "Исключений нет — проверяется всё.";
            return "Исключений: " + your + "."
                + (temp > 0 ? " Временных после восстановления из карантина: " + temp + " — они снимутся сами примерно через 2 суток." : "");
        }

        /// <summary>
        /// Same flow as LoadQuarantine. The show button is disabled until FillExcl re-enables it.
        /// </summary>
        private void LoadExcl(bool elevate)
        {
            xShow.Enabled = false;
            xMsg.ForeColor = Theme.Muted;
            xMsg.Text = (elevate && !Defender.IsAdmin) ? "Подтвердите запрос Windows…" : "Загружаю…";
            Safe.Run(delegate
            {
                string err;
                bool need;
                List<Excl> list = Defender.GetExclusions(elevate, out err, out need);
                try { BeginInvoke((Action)delegate { FillExcl(list, err, need); }); } catch { }
            });
        }

        /// <summary>
        /// Adds or removes one exclusion. Only path additions pass the root and Windows-folder
        /// check and the confirmation. Removals and extension additions go straight to the
        /// background call, which returns the new list, or null together with err.
        /// </summary>
        private void ChangeExcl(bool add, string kind, string value)
        {
            if (add && kind == "path")
            {
                // Trailing backslashes are trimmed before comparing. "D:\" becomes "D:", with
                // length 2, and is refused, and "C:\Windows\" matches the Windows folder
                // regardless of case.
                if (value.TrimEnd('\\').Length <= 2 || string.Equals(value.TrimEnd('\\'), Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(this, "Исключать целый диск или папку Windows нельзя — это фактически выключит защиту.",
                                    "Исключения", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Button2, No, is the default, so pressing Enter does not add the exclusion.
                if (MessageBox.Show(this, "Защита перестанет проверять:\n" + value + "\n\nЕсли там окажется вирус, его никто не заметит. Продолжить?",
                                    "Добавить исключение", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
            }
            // Switches to the exclusions page so the result is visible when the change starts from
            // the journal.
            ShowPage("excl");
            xMsg.ForeColor = Theme.Muted;
            xMsg.Text = Defender.IsAdmin ? "Сохраняю…" : "Подтвердите запрос Windows…";
            Safe.Run(delegate
            {
                string err;
                List<Excl> list = Defender.ChangeExclusion(add, kind, value, out err);
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        // On failure the previous list stays on screen and only the message shows
                        // the error.
                        if (list == null) { xMsg.ForeColor = Theme.Red; xMsg.Text = "Не получилось: " + err; return; }
                        // Filling with no error and needAdmin false marks the list as loaded. The
                        // message it writes is then replaced below.
                        FillExcl(list, null, false);
                        // Only checked after a removal. If the returned list still holds a
                        // temporary entry for the same path, compared case-insensitively and
                        // ignoring trailing backslashes, the user is told the file is still not
                        // scanned.
                        bool hadTemp = !add && list.Exists(delegate (Excl e) {
                            if (e.Kind != "temp") return false;
                            string v = e.Value.TrimEnd('\\');
                            return string.Equals(v, value.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                        });
                        if (hadTemp)
                        {
                            xMsg.ForeColor = Theme.Mix(Theme.Amber, Color.Black, 0.25f);
                            xMsg.Text = "Убрано, но этот файл пока всё равно не проверяется: после восстановления из карантина на нём осталось временное исключение. Оно снимется само примерно через 2 суток.";
                        }
                        else { xMsg.ForeColor = Theme.Green; xMsg.Text = (add ? "Добавлено. " : "Убрано. ") + ExclSummary(list); }
                    });
                }
                catch { }
            });
        }

        /// <summary>Простое окошко ввода текста; null, если отменили.</summary>
        private string Ask(string question, string title)
        {
            // The dialog is built in code with every size passed through Theme.S.
            // AutoScaleMode.None leaves those sizes as given here.
            using (Form d = new Form())
            {
                d.Text = title;
                d.FormBorderStyle = FormBorderStyle.FixedDialog;
                d.MaximizeBox = false;
                d.MinimizeBox = false;
                d.StartPosition = FormStartPosition.CenterParent;
                d.ClientSize = new Size(Theme.S(400), Theme.S(150));
                d.ShowInTaskbar = false;
                d.BackColor = Color.White;
                d.Font = Theme.F(10f);
                d.AutoScaleMode = AutoScaleMode.None;

                Label lb = new Label(); lb.Text = question; lb.Location = new Point(Theme.S(16), Theme.S(16)); lb.Size = new Size(Theme.S(368), Theme.S(40));
                TextBox tb = new TextBox(); tb.Location = new Point(Theme.S(16), Theme.S(60)); tb.Width = Theme.S(368);
                Button ok = new Button(); ok.Text = "Добавить"; ok.DialogResult = DialogResult.OK; ok.Location = new Point(Theme.S(196), Theme.S(104)); ok.Size = new Size(Theme.S(90), Theme.S(30));
                Button no = new Button(); no.Text = "Отмена"; no.DialogResult = DialogResult.Cancel; no.Location = new Point(Theme.S(294), Theme.S(104)); no.Size = new Size(Theme.S(90), Theme.S(30));

                d.Controls.AddRange(new Control[] { lb, tb, ok, no });
                // Enter acts as OK and Escape as Cancel. Closing the window any other way is not
                // OK and returns null, and the typed text is returned untrimmed.
                d.AcceptButton = ok;
                d.CancelButton = no;
                return d.ShowDialog(this) == DialogResult.OK ? tb.Text : null;
            }
        }

        #endregion

        #region Страница «Очистка»

        /// <summary>
        /// Builds the cleanup page. Each category from Cleaner.Categories gets a toggle and a
        /// settings row, stored under its Key in cleanToggles and cleanRows, and every toggle
        /// change recalculates the total. The clean button starts disabled because nothing has been
        /// analysed yet.
        /// </summary>
        private void BuildClean()
        {
            TableLayoutPanel page = NewPage("clean", "Очистка диска",
                "Удаляет временные и ненужные файлы, которые программы и Windows оставляют после себя. Личные файлы — документы, загрузки, рабочий стол — не трогаются никогда.", true);

            cleanAnalyze = new FlatButton("Анализировать", false);
            cleanAnalyze.Click += delegate { AnalyzeClean(); };
            cleanRun = new FlatButton("Очистить", true);
            cleanRun.Enabled = false;
            cleanRun.Click += delegate { RunClean(); };
            Row(page, MkFlow(cleanAnalyze, cleanRun), Theme.S(4), false);

            cleanMsg = MkWrap("Нажмите «Анализировать», чтобы узнать, сколько места можно освободить.", Theme.F(9.5f), Theme.Muted);
            Row(page, cleanMsg, Theme.S(8), false);

            cleanBar = new ActivityBar(); cleanBar.Visible = false;
            Row(page, cleanBar, Theme.S(10), false);
            cleanBanner = new Banner(); cleanBanner.Height = Theme.S(90); cleanBanner.Visible = false;
            Row(page, cleanBanner, Theme.S(12), false);

            cleanCard = new SettingsCard();
            // cleanCats is the list whose sizes AnalyzeClean fills in later and that
            // CleanSelectedSize adds up.
            cleanCats = Cleaner.Categories();
            foreach (CleanCategory c in cleanCats)
            {
                ToggleSwitch t = new ToggleSwitch(); t.Checked = c.DefaultOn;
                t.CheckedChanged += delegate { UpdateCleanTotal(); };
                cleanToggles[c.Key] = t;
                cleanRows[c.Key] = cleanCard.Add(c.Title, c.Desc, t);
            }
            Row(page, cleanCard, Theme.S(10), false);
            Row(page, MkWrap("Файлы, занятые открытыми программами, пропускаются. Свежие временные файлы (младше суток) не трогаются — ими могут пользоваться установщики.",
                Theme.F(9f), Theme.Muted), Theme.S(26), false);

            // Полная очистка браузеров — только вручную, в своём блоке опасных настроек
            DangerCard dz = new DangerCard();
            Label dzTitle = new Label(); dzTitle.Text = "Полная очистка браузеров";
            dzTitle.Font = Theme.F(11.5f, true); dzTitle.ForeColor = Theme.Red; dzTitle.AutoSize = true;
            dzTitle.BackColor = Color.Transparent; dzTitle.Location = new Point(Theme.S(20), Theme.S(16));
            Label dzText = new Label();
            dzText.Text = "Удаляет историю, вход на сайты (вы выйдете со всех сайтов), данные сайтов и автозаполнение — по желанию и сохранённые пароли. Закладки и расширения не трогаются. Места освобождает немного — нужна, скорее, чтобы не оставить следов.";
            dzText.Font = Theme.F(9.5f); dzText.ForeColor = Theme.Text;
            dzText.BackColor = Color.Transparent; dzText.Location = new Point(Theme.S(20), Theme.S(44));
            wipeBtn = new FlatButton("Полная очистка…", false); wipeBtn.Color = Theme.Red;
            wipeBtn.Click += delegate { WipeBrowsersUi(); };
            dz.Controls.Add(dzTitle); dz.Controls.Add(dzText); dz.Controls.Add(wipeBtn);
            // Lays out the danger card: wraps the text to the card width minus 40 scaled units,
            // puts the button below it and sizes the card to fit. The equality check stops the
            // loop, because changing Height raises Resize again and the second pass finds the same
            // height.
            dz.Resize += delegate
            {
                int wtx = dz.Width - Theme.S(40);
                int wth = TextRenderer.MeasureText(dzText.Text, dzText.Font, new Size(wtx, 2000), TextFormatFlags.WordBreak).Height;
                dzText.Size = new Size(wtx, wth + 2);
                wipeBtn.Location = new Point(Theme.S(20), dzText.Bottom + Theme.S(12));
                int want = wipeBtn.Bottom + Theme.S(18);
                if (dz.Height != want) dz.Height = want;
            };
            // A starting height before layout. If it differs from the current height it raises
            // Resize, which runs the layout above.
            dz.Height = Theme.S(170);
            Row(page, dz, Theme.S(16), false);
        }

        /// <summary>
        /// Runs only when no other cleanup job is busy. The password choice is read while the
        /// dialog still exists, then every cleanup button is locked until the background wipe
        /// reports back.
        /// </summary>
        private void WipeBrowsersUi()
        {
            if (cleanBusy) return;
            bool passwords;
            using (BrowserWipeForm f = new BrowserWipeForm())
            {
                f.ShowDialog(this);
                if (!f.Confirmed) return;
                passwords = f.Passwords;
            }
            cleanBusy = true;
            wipeBtn.Enabled = false;
            cleanAnalyze.Enabled = false;
            cleanRun.Enabled = false;
            CleanBarOn(true);
            cleanMsg.ForeColor = Theme.Muted;
            cleanMsg.Text = "Очищаю браузеры…";
            Safe.Run(delegate
            {
                CleanResult r = null; string err = null;
                try { r = Cleaner.WipeBrowsers(passwords); }
                catch (Exception ex) { err = ex.Message; }
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        cleanBusy = false;
                        wipeBtn.Enabled = true;
                        cleanAnalyze.Enabled = true;
                        CleanBarOn(false);
                        // Called after cleanBusy is cleared, because UpdateCleanTotal does nothing
                        // while busy. That call also decides whether the clean button comes back.
                        UpdateCleanTotal();
                        // Banner kind 2 is used for failure, Banner.Warn when some files were
                        // skipped as busy, and 0 for a full success.
                        if (r == null) { cleanBanner.Set(2, "Очистка браузеров не удалась", err); cleanBanner.Visible = true; return; }
                        cleanBanner.Set(r.Skipped > 0 ? Banner.Warn : 0, "Браузеры очищены" + (passwords ? " вместе с паролями" : ""),
                            "Удалено файлов: " + r.Deleted.ToString("N0") + ", освобождено " + SizeText(r.Freed)
                            + (r.Skipped > 0 ? ". Часть файлов была занята — закройте все окна браузеров и повторите" : "") + ".");
                        cleanBanner.Visible = true;
                        cleanMsg.Text = "";
                    });
                }
                catch { }
            });
        }

        /// <summary>Сколько места отмечено к очистке по известным категориям; unknown — есть размер «покажет очистка».</summary>
        private long CleanSelectedSize(out bool unknown)
        {
            long total = 0; unknown = false;
            foreach (CleanCategory c in cleanCats)
            {
                if (!cleanToggles[c.Key].Checked) continue;
                // A negative size means unknown. For example, checked sizes of 100 MB, -1 and 50
                // MB give a total of 150 MB with unknown set. Every category needs an entry in
                // cleanToggles, which BuildClean creates.
                if (c.Size < 0) unknown = true; else total += c.Size;
            }
            return total;
        }

        private void UpdateCleanTotal()
        {
            // Skipped while a job runs and before BuildClean has created the categories.
            if (cleanBusy || cleanCats == null) return;
            bool unknown; long total = CleanSelectedSize(out unknown);
            bool any = false;
            foreach (ToggleSwitch t in cleanToggles.Values) if (t.Checked) { any = true; break; }
            // Cleaning needs at least one toggle on and a finished analysis, so toggles alone
            // cannot enable it.
            cleanRun.Enabled = any && cleanAnalyzed;
            cleanRun.Secondary = !cleanRun.Enabled;    // вторичная, пока чистить нечего
            cleanRun.Invalidate();
            // Before the first analysis the hint text stays as it is.
            if (cleanAnalyzed)
            {
                cleanMsg.ForeColor = Theme.Text;
                cleanMsg.Text = any ? "Выбрано к очистке: " + SizeText(total) + (unknown ? " и ещё папки, размер которых Windows покажет только при очистке" : "") + "." : "Ничего не выбрано.";
            }
        }

        /// <summary>Фоновый счётчик очистки: показывает, что анализ или очистка ещё идут.</summary>
        private void CleanBarOn(bool on)
        {
            cleanBar.Running = on;
            cleanBar.Visible = on;
        }

        /// <summary>
        /// Plain analysis, which hides any earlier banner.
        /// </summary>
        private void AnalyzeClean() { AnalyzeClean(false); }

        /// <summary>
        /// Analyses a fresh category list on the background side, not cleanCats itself, and copies
        /// the sizes into cleanCats by Key once back on the UI thread. A category whose analysis
        /// throws gets Size -1 and is shown as sized only at cleanup time.
        /// </summary>
        private void AnalyzeClean(bool keepBanner)
        {
            if (cleanBusy) return;
            cleanBusy = true;
            cleanAnalyze.Enabled = false;
            cleanRun.Enabled = false;
            // keepBanner lets a caller keep the current banner visible through a new analysis.
            if (!keepBanner) cleanBanner.Visible = false;
            CleanBarOn(true);
            cleanMsg.ForeColor = Theme.Muted;
            cleanMsg.Text = "Считаю, сколько места занимает мусор…";
            List<CleanCategory> cats = Cleaner.Categories();
            Safe.Run(delegate
            {
                foreach (CleanCategory c in cats)
                {
                    try { Cleaner.Analyze(c); }
                    catch { c.Size = -1; }
                }
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        cleanBusy = false;
                        cleanAnalyze.Enabled = true;
                        CleanBarOn(false);
                        cleanAnalyzed = true;
                        cleanAnalyze.Text = "Анализировать снова";
                        foreach (CleanCategory c in cats)
                        {
                            // Matches categories by Key. A fresh category missing from cleanCats
                            // updates nothing in the total.
                            CleanCategory cat = cleanCats.Find(delegate (CleanCategory x) { return x.Key == c.Key; });
                            if (cat != null) { cat.Size = c.Size; cat.Files = c.Files; }
                            SettingRow r;
                            if (cleanRows.TryGetValue(c.Key, out r))
                            {
                                // The subtitle shows the size text: -1 gives the "shown at
                                // cleanup" text, 0 gives "пусто", and a positive size gives its
                                // size text plus the file count when there are files.
                                string size = c.Size < 0 ? "размер покажет очистка (нужны права администратора)"
                                           : c.Size == 0 ? "пусто" : SizeText(c.Size) + (c.Files > 0 ? " · " + c.Files.ToString("N0") + " файлов" : "");
                                r.SetSub(c.Desc + "\n" + size, c.Size > 0 ? Theme.Text : Theme.Muted);
                            }
                        }
                        // UpdateCleanTotal then sets Secondary again from whether cleaning is
                        // actually enabled.
                        cleanRun.Secondary = false;
                        UpdateCleanTotal();
                    });
                }
                catch { }
            });
        }

        #endregion
    }
}
