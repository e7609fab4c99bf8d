/*
 * Two dialogs for controlled folder access. CfaAppsForm shows the list of allowed programs and
 * adds or removes entries through Guard.ChangeCfaApp, refilling the list from whatever that call
 * returns. CfaBlockForm appears after a program has been blocked, asks whether to allow it, and
 * leaves the answer in Allow for the caller.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Vallalin
{
    /// <summary>Программы, которым разрешено менять защищённые папки (защита от шифровальщиков).</summary>
    internal class CfaAppsForm : VallalinDialog
    {
        private readonly ListBox list;
        private readonly Label msg;

        public CfaAppsForm(List<string> apps) : base("Разрешённые программы", 600)
        {
            AddText("Разрешённые программы", Theme.F(13.5f, true), Theme.Text, Theme.S(4));
            AddText("Эти программы могут менять «Документы», «Рабочий стол», «Изображения» и другие защищённые папки. Добавляйте только те, которым доверяете.", Theme.F(9.5f), Theme.Muted, Theme.S(12));
            // IntegralHeight is off so the list keeps exactly this height instead of snapping to
            // whole rows.
            list = new ListBox { Location = new Point(Pad, Y), Size = new Size(W - 2 * Pad, Theme.S(200)), Font = Theme.F(9.5f), IntegralHeight = false };
            Controls.Add(list);
            Y = list.Bottom + Theme.S(10);
            msg = AddText("", Theme.F(9.5f), Theme.Muted, Theme.S(10));
            FlatButton add = new FlatButton("Добавить программу…");
            // Remove starts disabled and is enabled only while an item is selected.
            FlatButton remove = new FlatButton("Убрать", true) { Enabled = false };
            FlatButton close = new FlatButton("Закрыть", true);
            add.Location = new Point(Pad, Y);
            remove.Location = new Point(add.Right + Theme.S(10), Y);
            close.Location = new Point(W - Pad - close.Width, Y);
            Controls.AddRange(new Control[] { add, remove, close });
            // Add and Remove sit on the left and Close is right-aligned on the same row; the form
            // ends one padding below that row.
            ClientSize = new Size(W, add.Bottom + Pad);
            Fill(apps);

            list.SelectedIndexChanged += delegate { remove.Enabled = list.SelectedIndex >= 0; };
            add.Click += delegate
            {
                // Only a file chosen with OK leads to a change.
                using (OpenFileDialog d = new OpenFileDialog { Title = "Какой программе разрешить?", Filter = "Программы|*.exe|Все файлы|*.*" })
                    if (d.ShowDialog(this) == DialogResult.OK) Change(true, d.FileName);
            };
            remove.Click += delegate { if (list.SelectedItem != null) Change(false, (string)list.SelectedItem); };
            close.Click += delegate { Close(); };
        }

        private void Fill(List<string> apps)
        {
            list.Items.Clear();
            foreach (string a in apps) list.Items.Add(a);
            msg.ForeColor = Theme.Muted;
            // An empty list is explained as no extra permissions, rather than shown as just a
            // count of zero.
            msg.Text = apps.Count == 0 ? "Пока никому не разрешено — только программам, которым доверяет сама Windows." : "Разрешено программ: " + apps.Count + ".";
        }

        /// <summary>
        /// Runs synchronously on the UI thread with a wait cursor. The text says whether a Windows
        /// prompt will appear, depending on whether this process is already an administrator. On
        /// success the returned list replaces the shown one. On null the list stays as it was and
        /// the error is shown in red.
        /// </summary>
        private void Change(bool add, string path)
        {
            msg.ForeColor = Theme.Muted;
            msg.Text = Defender.IsAdmin ? "Сохраняю…" : "Подтвердите запрос Windows…";
            Cursor = Cursors.WaitCursor;
            string err;
            List<string> apps = Guard.ChangeCfaApp(add, path, out err);
            Cursor = Cursors.Default;
            if (apps != null) Fill(apps);
            else { msg.ForeColor = Theme.Red; msg.Text = "Не получилось: " + err; }
        }
    }

    /// <summary>Программе не дали изменить защищённую папку — разрешить ей?</summary>
    internal class CfaBlockForm : VallalinDialog
    {
        /// <summary>The user allowed the program.</summary>
        public bool Allow;

        public CfaBlockForm(string processPath, string targetPath) : base("Дозор — защита от шифровальщиков", 560)
        {
            // TopMost keeps the question above the window of the program that was blocked.
            TopMost = true;
            AddText("«" + Path.GetFileName(processPath) + "» не смогла изменить защищённую папку", Theme.F(13f, true), Theme.Text, Theme.S(6));
            // The file line is shown only when a target path is known.
            AddText("Программа: " + processPath + (string.IsNullOrEmpty(targetPath) ? "" : "\nФайл: " + targetPath), Theme.F(9.5f), Theme.Muted, Theme.S(10));
            AddText("Так защита останавливает шифровальщиков. Если это ваша программа (игра сохраняет прогресс, редактор — документ) и вы ей доверяете — разрешите, и повторите действие в ней.", Theme.F(10f), Theme.Text, Theme.S(16));
            FlatButton allow = new FlatButton("Разрешить");
            allow.Click += delegate { Allow = true; Close(); };
            FlatButton deny = new FlatButton("Не разрешать", true);
            deny.Click += delegate { Close(); };
            AddButtons(allow, deny);
        }
    }
}
