/*
 * Builds the About dialog from top to bottom. Each line of text and each link is placed at the
 * current Y position, which then moves down below it, and a single close button sits at the
 * bottom.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Vallalin
{
    /// <summary>О программе: версия, что это такое и откуда её части.</summary>
    internal class AboutForm : VallalinDialog
    {
        public AboutForm() : base("О программе", 520)
        {
            AddText("Дозор " + MainForm.Version, Theme.F(15f, true), Theme.Text, Theme.S(4));
            AddText("Понятное лицо встроенной защиты Windows: её состояние, проверки, карантин и исключения в одном окне, а ещё VirusTotal, песочница, очистка диска и блокировка рекламы.",
                Theme.F(10f), Theme.Text, Theme.S(12));
            AddText("Вирусы ищет и обезвреживает сама защита Windows — Дозор ею управляет и ничего не заменяет.", Theme.F(9.5f), Theme.Muted, Theme.S(14));
            Link("VirusTotal — проверка файлов около 70 антивирусами", "https://www.virustotal.com");
            Link("Sandboxie-Plus — песочница с открытым кодом", Sandbox.SourceUrl);
            Y += Theme.S(10);
            FlatButton close = new FlatButton("Закрыть", true);
            close.Click += delegate { Close(); };
            AddButtons(close);
        }

        /// <summary>
        /// Adds one clickable link at the running Y position and moves Y below it so the next row
        /// stacks underneath. If the address cannot be opened, the error is swallowed and the
        /// dialog stays open.
        /// </summary>
        private void Link(string text, string url)
        {
            LinkLabel l = new LinkLabel { Text = text, Font = Theme.F(10f), AutoSize = true, Location = new Point(Pad, Y), LinkColor = Theme.Blue, BackColor = Color.Transparent };
            l.LinkClicked += delegate { try { Process.Start(url); } catch { } };
            Controls.Add(l);
            Y = l.Bottom + Theme.S(8);
        }
    }
}
