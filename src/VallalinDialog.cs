using System.Drawing;
using System.Windows.Forms;

namespace Vallalin
{
    /// <summary>
    /// Shell of the program's dialogs: a fixed window on the page background whose content is
    /// stacked from top to bottom at the cursor Y.
    /// </summary>
    internal class VallalinDialog : Form
    {
        protected int Y;
        protected readonly int Pad = Theme.S(24);
        protected readonly int W;

        public VallalinDialog(string title, int width)
        {
            Text = title;
            W = Theme.S(width);
            Font = Theme.F(10f);
            // Every size comes from Theme.S, so automatic scaling stays off.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            ClientSize = new Size(W, Theme.S(200));
            try { Icon = Icons.MakeIcon(Theme.S(32), Theme.Green, 0); } catch { }
            Y = Pad;
        }

        /// <summary>Надпись во всю ширину на месте Y (пустая — место на две строки для текста, что появится позже); Y сдвигается под неё и на отступ.</summary>
        protected Label AddText(string text, Font f, Color c, int gapAfter)
        {
            int w = W - 2 * Pad;
            Label l = new Label { Text = text, Font = f, ForeColor = c, BackColor = Color.Transparent, Location = new Point(Pad, Y) };
            l.Size = new Size(w, TextRenderer.MeasureText(text == "" ? "\n" : text, f, new Size(w, 4000), TextFormatFlags.WordBreak).Height + Theme.S(2));
            Controls.Add(l);
            Y = l.Bottom + gapAfter;
            return l;
        }

        /// <summary>Кнопки в ряд на месте Y; окно заканчивается под ними.</summary>
        protected void AddButtons(params FlatButton[] buttons)
        {
            int x = Pad;
            foreach (FlatButton b in buttons)
            {
                b.Location = new Point(x, Y);
                Controls.Add(b);
                x = b.Right + Theme.S(10);
            }
            Y = buttons[0].Bottom;
            ClientSize = new Size(W, Y + Pad);
        }

        /// <summary>Карточка настроек на месте Y; её высота растёт со строками.</summary>
        protected SettingsCard AddCard(int gap)
        {
            SettingsCard card = new SettingsCard { Location = new Point(Pad, Y), Width = W - 2 * Pad };
            Controls.Add(card);
            Y = card.Bottom + gap;
            return card;
        }
    }
}
