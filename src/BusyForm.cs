/*
 * Wait dialog that runs Work in the background once it is shown, giving Work a report callback for
 * text and percent. Each report is marshalled to the UI thread with BeginInvoke. Whether Work
 * returns or throws, the finally block closes the form on the UI thread, so ShowDialog always
 * returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Vallalin
{
    /// <summary>
    /// Окно ожидания: ShowDialog запускает Work в фоне, Work сообщает текст и процент через
    /// report, окно закрывается само, когда работа закончена.
    /// </summary>
    internal class BusyForm : VallalinDialog
    {
        public Action<Action<string, int>> Work;
        private readonly Label text;
        private readonly ProgressBar bar;

        public BusyForm(string title, string text) : base(title, 460)
        {
            // With no close box, the user cannot dismiss the dialog while the work is running.
            ControlBox = false;
            AddText(title, Theme.F(12.5f, true), Theme.Text, Theme.S(6));
            this.text = AddText(text, Theme.F(9.5f), Theme.Muted, Theme.S(12));
            this.text.Height = Theme.S(40);
            Y = this.text.Top + Theme.S(44);
            bar = new ProgressBar { Location = new Point(Pad, Y), Size = new Size(W - 2 * Pad, Theme.S(10)), Style = ProgressBarStyle.Marquee };
            Controls.Add(bar);
            ClientSize = new Size(W, bar.Bottom + Pad);
            Shown += delegate
            {
                Safe.Run(delegate
                {
                    try
                    {
                        if (Work != null) Work(delegate(string t, int percent)
                        {
                            // BeginInvoke can throw once the form's handle is gone; reports that
                            // arrive then are dropped.
                            try { BeginInvoke(new Action(delegate { Report(t, percent); })); } catch { }
                        });
                    }
                    finally { try { BeginInvoke(new Action(Close)); } catch { } }
                });
            };
        }

        private void Report(string t, int percent)
        {
            text.Text = t;
            // A zero or negative percent changes only the text and keeps the marquee. The first
            // positive value switches to a normal bar, and values above 100 are capped, so 130
            // shows 100.
            if (percent <= 0) return;
            bar.Style = ProgressBarStyle.Continuous;
            bar.Value = Math.Min(100, percent);
        }
    }
}
