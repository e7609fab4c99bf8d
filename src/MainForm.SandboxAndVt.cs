/*
 * Runs three pages of the main window: a confirmed disk cleanup, the sandbox page and the
 * VirusTotal page. Long operations follow one pattern. On the UI thread they set a busy flag and
 * disable controls, then hand the work to Safe.Run, then post the outcome back with BeginInvoke,
 * which clears the flag and updates the labels. Privileged steps go through Defender.RunAdmin with
 * a command word and arguments, and several callers read the resulting state back afterwards. The
 * VirusTotal page keeps the chosen file in vtPath, vtSize and vtHash, and drops a background
 * result when vtHash has changed in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace Vallalin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Deletes the categories the user ticked, after asking once for confirmation. It does
        /// nothing while a clean is running or before an analysis has produced results, because the
        /// toggles and sizes come from that analysis.
        /// </summary>
        void RunClean()
        {
            if (cleanBusy || !cleanAnalyzed) return;
            // A category counts as selected when its toggle in cleanToggles, looked up by Key, is
            // checked. If nothing is ticked, the method returns before any dialog appears.
            var selected = cleanCats.FindAll(delegate(CleanCategory c) { return cleanToggles[c.Key].Checked; });
            if (selected.Count == 0) return;
            bool more;
            // The total is an estimate; when more comes back true, the dialog appends the "and
            // more" suffix so the figure reads as a lower bound.
            long size = CleanSelectedSize(out more);
            // Any admin category in the selection adds the elevation notice to the dialog and
            // decides which status wording is shown later.
            bool adminNeeded = selected.Exists(delegate(CleanCategory c) { return c.Admin; });
            var names = string.Join("\n", selected.ConvertAll<string>(delegate(CleanCategory c) { return "• " + c.Title; }).ToArray());
            // Button2 (No) is the default, so pressing Enter does not start an irreversible
            // deletion. Extra warnings are added only for the recycle bin and for Windows.old.
            var answer = MessageBox.Show(this,
                "Удалить без возможности восстановить:\n\n" + names
                + "\n\nПримерно " + SizeText(size) + (more ? " и больше" : "") + "."
                + (selected.Exists(delegate(CleanCategory c) { return c.Key == "recycle"; }) ? "\n\nКорзина будет очищена полностью." : "")
                + (selected.Exists(delegate(CleanCategory c) { return c.Key == "winold"; }) ? "\n\nПосле удаления Windows.old вернуться к прежней версии Windows будет нельзя." : "")
                + (adminNeeded ? "\n\nWindows попросит права администратора." : ""),
                "Очистка диска", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            // Anything but Yes, including closing the dialog, leaves everything untouched.
            if (answer != DialogResult.Yes) return;

            // The busy flag and the disabled buttons stop a second run or a re-analysis from
            // overlapping this one until the completion callback resets them.
            cleanBusy = true;
            cleanAnalyze.Enabled = false;
            cleanRun.Enabled = false;
            CleanBarOn(true);
            cleanBanner.Visible = false;
            cleanMsg.ForeColor = Theme.Muted;
            // The wording depends on whether Vallalin already has administrator rights, so an
            // elevation prompt is announced only when one will appear.
            cleanMsg.Text = adminNeeded && !Defender.IsAdmin
                ? "Подтвердите запрос Windows… Очистка может занять несколько минут."
                : "Очищаю… Это может занять несколько минут.";
            // Non-admin categories, and the folders of admin ones in the user's own profile, are
            // cleaned in this process, the rest of admin ones by the elevated helper. The two lists
            // together are exactly the confirmed selection.
            var userCats = selected.ConvertAll(delegate(CleanCategory c) { return c.Admin ? Cleaner.ProfilePart(c) : c; });
            // Only the keys travel to the helper, after the command word. For example, selecting
            // the keys winold and recycle gives the argument list clean, winold, recycle.
            var adminKeys = selected.FindAll(delegate(CleanCategory c) { return c.Admin; }).ConvertAll<string>(delegate(CleanCategory c) { return c.Key; });
            // Everything inside this delegate runs through Safe.Run. Controls are touched only
            // from the delegate passed to BeginInvoke.
            Safe.Run(delegate
            {
                // One CleanResult collects the counters from the in-process pass and from the
                // helper's report, so the banner shows a single total.
                var r = new CleanResult();
                string err = null;
                // Each category has its own try, so a failure in one does not stop the rest from
                // being cleaned.
                foreach (var c in userCats)
                    try { Cleaner.Clean(c, r); } catch { }
                // The helper is called only when an admin category was selected. When it fails,
                // err keeps its message and the in-process results are still reported.
                if (adminKeys.Count > 0)
                {
                    var args = new List<string> { "clean" };
                    args.AddRange(adminKeys);
                    string o;
                    bool ok = Defender.RunAdmin(out o, out err, args.ToArray());
                    if (ok)
                        foreach (string ln in o.Split('\n'))
                        {
                            // The helper reports its counts as text lines. A line such as
                            // CLEAN|1048576|12|3 adds 1048576 bytes freed, 12 deleted and 3
                            // skipped; any other line is ignored.
                            string[] p = ln.Trim().Split('|');
                            if (p.Length == 4 && p[0] == "CLEAN") { r.Freed += long.Parse(p[1]); r.Deleted += int.Parse(p[2]); r.Skipped += int.Parse(p[3]); }
                        }
                }
                try
                {
                    // The catch around BeginInvoke covers the case where the form's handle no
                    // longer exists, for example after the window was closed during a long clean.
                    BeginInvoke(new Action(delegate
                    {
                        cleanBusy = false;
                        cleanAnalyze.Enabled = true;
                        CleanBarOn(false);
                        // The banner combines freed bytes, the deleted count, skipped files only
                        // when there were any, and the helper's error only when it failed.
                        cleanBanner.Set(0, "Освобождено " + SizeText(r.Freed),
                            "Удалено файлов: " + r.Deleted.ToString("N0")
                            + (r.Skipped > 0 ? ". Пропущено (заняты или слишком свежие): " + r.Skipped.ToString("N0") : "")
                            + (err != null ? ". Часть, требующая прав администратора, не очищена: " + err : "") + ".");
                        cleanBanner.Visible = true;
                        // The stored text is built at the moment of completion, so it keeps the
                        // relative time from Ago as it was then.
                        cfg.Set("LastCleanText", Ago(DateTime.Now) + " — освобождено " + SizeText(r.Freed));
                        cleanMsg.Text = "";
                        // A new analysis runs right after the clean, so the category sizes reflect
                        // what is left on disk.
                        AnalyzeClean(true);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Turns automatic sandboxing of downloaded programs on or off through the admin helper.
        /// The switch's CheckedChanged handler calls it.
        /// </summary>
        void SetDownloadsBox(bool on)
        {
            if (sbxBusy)
            {
                // Пока идёт другая операция, переключатель возвращается в прежнее положение
                sbxLoading = true;
                // sbxLoading stops the handler at BuildSandbox from calling this method again when
                // the switch is flipped back.
                sbxMotw.Checked = !on;
                sbxLoading = false;
                return;
            }
            // While the helper runs, the switch is disabled and sbxBusy is set, so the hide action
            // and a second toggle are refused.
            sbxBusy = true;
            sbxMotw.Enabled = false;
            Safe.Run(delegate
            {
                string o; string err;
                // The argument is on or off, depending on the position the user just chose.
                bool ok = Defender.RunAdmin(out o, out err, "sbie-motw", on ? "on" : "off");
                try { BeginInvoke(new Action(delegate
                {
                    sbxBusy = false;
                    sbxMotw.Enabled = true;
                    sbxLoading = true;
                    // The switch is set from the real state read back from Sandbox, not from the
                    // requested value. If the helper failed, the switch returns to where it was.
                    sbxMotw.Checked = Sandbox.AutoSandboxDownloads;
                    sbxLoading = false;
                    sbxMsg.ForeColor = ok ? Theme.Muted : Theme.Red;
                    sbxMsg.Text = !ok
                        ? "Не получилось изменить: " + err
                        : on
                            ? "Скачанные программы теперь запускаются в песочнице."
                            : "Скачанные программы теперь запускаются как обычно — в системе.";
                })); } catch { }
            });
        }

        /// <summary>
        /// Shows the hide button and a visible-traces explanation only when Sandbox reports traces.
        /// Otherwise it shows a muted note that they are hidden.
        /// </summary>
        void ShowSandboxTraces()
        {
            bool shown = Sandbox.HasVisibleTraces();
            sbxHideBtn.Visible = shown;
            sbxHideRow.SetSub(
                shown
                    ? "Видны ярлыки в «Пуске» и на рабочем столе, строка в списке программ, а при входе в Windows запускается её значок у часов. Можно скрыть — управлять песочницей будет только Дозор."
                    : "Скрыты: Sandboxie работает незаметно, управляет ею Дозор. После каждого обновления песочницы Дозор прячет их снова.",
                shown ? Theme.Text : Theme.Muted);
            // The subtitle's length changes between the two texts, so the card is laid out again
            // to fit it.
            sbxCard.Relayout();
        }

        /// <summary>
        /// Asks the admin helper to hide the sandbox traces, then refreshes the row from the real
        /// state.
        /// </summary>
        void HideSandboxTraces()
        {
            if (sbxBusy) return;
            sbxBusy = true;
            sbxHideBtn.Enabled = false;
            // The wording depends on whether the process is already an administrator, like the
            // cleanup's status text.
            sbxHideRow.SetSub(Defender.IsAdmin ? "Скрываю…" : "Подтвердите запрос Windows…", Theme.Muted);
            Safe.Run(delegate
            {
                string o; string err;
                bool ok = Defender.RunAdmin(out o, out err, "sbie-hide");
                try { BeginInvoke(new Action(delegate
                {
                    sbxBusy = false;
                    sbxHideBtn.Enabled = true;
                    // The row is refreshed first and the error is written afterwards. In the other
                    // order, the refresh would overwrite the red message.
                    ShowSandboxTraces();
                    if (!ok) sbxHideRow.SetSub("Не получилось: " + err, Theme.Red);
                })); } catch { }
            });
        }

        /// <summary>
        /// Stores the border switch and shows or hides the colour row to match. The border window
        /// picks up the setting through its ShowBorder callback.
        /// </summary>
        void SetSandboxBorder(bool on)
        {
            cfg.Set("SbxBorder", on);
            ShowBorderColorRow();
        }

        Color SandboxBorderColor()
        {
            // Reads the stored hex colour, passing the first preset as the fallback when nothing
            // usable is stored.
            return ColorPicker.FromHex(cfg.Get("SbxBorderColor", ""), ColorPicker.Presets[0]);
        }

        /// <summary>
        /// Saves the colour as hex and, when the border window has already been created, recolours
        /// it at once.
        /// </summary>
        void SetSandboxBorderColor(Color c)
        {
            cfg.Set("SbxBorderColor", ColorPicker.ToHex(c));
            // sbxBorderWin is null until StartSandboxBorder has run. Then only the setting is
            // saved and it is read when the border is created.
            if (sbxBorderWin != null) sbxBorderWin.BorderColor = c;
        }

        void ShowBorderColorRow()
        {
            // The row does not exist before BuildSandbox, so an early call returns without doing
            // anything.
            if (sbxColorRow == null) return;
            // The default `true` must match the defaults used when loading the switch and in the
            // border's ShowBorder callback. Otherwise the row, the switch and the border disagree on
            // a fresh setup.
            sbxColorRow.Hidden = !cfg.GetB("SbxBorder", true);
            // Hiding or showing a row changes the card's height, so it is laid out again.
            sbxCard.Relayout();
        }

        /// <summary>
        /// Creates the border window with the saved colour and starts tracking sandboxed windows.
        /// </summary>
        void StartSandboxBorder()
        {
            // ShowBorder reads the setting on every call, so turning the switch off takes effect
            // without recreating the border window.
            sbxBorderWin = new SandboxBorder(SandboxBorderColor()) { ShowBorder = delegate { return cfg.GetB("SbxBorder", true); } };
            // Reading Handle forces WinForms to create the window handle without showing the form,
            // so the window exists before tracking starts.
            _ = sbxBorderWin.Handle;
            sbxBorderWin.StartTracking();
        }

        /// <summary>
        /// Builds the sandbox page: the install button, the launch and clear tools, the status
        /// line, the settings card and the list of programs installed inside the sandbox. The
        /// visibility of each part is decided later by LoadSandbox.
        /// </summary>
        void BuildSandbox()
        {
            var page = NewPage("sbx", "Песочница", "Программа в песочнице работает изолированно: всё, что она меняет на диске и в реестре, остаётся внутри и не задевает систему. Не понравилось — очистите песочницу, и следов не останется.", false);

            // The banner starts hidden; LoadSandbox shows it only when the sandbox is missing.
            sbxBanner = new Banner { Height = Theme.S(96), Visible = false };
            Row(page, sbxBanner, Theme.S(12), false);

            sbxInstall = new FlatButton("Установить песочницу"); sbxInstall.Visible = false;
            sbxInstall.Click += delegate { InstallSandbox(); };
            Row(page, MkFlow(sbxInstall), 0, false);

            FlatButton runBtn = new FlatButton("Запустить программу…");
            runBtn.Click += delegate
            {
                // The filter also accepts shortcuts and batch files; whether a file can run is
                // checked by Sandbox.CheckBeforeRun inside SbxRun.
                using (var d = new OpenFileDialog { Title = "Какую программу запустить в песочнице?", Filter = "Программы и ярлыки|*.exe;*.lnk;*.bat;*.cmd|Все файлы|*.*" })
                    if (d.ShowDialog(this) == DialogResult.OK) SbxRun(d.FileName, null);
            };
            // Установщик, запущенный здесь, ставит программу внутрь песочницы, а не в систему.
            // Поэтому отдельная кнопка.
            FlatButton insBtn = new FlatButton("Установить программу внутрь…", true);
            insBtn.Click += delegate
            {
                using (var d = new OpenFileDialog { Title = "Какой установщик запустить в песочнице?", Filter = "Установщики|*.exe;*.msi|Все файлы|*.*" })
                    if (d.ShowDialog(this) == DialogResult.OK)
                        SbxRun(d.FileName, "Установщик запущен в песочнице. Когда установка закончится, программа появится в списке ниже — нажмите «Обновить список».");
            };
            var clearBtn = new FlatButton("Очистить песочницу", true);
            clearBtn.Click += delegate { ClearSandbox(); };
            // The three launch and clear buttons share one flow panel, so LoadSandbox can hide
            // them together when the sandbox is missing.
            sbxTools = MkFlow(runBtn, insBtn, clearBtn);
            Row(page, sbxTools, Theme.S(4), false);

            sbxMsg = MkWrap("", Theme.F(9.5f), Theme.Muted);
            // The status line takes up space only while it has text; setting Text to empty hides
            // it.
            sbxMsg.TextChanged += delegate { sbxMsg.Visible = sbxMsg.Text != ""; };
            Row(page, sbxMsg, Theme.S(10), false);

            sbxCard = new SettingsCard();
            sbxHideBtn = new FlatButton("Скрыть", true);
            sbxHideBtn.Click += delegate { HideSandboxTraces(); };
            // The subtitle starts empty. ShowSandboxTraces fills it and decides whether the Hide
            // button is visible.
            sbxHideRow = sbxCard.Add("Ярлыки и запись Sandboxie в системе", "", sbxHideBtn);
            // Цветная рамка вокруг окон песочницы отключается одним переключателем
            sbxBorder = new ToggleSwitch();
            sbxCard.Add("Цветная рамка у окон в песочнице", "Рамка вокруг активного окна программы из песочницы — чтобы не спутать её с обычной", sbxBorder);
            sbxColor = new ColorPicker();
            sbxColor.ValueChanged += delegate { SetSandboxBorderColor(sbxColor.Value); };
            // sbxColorRow is assigned before any handler that calls ShowBorderColorRow can fire.
            // Until then that method returns early.
            sbxColorRow = sbxCard.Add("Цвет рамки", "По умолчанию — зелёный, как у Дозора. Последний кружок — любой свой цвет", sbxColor);
            // Changes made while sbxLoading is set are programmatic and must not be saved back as
            // if the user had made them.
            sbxBorder.CheckedChanged += delegate { if (!sbxLoading) SetSandboxBorder(sbxBorder.Checked); };
            // Автоматическое помещение скачанного в песочницу
            sbxMotw = new ToggleSwitch();
            sbxCard.Add("Скачанное из интернета — сразу в песочнице", "Программы, скачанные браузером, запускаются изолированно. Безопаснее, но установщик из «Загрузок» поставит программу внутрь песочницы, а не в систему.", sbxMotw);
            // The same guard matters more here, because SetDownloadsBox starts the admin helper;
            // without the guard, loading the page would trigger an elevation prompt.
            sbxMotw.CheckedChanged += delegate { if (!sbxLoading) SetDownloadsBox(sbxMotw.Checked); };
            Row(page, sbxCard, Theme.S(14), false);

            // This button stays disabled until a list row is selected.
            sbxRunSel = new FlatButton("Запустить выбранную", true); sbxRunSel.Enabled = false;
            sbxRunSel.Click += delegate { RunSelectedSbx(); };
            var refresh = new FlatButton("Обновить список", true);
            refresh.Click += delegate { LoadSandbox(); };
            var inLbl = MkLabel("Установлено в песочнице", Theme.F(11.5f, true), Theme.Text);
            inLbl.Margin = new Padding(0, Theme.S(8), Theme.S(14), 0);
            Row(page, MkFlow(inLbl, sbxRunSel, refresh), Theme.S(6), false);
            // Each column is given as a title and a width separated by a bar. The second column
            // shows the path inside the sandbox.
            sbxListCard = MkListCard(out sbxList, "Программа|260", "Где установлена (внутри песочницы)|300");
            Row(page, sbxListCard, 0, true);
            sbxList.SelectedIndexChanged += delegate { sbxRunSel.Enabled = sbxList.SelectedIndices.Count > 0; };
            // A double-click runs the same action as the Run Selected button.
            sbxList.DoubleClick += delegate { RunSelectedSbx(); };
        }

        /// <summary>
        /// Refreshes the sandbox page from the real state: what is visible, the switch positions
        /// and the list of installed programs. Several actions call it again after they finish.
        /// </summary>
        void LoadSandbox()
        {
            bool ins = Sandbox.Installed;
            sbxInstall.Visible = !ins;
            sbxTools.Visible = ins;
            sbxListCard.Visible = ins;
            // The Run Selected button's parent is the flow panel that also holds the list header
            // and the refresh button, so the whole header row hides with it.
            sbxRunSel.Parent.Visible = ins;
            sbxCard.Visible = ins;
            if (ins)
            {
                ShowSandboxTraces();
                // The switches are set inside the sbxLoading window so their CheckedChanged
                // handlers ignore these assignments and save nothing.
                sbxLoading = true;
                sbxBorder.Checked = cfg.GetB("SbxBorder", true);
                sbxColor.Value = SandboxBorderColor();
                ShowBorderColorRow();
                sbxMotw.Checked = Sandbox.AutoSandboxDownloads;
                sbxLoading = false;
            }
            if (!ins)
            {
                // When nothing is installed, the method stops after showing this banner. The list
                // and the status line keep their previous contents.
                sbxBanner.Set(3, "Песочница не установлена", "Для неё нужна бесплатная программа Sandboxie-Plus (открытый код). Дозор скачает официальный установщик с GitHub, проверит его подпись и поставит сам.");
                sbxBanner.Visible = true; return;
            }
            sbxBanner.Visible = false;
            var items = Sandbox.InstalledInBox();
            sbxList.BeginUpdate(); sbxList.Items.Clear();
            foreach (var it in items)
            {
                // The visible path is the item's Target when it has one, otherwise its
                // VirtualPath. The whole item goes into Tag for RunSelectedSbx.
                var li = new ListViewItem(new[] { it.Name, it.Target != "" ? it.Target : it.VirtualPath }); li.Tag = it;
                sbxList.Items.Add(li);
            }
            // EndUpdate is paired with BeginUpdate above, so the list redraws only once after
            // being refilled.
            sbxList.EndUpdate(); FitLastColumn(sbxList);
            // A red error or a green success written by the caller is kept. Only an empty or muted
            // line is replaced with the hint about the list.
            if (sbxMsg.Text == "" || sbxMsg.ForeColor == Theme.Muted)
                sbxMsg.Text = items.Count == 0
                    ? (Sandbox.HasContent ? "В песочнице есть файлы, но установленных программ не найдено." : "Песочница пуста. Перетащите сюда программу или установщик, чтобы запустить его изолированно.")
                    : "Двойной щелчок по программе запускает её в песочнице.";
        }

        // Запуск в песочнице. После запуска проверяем, что процесс жив: установщик,
        // который просит повышения, завершается сразу — и без этой проверки Дозор
        // писал бы «запущено», хотя окно установки уже закрылось.
        void SbxRun(string path, string okText = null)
        {
            // CheckBeforeRun returns a reason to hesitate, or null. With a reason, the user must
            // confirm explicitly, and No is the default button.
            string why = Sandbox.CheckBeforeRun(path);
            if (why != null)
            {
                var go = MessageBox.Show(this, why + "\n\nВсё равно запустить?", "Запуск в песочнице",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (go != DialogResult.Yes) return;
            }
            // The file name is read here on the UI thread and used in every message below.
            string name = Path.GetFileNameWithoutExtension(path);
            Safe.Run(delegate
            {
                // Snapshot of the process ids already in the sandbox. Only ids missing from this
                // set count as the new launch, so a program that was already running is not
                // mistaken for this one.
                var before = new HashSet<int>(Sandbox.SandboxedIds(true));
                string err = null;
                try { Sandbox.RunSandboxed(path); }
                catch (Exception e) { err = e.Message; }
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        sbxMsg.ForeColor = err == null ? Theme.Muted : Theme.Red;
                        sbxMsg.Text = err == null
                            ? "Запускаю в песочнице: " + name + "…"
                            : "Не получилось запустить: " + err;
                    }));
                }
                catch { }
                // The first message only says the launch is starting. The final verdict replaces
                // it after the checks below.
                if (err != null) return;
                // Процесс может ещё подниматься в песочнице, поэтому проверяем
                // несколько раз с интервалом в секунду.
                bool found = false;
                // The loop runs at most 8 times, one second apart, and stops at the first new id.
                // A launch that never shows a process waits about 8 seconds in total.
                for (int i = 0; i < 8 && !found; i++)
                {
                    Thread.Sleep(1000);
                    foreach (int p in Sandbox.SandboxedIds(true)) if (!before.Contains(p)) { found = true; break; }
                }
                // If a process appeared after 1 second, the recheck happens about 4 seconds after
                // the launch. If none appeared, the recheck runs straight after the 8 polls.
                if (found) Thread.Sleep(3000); // дать новому процессу раскрыть окно
                // Ещё раз — уже после того как окно могло появиться: программа
                // могла открыться и сразу закрыться.
                bool still = false;
                // The recheck uses the same snapshot, so it looks at any new sandboxed process,
                // not necessarily the one seen in the loop.
                foreach (int p in Sandbox.SandboxedIds(true)) if (!before.Contains(p)) { still = true; break; }
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        if (still)
                        {
                            sbxMsg.ForeColor = Theme.Muted;
                            // The installer's custom text, when given, replaces the default
                            // success message.
                            sbxMsg.Text = okText != null ? okText
                                : "Запущено в песочнице: " + name + ". Окна таких программ обведены цветной рамкой.";
                        }
                        else
                        {
                            sbxMsg.ForeColor = Theme.Red;
                            sbxMsg.Text = "«" + name + "» закрылась сразу после запуска. Так бывает с программами, "
                                + "которые встраиваются в саму Windows — меняют панель задач или рабочий стол, ставят "
                                + "службы или драйверы: в изоляции они не работают. Если программа уже была открыта "
                                + "внутри песочницы, её окно могло просто появиться снова.";
                        }
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Runs the first selected program through its VirtualPath, the path inside the sandbox,
        /// even when the list shows its Target instead.
        /// </summary>
        void RunSelectedSbx()
        {
            if (sbxList.SelectedItems.Count == 0) return;
            // Tag holds the SbieItem that LoadSandbox put there.
            var it = (SbieItem)sbxList.SelectedItems[0].Tag;
            SbxRun(it.VirtualPath, null);
        }

        /// <summary>
        /// Deletes everything in the sandbox after a confirmation that names the sandboxed programs
        /// running now.
        /// </summary>
        void ClearSandbox()
        {
            if (sbxBusy) return;
            // The running list is read before the dialog, so the warning names the programs that
            // will be closed; when nothing runs, that paragraph is left out.
            var running = Sandbox.SandboxedProcesses(true);
            var go = MessageBox.Show(this,
                "Очистить песочницу?\n\nВсё, что в ней установлено и сохранено, будет удалено без возможности вернуть."
                + (running.Count > 0 ? "\n\nСейчас в песочнице работает: " + string.Join(", ", running.ToArray()) + ". Эти программы будут закрыты, несохранённое в них пропадёт." : ""),
                "Песочница", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (go != DialogResult.Yes) return;
            // sbxBusy is set only after the user says Yes, so cancelling leaves the other sandbox
            // actions available.
            sbxBusy = true;
            sbxMsg.ForeColor = Theme.Muted; sbxMsg.Text = "Очищаю песочницу…";
            Safe.Run(delegate
            {
                string err = null;
                try { Sandbox.Clear(); }
                catch (Exception e) { err = e.Message; }
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        sbxBusy = false;
                        // Green marks success. LoadSandbox keeps a green or red line, so the
                        // result stays on screen after the refresh.
                        sbxMsg.ForeColor = err == null ? Theme.Green : Theme.Red;
                        sbxMsg.Text = err == null
                            ? "Песочница очищена."
                            : ("Не получилось очистить: " + err);
                        // The list is reloaded on both outcomes, since a partial clear may still
                        // have removed programs.
                        LoadSandbox();
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Gets the installer file, runs it through the admin helper and refreshes both the sandbox
        /// page and the row shown elsewhere for it.
        /// </summary>
        void InstallSandbox()
        {
            if (sbxBusy) return;
            string err;
            // This call runs on the UI thread with the form as owner. A null file means no
            // installer is available, and err says why.
            string file = Installer.GetSandboxInstaller(this, out err);
            if (file == null)
            {
                MessageBox.Show(this, "Не получилось подготовить песочницу: " + err, "Песочница",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            sbxBusy = true;
            sbxInstall.Enabled = false;
            // sbxRowBtn and rSbx are the controls of another row for the same action. They can be
            // null, so each is checked before use.
            if (sbxRowBtn != null) sbxRowBtn.Enabled = false;
            if (rSbx != null) rSbx.SetSub("Устанавливаю… Windows попросит права администратора.", Theme.Muted);
            sbxMsg.ForeColor = Theme.Muted;
            sbxMsg.Text = "Устанавливаю песочницу — Windows попросит права администратора…";
            Safe.Run(delegate
            {
                // RunAdmin writes its error into the err variable the delegate captured, and the
                // callback below reads that variable.
                string o; var ok = Defender.RunAdmin(out o, out err, "sbie-install", file);
                // Only the temporary folder that Sandbox.Download made goes; an installer found
                // beside Vallalin.exe stays where it is.
                string dl = Path.GetDirectoryName(file);
                // The folder is removed only when its name has the temporary prefix. The deletion
                // is best effort, and a failure is ignored.
                if (Path.GetFileName(dl).StartsWith("vallalin-update-sbie-", StringComparison.OrdinalIgnoreCase)) { try { Directory.Delete(dl, true); } catch { } }
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        sbxBusy = false; sbxInstall.Enabled = true;
                        if (sbxRowBtn != null) sbxRowBtn.Enabled = true;
                        // Clearing pendingSbie and calling SyncFileMenu updates the file menu
                        // entries to the newly installed state.
                        pendingSbie = null; SyncFileMenu();
                        if (ok)
                        {
                            sbxMsg.ForeColor = Theme.Green;
                            // The version is read after installation, so it shows what is actually
                            // installed.
                            sbxMsg.Text = "Песочница установлена (Sandboxie-Plus " + Sandbox.InstalledVersion + ").";
                        }
                        else
                        {
                            sbxMsg.ForeColor = Theme.Red;
                            sbxMsg.Text = "Не получилось установить песочницу: " + err;
                        }
                        LoadSandbox();
                        // The other row is refreshed on success and on failure alike.
                        ShowSbieRow(null);
                    }));
                }
                catch { }
            });
        }

        // Ключ хранится в настройках зашифрованным.
        string VtKey() { return VirusTotal.Unprotect(cfg.Get("VtKey", "")); }

        /// <summary>
        /// Builds the VirusTotal page: the key entry or the saved-key row, the file buttons, the
        /// status line, the verdict banner, the file details and the per-engine list. Only the
        /// buttons and the status line are visible at first.
        /// </summary>
        void BuildVt()
        {
            TableLayoutPanel page = NewPage("vt", "VirusTotal", "Сомневаетесь в файле? Дозор спросит VirusTotal — там файлы проверяют около 70 антивирусов, включая ESET, Касперского и Dr.Web. Отправляется только цифровой отпечаток файла, сам файл остаётся у вас.", false);

            // ключ
            var kl = MkLabel("Ключ VirusTotal:", Theme.F(10f), Theme.Text);
            kl.Margin = new Padding(0, Theme.S(9), Theme.S(8), 0);
            vtKeyBox = new TextBox
            {
                Width = Theme.S(240), Font = Theme.F(10f), UseSystemPasswordChar = true,
                Margin = new Padding(0, Theme.S(6), Theme.S(10), 0)
            };
            vtKeySave = new FlatButton("Сохранить");
            vtKeySave.Click += delegate { SaveVtKey(); };
            // SuppressKeyPress stops the Enter key from reaching the text box, so pressing Enter
            // only saves.
            vtKeyBox.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; SaveVtKey(); } };
            vtKeyHelp = new FlatButton("Как получить ключ", true);
            vtKeyHelp.Click += delegate
            {
                MessageBox.Show(this,
                    "Ключ бесплатный:\n\n"
                    + "1. Зарегистрируйтесь на virustotal.com (кнопка Sign up).\n"
                    + "2. Войдите, нажмите на свой профиль справа вверху → «API key».\n"
                    + "3. Скопируйте ключ и вставьте его в Дозор.\n\n"
                    + "Бесплатный ключ даёт 4 проверки в минуту и 500 в день — для личного использования хватает.\n\n"
                    + "Сейчас откроется страница ключа.",
                    "Ключ VirusTotal", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Opening the page is best effort; if the browser cannot be started, the
                // instructions have already been shown.
                try { Process.Start("https://www.virustotal.com/gui/my-apikey"); } catch { }
            };
            vtKeyEdit = MkFlow(kl, vtKeyBox, vtKeySave, vtKeyHelp);

            vtKeyState = MkLabel("Ключ VirusTotal сохранён (зашифрован средствами Windows)", Theme.F(10f), Theme.Green);
            vtKeyState.Margin = new Padding(0, Theme.S(9), Theme.S(12), 0);
            vtKeyChange = new FlatButton("Сменить ключ", true);
            // Changing the key swaps the saved-key row for the entry row. The stored key stays
            // until a new one is saved.
            vtKeyChange.Click += delegate { vtKeyDone.Visible = false; vtKeyEdit.Visible = true; vtKeyBox.Focus(); };
            vtKeyDone = MkFlow(vtKeyState, vtKeyChange);

            Row(page, vtKeyEdit, 0, false);
            Row(page, vtKeyDone, Theme.S(10), false);
            // Only one of the two key rows is visible, chosen by whether a decrypted key is
            // stored.
            bool hasKey = VtKey() != "";
            vtKeyEdit.Visible = !hasKey;
            vtKeyDone.Visible = hasKey;

            vtPick = new FlatButton("Выбрать файл…");
            vtPick.Click += delegate
            {
                using (var d = new OpenFileDialog { Title = "Какой файл проверить?", Filter = "Все файлы|*.*" })
                    if (d.ShowDialog(this) == DialogResult.OK) HashFile(d.FileName);
            };
            // The upload button is hidden until ShowVt finds that VirusTotal does not know the
            // file.
            vtUpload = new FlatButton("Отправить файл на проверку", false);
            vtUpload.Visible = false; vtUpload.Color = Theme.Blue;
            vtUpload.Click += delegate { UploadVt(); };
            vtOpen = new FlatButton("Отчёт на сайте", true);
            vtOpen.Visible = false;
            // The report link and the copy button do nothing until a fingerprint exists.
            vtOpen.Click += delegate { if (vtHash != null) try { Process.Start("https://www.virustotal.com/gui/file/" + vtHash); } catch { } };
            vtCopy = new FlatButton("Скопировать отпечаток", true);
            vtCopy.Visible = false;
            vtCopy.Click += delegate { if (vtHash != null) try { Clipboard.SetText(vtHash); vtMsg.Text = "Отпечаток скопирован."; } catch { } };
            Row(page, MkFlow(vtPick, vtUpload, vtOpen, vtCopy), Theme.S(4), false);

            vtMsg = MkWrap("Выберите файл или перетащите его прямо в это окно.", Theme.F(9.5f), Theme.Muted);
            // As on the sandbox page, the status line hides itself while empty.
            vtMsg.TextChanged += delegate { vtMsg.Visible = vtMsg.Text != ""; };
            Row(page, vtMsg, Theme.S(12), false);
            vtBanner = new Banner { Visible = false, Height = Theme.S(96) };
            Row(page, vtBanner, Theme.S(12), false);
            // KeyPart sets how much of the width the key column of the file details gets.
            vtInfo = new InfoList { KeyPart = 0.22f, Visible = false };
            Row(page, vtInfo, Theme.S(12), false);

            vtListCard = MkListCard(out vtList, "Антивирус|200", "Вердикт|300");
            vtListCard.Visible = false;
            Row(page, vtListCard, 0, true);
        }

        /// <summary>
        /// Checks the pasted key, stores it encrypted and switches to the saved-key row.
        /// </summary>
        void SaveVtKey()
        {
            string k = vtKeyBox.Text.Trim();
            // Keys shorter than 40 characters or with an inner space are rejected. Trim has
            // already removed spaces at the ends, so only spaces inside the key fail the check.
            if (k.Length < 40 || k.IndexOf(' ') >= 0)
            {
                vtMsg.ForeColor = Theme.Red;
                vtMsg.Text = "Похоже, ключ скопирован не целиком: обычно это 64 символа (цифры и буквы a–f).";
                return;
            }
            // If encryption or saving throws, the text box keeps the key, so the user can try
            // again.
            try { cfg.Set("VtKey", VirusTotal.Protect(k)); }
            catch (Exception e) { vtMsg.ForeColor = Theme.Red; vtMsg.Text = "Не удалось сохранить ключ: " + e.Message; return; }
            vtKeyBox.Text = ""; vtKeyEdit.Visible = false; vtKeyDone.Visible = true;
            vtMsg.ForeColor = Theme.Muted;
            vtMsg.Text = "Ключ сохранён. Теперь в меню файлов есть пункт «Проверить в VirusTotal».";
            // The menu entry depends on a stored key, so it is refreshed right after saving.
            SyncFileMenu();
            if (vtHash != null) QueryVt();   // если файл уже выбран — сразу спросить
        }

        /// <summary>
        /// Asks VirusTotal about the current fingerprint. It does nothing without a key or a
        /// fingerprint, or while another request is running.
        /// </summary>
        void QueryVt()
        {
            string key = VtKey();
            // The fingerprint is captured now. The callback compares it with vtHash to detect that
            // another file was chosen meanwhile.
            string hash = vtHash;
            if (key == "" || hash == null || vtBusy) return;
            // The upload button is hidden while a query runs; ShowVt shows it again only when the
            // answer allows it.
            vtBusy = true; vtPick.Enabled = false; vtUpload.Visible = false;
            vtMsg.ForeColor = Theme.Muted; vtMsg.Text = "Спрашиваю VirusTotal…";
            Safe.Run(delegate
            {
                VtResult r = VirusTotal.Lookup(key, hash);
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        vtBusy = false; vtPick.Enabled = true;
                        if (hash == vtHash) ShowVt(r); // пока ответ шёл, могли выбрать другой файл
                    }));
                }
                catch { }
            });
        }

        // Пункты меню файлов следуют состоянию: VirusTotal — пока сохранён ключ, песочница — пока она установлена.
        void SyncFileMenu()
        {
            // Each menu flag is set in its own try, so a failure in one is logged and does not
            // stop the other.
            try { Integration.VtMenu = VtKey() != ""; } catch (Exception e) { Installer.LogError(e); }
            try { Integration.SbMenu = Sandbox.Installed; } catch (Exception e) { Installer.LogError(e); }
            // miSbx can be null; it is checked before its visibility follows the installed state.
            if (miSbx != null) miSbx.Visible = Sandbox.Installed;
        }

        /// <summary>
        /// Computes the file's size and SHA-256 fingerprint away from the UI, then stores them as
        /// the current file and queries VirusTotal when a key exists.
        /// </summary>
        void HashFile(string path)
        {
            if (vtBusy) return;
            // A missing file is reported at once and leaves the previously chosen file in place.
            if (!File.Exists(path)) { vtMsg.ForeColor = Theme.Red; vtMsg.Text = "Файл не найден: " + path; return; }
            vtBusy = true; vtPick.Enabled = false; vtUpload.Visible = false;
            // The old verdict is hidden as soon as a new file is chosen, so it cannot be read as
            // this file's result.
            vtBanner.Visible = false; vtListCard.Visible = false;
            vtMsg.ForeColor = Theme.Muted; vtMsg.Text = "Считаю отпечаток файла…";
            Safe.Run(delegate
            {
                string hash = null, err = null;
                long size = 0;
                try { size = new FileInfo(path).Length; hash = Sandbox.Sha256(path); }
                catch (Exception e) { err = e.Message; }
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        vtBusy = false; vtPick.Enabled = true;
                        // On a read error, vtPath, vtSize and vtHash are left unchanged, but the
                        // earlier verdict stays hidden.
                        if (err != null) { vtMsg.ForeColor = Theme.Red; vtMsg.Text = "Не удалось прочитать файл: " + err; return; }
                        // The three fields are assigned together, so FillVtInfo and the upload
                        // always describe the same file.
                        vtPath = path; vtSize = size; vtHash = hash;
                        vtOpen.Visible = vtCopy.Visible = true;
                        // Passing null shows only the file's own details until an answer arrives.
                        FillVtInfo(null);
                        // Without a key, the fingerprint is still kept, and SaveVtKey runs the
                        // query once a key is saved.
                        if (VtKey() != "") QueryVt();
                        else vtMsg.Text = "Отпечаток готов. Чтобы спросить VirusTotal, сохраните ключ выше — он бесплатный.";
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Shows a lookup result: VtQuickForm.Verdict turns it into a banner state, a title and a
        /// subtitle. The engine list and the file details are filled from the same result.
        /// </summary>
        void ShowVt(VtResult r)
        {
            int state; string title, sub;
            VtQuickForm.Verdict(r, out state, out title, out sub);
            // Emptying the status line hides it, so the banner takes its place.
            vtMsg.Text = "";
            vtBanner.Set(state, title, sub);
            vtBanner.Visible = true;
            // Only a file VirusTotal does not know yet can be sent.
            vtUpload.Visible = r.Http == 404 && r.Error == null;
            VtQuickForm.FillEngines(vtList, r);
            // The engine card is shown only when the result lists at least one engine.
            vtListCard.Visible = r.Engines.Count > 0;
            FitLastColumn(vtList);
            FillVtInfo(r);
        }

        /// <summary>
        /// Rebuilds the file details from the current file and, when given, from a found result.
        /// </summary>
        void FillVtInfo(VtResult r)
        {
            vtInfo.Clear();
            // With no file chosen, the list is hidden and left empty.
            vtInfo.Visible = vtPath != null;
            if (vtPath == null) return;
            vtInfo.Add("Файл", Path.GetFileName(vtPath));
            vtInfo.Add("Размер", SizeText(vtSize));
            vtInfo.Add("Отпечаток SHA-256", vtHash ?? "");
            // Result rows are added only when VirusTotal knows the file. Empty fields and a
            // MinValue date are skipped instead of shown blank.
            if (r == null || !r.Found) return;
            if (r.Date != DateTime.MinValue) vtInfo.Add("Последняя проверка", Ago(r.Date));
            if (r.Type != "") vtInfo.Add("Тип", r.Type);
            if (r.Name != "") vtInfo.Add("Известен как", r.Name);
            // The threat name is the only row drawn in red.
            if (r.Label != "") vtInfo.Add("Название угрозы", r.Label, Theme.Red);
        }

        /// <summary>
        /// Uploads the current file after a size check and a confirmation, then waits for the
        /// analysis and shows the lookup result.
        /// </summary>
        void UploadVt()
        {
            // The key, path and fingerprint are captured before the work starts, so choosing
            // another file meanwhile does not change what is uploaded.
            string key = VtKey(), path = vtPath, hash = vtHash;
            if (vtBusy || path == null || key == "") return;
            // Files over VirusTotal.MaxUpload are refused before any network call, with a pointer
            // to the website instead.
            if (vtSize > VirusTotal.MaxUpload)
            {
                MessageBox.Show(this, "Файл больше " + SizeText(VirusTotal.MaxUpload) + " — через бесплатный ключ VirusTotal такие не принимает. Его можно отправить на сайте virustotal.com.",
                    "VirusTotal", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (VtUploadForm f = new VtUploadForm(path))
            {
                f.ShowDialog(this);
                // The upload starts only if the confirmation form reports Confirmed; closing it
                // any other way cancels.
                if (!f.Confirmed) return;
            }
            vtBusy = true; vtPick.Enabled = false; vtUpload.Visible = false;
            vtMsg.ForeColor = Theme.Muted; vtMsg.Text = "Отправляю файл в VirusTotal…";
            Safe.Run(delegate
            {
                string err;
                VtResult r = null;
                // Upload returns an analysis id, or null with err set, in which case polling is
                // skipped and the error is shown.
                string id = VirusTotal.Upload(key, path, out err);
                if (id != null)
                {
                    try { BeginInvoke(new Action(delegate { vtMsg.Text = "Файл отправлен. Антивирусы проверяют его — обычно это 1–3 минуты…"; })); } catch { }
                    // The free key allows 4 requests a minute: a poll every 20 s leaves room for
                    // the final lookup. VirusTotal is given up to 10 minutes.
                    for (int i = 0; i < 30; i++)
                    {
                        Thread.Sleep(20000);
                        bool done = VirusTotal.AnalysisDone(key, id, out err);
                        // An error while polling ends the wait, and that error is the one
                        // reported.
                        if (err != null) break;
                        // When the analysis is done, the result is fetched by fingerprint, the
                        // same way as a normal query.
                        if (done) { r = VirusTotal.Lookup(key, hash); break; }
                    }
                    if (r == null && err == null) err = "VirusTotal не успел проверить файл за 10 минут — спросите его позже кнопкой «Выбрать файл…»";
                }
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        vtBusy = false; vtPick.Enabled = true;
                        // A result for a file that is no longer selected is dropped; only the busy
                        // state is reset.
                        if (r != null) { if (hash == vtHash) ShowVt(r); return; }
                        vtMsg.ForeColor = Theme.Red; vtMsg.Text = "Не получилось: " + err;
                        // After a failure, the upload button comes back only if the same file is
                        // still selected, so the user can retry.
                        vtUpload.Visible = hash == vtHash;
                    }));
                }
                catch { }
            });
        }

        // Быстрая проверка одного файла в отдельном небольшом окне.
        void OpenVtQuick(string path)
        {
            // The quick window gets the key as it is stored now; a key saved later does not reach
            // an open window.
            VtQuickForm q = new VtQuickForm(path, VtKey());
            // The form is not modal, so it disposes itself when closed, and the caller does not
            // keep it.
            q.FormClosed += delegate { q.Dispose(); };
            q.Show();
            q.Activate();
        }
    }
}
