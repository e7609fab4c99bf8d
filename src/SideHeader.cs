/*
 * Paints a fixed-height header band by clearing it to the side colour, drawing a green shield at
 * the left, then a white title and a smaller, muted tagline beside it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Vallalin
{
    /// <summary>
    /// Header band with the brand shield, name and tagline.
    /// </summary>
    class SideHeader : Painted
    {
        public SideHeader()
        {
            Height = Theme.S(96);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing first fills the whole band, so nothing from an earlier paint shows through.
            g.Clear(Theme.Side);

            int box = Theme.S(40);
            Icons.DrawShield(g, new RectangleF(Theme.S(20), Theme.S(28), box, box), Theme.Green, 0);

            // The text starts to the right of the shield's square box.
            TextRenderer.DrawText(g, "ДОЗОР", Theme.F(15, true),
                new Point(Theme.S(68), Theme.S(26)), Color.White);
            TextRenderer.DrawText(g, "антивирусная защита", Theme.F(8.5f, false),
                new Point(Theme.S(70), Theme.S(54)), Theme.SideText);
        }
    }
}
