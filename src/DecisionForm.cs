/*
 * A dialog that is shown when a threat is detected and offers three option cards: keep the file in
 * quarantine, restore it, or restore it and add an exclusion. The caller moves the dialog between
 * states through SetState. SetState sends a detection's status to SetBusy, SetQuarantined or
 * SetFinal, and each of these rewrites the status text, the activity bar, the keep card's wording
 * and which restore cards are enabled. Pick asks for confirmation before either restore choice,
 * then records Choice and Deferred and closes with DialogResult OK. Escape closes with Choice set
 * to None. The constructor leaves the dialog in the busy state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Vallalin
{
    // Presented the instant global protection reports a threat — so the user can decide whether
    // the file belongs there (intentional active hack, keygen...) BEFORE Defender's remediation
    // deletes it and the source files go with it. The action buttons are available right away;
    // choosing while Defender still works is allowed — the answer is then applied automatically
    // once Defender has quarantined the file.
    class DecisionForm : Form
    {
        /// <summary>
        /// Only Pick and the Escape handler write this field. Only Pick also sets DialogResult OK,
        /// so callers can use that to tell a real choice from a plain close.
        /// </summary>
        public Decision Choice;
        // The decision was made while Defender was still busy: the chain then waits for it to
        // quarantine the file and applies the choice automatically, instead of interfering.
        public bool Deferred;

        readonly string threat, path;
        readonly Label status;
        readonly ActivityBar bar;
        readonly OptionCard cKeep, cRestore, cRestoreEx;
        /// <summary>
        /// True from SetBusy until SetQuarantined or SetFinal. Pick copies it into Deferred and
        /// adds an extra line to the restore warning.
        /// </summary>
        bool busy;

        /// <summary>
        /// same is the number of quarantined files with this threat; a value above 1 adds an
        /// explanatory line. A null path becomes "" so that later checks only compare against "".
        /// </summary>
        public DecisionForm(string threat, string path, int same)
        {
            this.threat = threat;
            this.path = path ?? "";
            Text = "Дозор — найдена угроза";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ShowInTaskbar = true;
            BackColor = Theme.Bg;
            Font = Theme.F(10);
            AutoScaleMode = AutoScaleMode.None;
            KeyPreview = true;
            // If the icon cannot be built, the error is swallowed and the form shows without its
            // custom icon.
            try { Icon = Icons.MakeIcon(Theme.S(32), Theme.Amber, 1); } catch { }

            // w is the dialog width, m the margin, cw the content width, and y a running vertical
            // cursor that each control moves down. When Theme.S returns its argument unchanged, cw
            // = 580 - 48 = 532.
            int w = Theme.S(580), m = Theme.S(24), cw = w - 2 * m, y = m;
            var h1 = new Label
            {
                Text = threat, Font = Theme.F(14f, true), ForeColor = Theme.Text, AutoEllipsis = true,
                Location = new Point(m, y), Size = new Size(cw, Theme.S(32))
            };
            Controls.Add(h1);
            y += Theme.S(34);
            // If the path is empty and same is 1 or less, sub is empty and the label is skipped.
            string sub = (this.path == "" ? "" : "Файл: " + this.path) +
                         (same > 1 ? "\nС этой угрозой в карантине файлов: " + same +
                             ". «Восстановить» вернёт их все, «…и добавить в исключения» — только этот файл." : "");
            if (sub != "")
            {
                var p = new Label
                {
                    Text = sub, Font = Theme.F(9.5f), ForeColor = Theme.Muted,
                    Location = new Point(m, y), AutoSize = true, MaximumSize = new Size(cw, 0)
                };
                Controls.Add(p);
                // The label's height is measured at the content width, so a long wrapped path
                // pushes every later control down.
                y += p.GetPreferredSize(new Size(cw, 0)).Height + Theme.S(10);
            }

            // The status label has a fixed height because the state methods replace its text later
            // without redoing the layout; it is sized to fit their multi-line messages.
            status = new Label
            {
                Font = Theme.F(9.5f), ForeColor = Theme.Text, Location = new Point(m, y),
                Size = new Size(cw, Theme.S(62))
            };
            Controls.Add(status);
            y += status.Height;

            bar = new ActivityBar { Location = new Point(m, y), Width = cw };
            Controls.Add(bar);
            y += bar.Height + Theme.S(14);

            // The keep card starts with an empty description; SetKeep fills it in for each state.
            cKeep = AddCard(ref y, m, cw, Decision.Keep, "\uE72E",
                                "Оставить в карантине", "");
            cRestore = AddCard(ref y, m, cw, Decision.Restore, "\uE777",
                                "Восстановить",
                                "Файл вернётся на место. Защита не будет проверять его около 2 суток, потом снова начнёт.");
            cRestoreEx = AddCard(ref y, m, cw, Decision.RestoreExclude, "\uE71C",
                                "Восстановить и добавить в исключения",
                                "Файл вернётся, и защита не будет его проверять, пока вы не уберёте исключение в Дозоре. Только для файлов, в которых вы уверены.");

            // S(10) is taken off because the last AddCard call already added a gap below the final
            // card.
            ClientSize = new Size(w, y + m - Theme.S(10));
            KeyDown += HandleEscape;

            // The caller is expected to call SetState once the real detection status is known.
            SetBusy();
        }

        public void SetBusy()
        {
            busy = true;
            status.ForeColor = Theme.Mix(Theme.Amber, Color.Black, 0.25f);
            status.Text = "Файл обезвреживается (обычно до 20 секунд). Выбрать можно уже сейчас — если нужно восстановить, Дозор сделает это сам, как только обезвреживание закончится.";
            bar.Visible = true;
            bar.Running = true;
            SetKeep("Оставить в карантине", "Файл будет помещён в карантин автоматически. Окно можно просто закрыть.");
            cRestore.Enabled = true;
            // The exclusion applies to a specific file, so that card is disabled when no path is
            // known.
            cRestoreEx.Enabled = path != "";
        }

        public void SetQuarantined(DateTime quarantinedLocal)
        {
            busy = false;
            status.ForeColor = Theme.Text;
            status.Text = "Файл в карантине — он обезврежен и не может навредить." + "\n" + PurgeText(quarantinedLocal);
            bar.Running = false;
            bar.Visible = false;
            SetKeep("Оставить в карантине", "Рекомендуется, если не уверены. По истечении срока файл удалится сам.");
            cRestore.Enabled = true;
            cRestoreEx.Enabled = path != "";
        }

        public void SetFinal(int statusId)
        {
            busy = false;
            // A final status counts as safe if Defender reports it as safe or as a user choice;
            // any other status is shown in red.
            bool safe = Defender.StatusIsSafe(statusId) || Defender.StatusIsUserChoice(statusId);
            status.ForeColor = safe ? Theme.Text : Theme.Red;
            status.Text = safe
                ? "Итог: " + Defender.StatusText(statusId).ToLowerInvariant() +
                  ". Файла в карантине нет, поэтому восстановить его нельзя."
                : "Не удалось обезвредить угрозу (" + Defender.StatusText(statusId).ToLowerInvariant() + "). Откройте «Безопасность Windows», чтобы разобраться.";
            bar.Running = false;
            bar.Visible = false;
            SetKeep("Закрыть", safe ? "Больше ничего делать не нужно." : "Окно закроется, угроза останется в журнале Дозора.");
            // Nothing is in quarantine at this point, so both restore cards are disabled and the
            // keep card becomes a close button.
            cRestore.Enabled = false;
            cRestoreEx.Enabled = false;
        }

        public void SetState(Detection d)
        {
            // Status 3 goes to the quarantined state, using the detection's last-change time for
            // the purge date. Statuses 0 and 1 keep the dialog busy. Any other status is treated
            // as final.
            if (d.StatusId == 3) SetQuarantined(d.Changed);
            else if (d.StatusId == 0 || d.StatusId == 1) SetBusy();
            else SetFinal(d.StatusId);
        }

        void SetKeep(string title, string desc)
        {
            cKeep.Title = title;
            cKeep.Desc = desc;
            // Invalidate makes the card repaint with its new title and description.
            cKeep.Invalidate();
        }

        /// <summary>
        /// Passing y by ref lets each call place its card at the current cursor and move it down by
        /// the card height plus a gap. The click lambda captures d for Pick.
        /// </summary>
        OptionCard AddCard(ref int y, int x, int width, Decision d, string glyph, string title, string desc)
        {
            var c = new OptionCard(glyph, title, desc)
            {
                Location = new Point(x, y), Width = width, Height = Theme.S(80)
            };
            c.Click += (s, e) => Pick(d);
            Controls.Add(c);
            y += c.Height + Theme.S(10);
            return c;
        }

        /// <summary>
        /// There are four outcomes. PurgeDays of zero or less means no time limit. A MinValue purge
        /// date gives relative wording in days. A date already passed says the period has expired.
        /// Otherwise the actual date is shown as dd.MM.yyyy.
        /// </summary>
        public static string PurgeText(DateTime quarantinedLocal)
        {
            int days = Defender.PurgeDays;
            if (days <= 0) return "Файлы хранятся в карантине без ограничения срока.";
            var day = Defender.PurgeDate(quarantinedLocal);
            if (day == DateTime.MinValue) return string.Format("Файл удалится из карантина сам через {0} дн. после помещения.", days);
            if (day <= DateTime.Now) return string.Format("Срок хранения ({0} дн.) истёк — файл удалится при ближайшей очистке.", days);
            return "Файл удалится из карантина автоматически " + day.ToString("dd.MM.yyyy") + string.Format(" (через {0} дн. после помещения, так настроено в системе).", days);
        }

        void Pick(Decision d)
        {
            if (d == Decision.Restore || d == Decision.RestoreExclude)
            {
                // Button2, the No answer, is the default, so pressing Enter cancels. The warning
                // adds a line for the exclusion choice and another line when the dialog is still
                // busy.
                var r = MessageBox.Show(this,
                    "Файл снова сможет навредить компьютеру. Восстанавливайте его, только если уверены, что он безопасен (антивирусы иногда ошибаются с играми, кряками и активаторами)." + "\n\n" +
                    (d == Decision.RestoreExclude ? "Защита больше не будет проверять этот файл." + "\n\n" : "") +
                    (busy ? "Файл ещё обезвреживается — Дозор дождётся этого и восстановит его сам." + "\n\n" : "") +
                    "Продолжить? Windows попросит права администратора.",
                    "Восстановить", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (r != DialogResult.Yes) return;
            }
            Choice = d;
            // When Deferred is true, the caller waits for quarantine to finish before applying the
            // choice.
            Deferred = busy;
            DialogResult = DialogResult.OK;
            Close();
        }

        void HandleEscape(object s, KeyEventArgs e)
        {
            // KeyPreview, set in the constructor, lets the form see Escape even when a card has
            // focus. DialogResult is not set to OK here.
            if (e.KeyCode == Keys.Escape) { Choice = Decision.None; Close(); }
        }
    }
}
