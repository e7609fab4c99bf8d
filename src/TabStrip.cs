/*
 * Two custom-drawn controls. TabStrip keeps key and caption pairs and lays them out left to right
 * while painting, sizing each tab from its measured caption. It saves each tab's rectangle so the
 * mouse handlers can hit-test against the last painted layout, use it for hover highlighting, and
 * raise TabClicked with the tab's key. The caller must set Selected itself. DangerCard paints a
 * rounded fill with a dashed red border and clears the corners to the parent's background.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Vallalin
{
    // Light tab strip: text accent + underline indicator.
    class TabStrip : Painted
    {
        readonly List<string[]> tabs = new List<string[]>();   // [key, caption]
        /// <summary>
        /// These rectangles are rebuilt on every paint, so before the first paint the list is empty
        /// and clicks are ignored.
        /// </summary>
        readonly List<Rectangle> rects = new List<Rectangle>();
        /// <summary>
        /// -1 means no tab is under the mouse.
        /// </summary>
        int hover = -1;
        string selected;
        /// <summary>
        /// Only the key is passed. The strip does not change Selected on a click; the handler has
        /// to do that.
        /// </summary>
        public event Action<string> TabClicked;

        public TabStrip()
        {
            Height = Theme.S(54);
            Font = Theme.F(10.5f);
        }

        public void AddTab(string key, string text) { tabs.Add(new[] { key, text }); Invalidate(); }

        public string Selected
        {
            get { return selected; }
            // A key that matches no tab leaves every tab drawn as unselected.
            set { selected = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Theme.Bg);
            rects.Clear();
            int x = Theme.S(30), pad = Theme.S(16);
            int indH = Theme.S(38);
            using (var pen = new Pen(Theme.Border))
                g.DrawLine(pen, Theme.S(34), Height - 1, Width - Theme.S(34), Height - 1);
            for (int i = 0; i < tabs.Count; i++)
            {
                bool on = tabs[i][0] == selected;
                // The selected tab is measured in bold, so its width grows to match.
                var f = on ? Theme.F(10.5f, true) : Font;
                // For example, a caption measuring 60 px gets w = 60 + S(20), and the next tab
                // starts w + S(4) further right.
                int w = TextRenderer.MeasureText(tabs[i][1], f).Width + Theme.S(20);
                var r = new Rectangle(x, pad, w, indH);
                rects.Add(r);
                // The hover fill is drawn only on unselected tabs and stops S(3) short of the
                // tab's bottom. Since S(16) + S(38) equals the strip's height, that leaves room
                // for the underline band.
                if (!on && i == hover)
                    using (var bg = new SolidBrush(Color.FromArgb(230, 234, 238)))
                        g.FillRectangle(bg, r.X, r.Y, r.Width, r.Height - Theme.S(3));
                TextRenderer.DrawText(g, tabs[i][1], f, r, on ? Theme.Text : Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                if (on)
                    using (var brush = new SolidBrush(Theme.Green))
                        g.FillRectangle(brush, r.X + Theme.S(8), Height - Theme.S(3), r.Width - Theme.S(16), Theme.S(3));
                x += w + Theme.S(4);
            }
        }

        int HitTest(Point p)
        {
            for (int i = 0; i < rects.Count; i++)
                if (rects[i].Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = HitTest(e.Location);
            // The strip repaints only when the hovered tab changes, not on every mouse move.
            if (h != hover) { hover = h; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hover = -1; Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            int h = HitTest(e.Location);
            if (h >= 0 && TabClicked != null) TabClicked(tabs[h][0]);
            base.OnMouseClick(e);
        }
    }

    // Red-tinted dashed panel.
    class DangerCard : Panel
    {
        public DangerCard()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Theme.RedSoft;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Clearing with the parent's background makes the area outside the rounded corners
            // blend in with the parent.
            g.Clear(Painted.BackOf(Parent));
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The rectangle is inset so that the 1.6 px pen stays within the control's bounds.
            var r = new RectangleF(1, 1, Width - 3, Height - 3);
            using (var path = Theme.Round(r, Theme.S(10)))
            {
                using (var brush = new SolidBrush(Theme.RedSoft)) g.FillPath(brush, path);
                using (var pen = new Pen(Theme.Red, 1.6f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                    g.DrawPath(pen, path);
            }
        }
    }
}
