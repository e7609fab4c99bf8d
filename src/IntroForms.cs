/*
 * Two dialogs built on VallalinDialog. Each lays out its content top to bottom by moving the
 * inherited Y cursor down as it adds text, options and buttons. FirstRunForm shows the first-run
 * choices as checkboxes and uses Confirmed to record whether the user pressed the confirm button.
 * The caller reads the checkboxes afterwards. WhatsNewForm lists the News entries whose version is
 * newer than the version passed in. HasNews lets a caller check beforehand whether that list would
 * be empty.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Vallalin
{
    /// <summary>Первый запуск: что включить сразу.</summary>
    internal class FirstRunForm : VallalinDialog
    {
        /// <summary>
        /// Set only by the «Готово» button. Closing the window or pressing «Пропустить» leaves it
        /// false, so the caller can ignore the checkbox states.
        /// </summary>
        public bool Confirmed;
        /// <summary>
        /// The caller reads these after the dialog closes. Their starting Checked values are the
        /// suggested defaults; only the ransomware option starts unchecked.
        /// </summary>
        public readonly CheckBox Only, Pua, Cfa, Usb, Auto;

        public FirstRunForm() : base("Добро пожаловать в Дозор", 600)
        {
            AddText("Добро пожаловать в Дозор", Theme.F(15f, true), Theme.Text, Theme.S(4));
            AddText("Дозор управляет защитой, встроенной в Windows. Выберите, что включить сразу, — всё это можно поменять потом в «Настройках».", Theme.F(10f), Theme.Muted, Theme.S(14));
            Only = Option("Только Дозор", "Стандартный значок и уведомления защиты Windows скрываются — о найденном сообщает Дозор", true);
            Pua = Option("Защита от нежелательных программ", "Рекламные «оптимизаторы», тулбары и установщики с довесками", true);
            Cfa = Option("Защита от шифровальщиков", "Незнакомые программы не смогут менять ваши документы и фото. Иногда мешает играм — Дозор спросит", false);
            Usb = Option("Спрашивать о проверке флешек", "Когда подключают флешку или внешний диск", true);
            Auto = Option("Запускать вместе с Windows", "Дозор будет у часов с самого начала", true);
            Y += Theme.S(8);
            FlatButton ok = new FlatButton("Готово");
            ok.Click += delegate { Confirmed = true; Close(); };
            FlatButton skip = new FlatButton("Пропустить", true);
            skip.Click += delegate { Close(); };
            AddButtons(ok, skip);
        }

        /// <summary>
        /// Adds a bold checkbox at the current Y with its explanation under it. The explanation is
        /// indented and narrowed by the same amount so it wraps inside the dialog. Y ends below the
        /// explanation, ready for the next option.
        /// </summary>
        private CheckBox Option(string title, string sub, bool on)
        {
            CheckBox c = new CheckBox { Text = title, Checked = on, Font = Theme.F(10.5f, true), ForeColor = Theme.Text, AutoSize = true, Location = new Point(Pad, Y), BackColor = Color.Transparent };
            Controls.Add(c);
            Y = c.Bottom + Theme.S(2);
            Label l = AddText(sub, Theme.F(9f), Theme.Muted, Theme.S(12));
            l.Left = Pad + Theme.S(20);
            l.Width = W - 2 * Pad - Theme.S(20);
            return c;
        }
    }

    /// <summary>Что нового в версиях после той, что была у пользователя.</summary>
    internal class WhatsNewForm : VallalinDialog
    {
        // Версия и её новое, от новой к старой.
        private static readonly string[][] News =
        {
            new[] { "1.0.1",
                "Вкладка «Автозагрузка»: что запускается вместе с Windows, подозрительное — сверху и красным.",
                "Проверка защиты: Дозор находит выключенную или сломанную защиту Windows и чинит её.",
                "Режим установки: временные папки не проверяются, пока идёт установка программы.",
                "Окно решения: найденный файл можно оставить в карантине или восстановить." }
        };

        public WhatsNewForm(string sinceVersion) : base("Что нового в Дозоре", 560)
        {
            AddText("Что нового в Дозоре " + MainForm.Version, Theme.F(15f, true), Theme.Text, Theme.S(12));
            foreach (string[] v in Since(sinceVersion))
            {
                AddText("Версия " + v[0], Theme.F(10.5f, true), Theme.Text, Theme.S(4));
                for (int i = 1; i < v.Length; i++) AddText("•  " + v[i], Theme.F(10f), Theme.Text, Theme.S(4));
                Y += Theme.S(8);
            }
            FlatButton ok = new FlatButton("Понятно");
            ok.Click += delegate { Close(); };
            AddButtons(ok);
        }

        /// <summary>
        /// Keeps the News entries whose version Updater.IsNewer ranks above sinceVersion, in their
        /// newest-first order. The first element of each entry is the version; the rest are its
        /// bullet lines.
        /// </summary>
        private static List<string[]> Since(string sinceVersion)
        {
            List<string[]> list = new List<string[]>();
            foreach (string[] v in News) if (Updater.IsNewer(v[0], sinceVersion)) list.Add(v);
            return list;
        }

        /// <summary>Есть ли новое в версиях после sinceVersion.</summary>
        public static bool HasNews(string sinceVersion)
        {
            return Since(sinceVersion).Count > 0;
        }
    }
}
