/*
 * Confirmation dialog for a full browser wipe. It lists what will be removed, offers a separate
 * checkbox for saved passwords, and warns about browsers that are open right now. The caller reads
 * Confirmed and Passwords after the dialog closes; closing it any other way leaves Confirmed
 * false.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Vallalin
{
    /// <summary>Подтверждение полной очистки браузеров: что уйдёт, пароли отдельно, какие браузеры открыты.</summary>
    internal class BrowserWipeForm : VallalinDialog
    {
        /// <summary>The user confirmed the wipe.</summary>
        public bool Confirmed;
        /// <summary>Saved passwords go too.</summary>
        public bool Passwords { get { return pass.Checked; } }

        private readonly CheckBox pass;

        public BrowserWipeForm() : base("Полная очистка браузеров", 560)
        {
            AddText("Полная очистка браузеров", Theme.F(13.5f, true), Theme.Red, Theme.S(8));
            AddText("Будет удалено во всех браузерах и профилях:\n•  история посещений и загрузок\n•  вход на сайты (cookies) — вы выйдете со всех сайтов\n•  данные сайтов: хранилища, кэш приложений, открытые вкладки\n•  автозаполнение форм",
                Theme.F(10f), Theme.Text, Theme.S(8));
            AddText("Закладки, расширения и настройки браузеров останутся.", Theme.F(9.5f), Theme.Muted, Theme.S(12));
            pass = new CheckBox { Text = "Удалить и сохранённые пароли", Font = Theme.F(10f, true), ForeColor = Theme.Text, AutoSize = true, Location = new Point(Pad, Y), BackColor = Color.Transparent };
            Controls.Add(pass);
            Y = pass.Bottom + Theme.S(2);
            // The warning is indented under the checkbox to show that it refers to the passwords.
            AddText("Вернуть их будет нельзя — убедитесь, что помните пароли или они сохранены в другом месте.", Theme.F(9f), Theme.Muted, Theme.S(12)).Left = Pad + Theme.S(20);
            // Running browsers are checked only once, when the dialog is built, so a browser
            // opened afterwards is not listed.
            List<string> running = Cleaner.RunningBrowsers();
            if (running.Count > 0)
                AddText("Сейчас открыты: " + string.Join(", ", running.ToArray()) + ". Закройте их перед очисткой — файлы открытого браузера удалить не получится.",
                    Theme.F(10f, true), Theme.Mix(Theme.Amber, Color.Black, 0.25f), Theme.S(12));
            Y += Theme.S(4);
            // Only this red button sets Confirmed; it is passed to AddButtons after the cancel
            // button.
            FlatButton go = new FlatButton("Очистить") { Color = Theme.Red };
            go.Click += delegate { Confirmed = true; Close(); };
            FlatButton cancel = new FlatButton("Отмена", true);
            cancel.Click += delegate { Close(); };
            AddButtons(cancel, go);
        }
    }
}
