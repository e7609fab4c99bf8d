/*
 * Dialog that offers 15, 30 or 60 minutes. Each button stores its value in Minutes and closes the
 * dialog. Cancel or closing the window leaves Minutes at 0, so the caller reads the field after
 * the dialog has closed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Vallalin
{
    /// <summary>На сколько включить режим установки (временные папки не проверяются).</summary>
    internal class InstallModeForm : VallalinDialog
    {
        /// <summary>Minutes chosen; 0 when the dialog was closed without a choice.</summary>
        public int Minutes;

        public InstallModeForm() : base("Режим установки", 480)
        {
            AddText("Режим установки", Theme.F(13.5f, true), Theme.Text, Theme.S(4));
            AddText("Установщики распаковывают много файлов во временные папки, и проверка каждого замедляет установку, а иногда и ломает её. На выбранное время Дозор исключит временные папки из проверки, потом вернёт всё сам.",
                Theme.F(9.5f), Theme.Muted, Theme.S(14));
            SettingsCard card = AddCard(0);
            int[] options = { 15, 30, 60 };
            string[] names = { "15 минут", "30 минут", "1 час" };
            for (int i = 0; i < options.Length; i++)
            {
                // The value is copied into a local so each handler keeps its own value; capturing
                // i would make every handler see 3 after the loop ends.
                int m = options[i];
                FlatButton b = new FlatButton("Включить", i != 0);
                b.Click += delegate { Minutes = m; Close(); };
                card.Add(names[i], i == 0 ? "Обычно хватает" : "", b);
            }
            // Content added after the card is placed below its bottom edge, with a gap.
            Y = card.Bottom + Theme.S(14);
            AddText("Скачанное из интернета и то, что вы запускаете сами, защита проверяет и в этом режиме.", Theme.F(9f), Theme.Muted, Theme.S(10));
            FlatButton cancel = new FlatButton("Отмена", true);
            cancel.Click += delegate { Close(); };
            AddButtons(cancel);
        }
    }
}
