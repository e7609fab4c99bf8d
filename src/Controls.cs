/*
 * Owner-drawn WinForms controls: a colour swatch picker with hex helpers, a status banner, a
 * key/value list, clickable option cards, an animated activity bar, a toggle switch, and setting
 * rows stacked inside rounded cards. The six classes that derive from Painted each begin OnPaint
 * by clearing to ParentBack, then draw rounded shapes with Theme.Round and text with TextRenderer.
 * SettingsCard keeps an ordered list of SettingRow objects and stacks them by calling each row's
 * Arrange, which returns that row's height. A row calls back into its parent card's Relayout when
 * its subtitle changes. InfoList and SettingsCard set their own Height from their content, so
 * callers only choose the width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Vallalin
{
    /// <summary>
    /// A row of equal-width slots, one per preset plus a final custom slot. The mouse X picks the
    /// slot, the current colour gets a ring, and ValueChanged is raised only from a user click.
    /// </summary>
    internal class ColorPicker : Painted
    {
        /// <summary>
        /// Slot i shows Presets[i], and slot Presets.Length is the custom slot.
        /// </summary>
        public static readonly Color[] Presets =
        {
            Theme.Green,
            Color.FromArgb(0x00, 0xA0, 0xF0),
            Color.FromArgb(0xF5, 0x8C, 0x14),
            Color.FromArgb(0xDC, 0x32, 0x32),
            Color.FromArgb(0x8C, 0x50, 0xDC),
            Color.FromArgb(0xEB, 0xC3, 0x00),
        };
        /// <summary>
        /// Tooltip labels matched to Presets by index, so both arrays must keep the same length.
        /// </summary>
        private static readonly string[] Names =
        {
            "Зелёный (как у Дозора)", "Голубой", "Оранжевый", "Красный", "Фиолетовый", "Жёлтый"
        };

        /// <summary>
        /// Starts as the first preset; after any assignment through Value it is fully opaque.
        /// </summary>
        private Color value = Presets[0];
        /// <summary>
        /// Slot under the pointer, or -1 when there is none; it drives hover drawing and tooltip
        /// text.
        /// </summary>
        private int hover = -1;
        private readonly ToolTip tip = new ToolTip();

        public event EventHandler ValueChanged;

        public ColorPicker()
        {
            Cursor = Cursors.Hand;
            Height = Theme.S(30);
            // One Step-wide slot per preset plus one for the custom colour, so six presets give a
            // width of seven steps.
            Width = Step * (Presets.Length + 1);
        }

        /// <summary>
        /// The setter forces alpha to 255, so any input paints solid and compares by ToArgb against
        /// the opaque presets. It repaints but does not raise ValueChanged.
        /// </summary>
        public Color Value { get { return value; } set { this.value = Color.FromArgb(255, value); Invalidate(); } }
        private int Step { get { return Theme.S(30); } }
        /// <summary>
        /// Returns the preset whose ARGB equals the current colour, or -1. A picked custom colour
        /// that equals a preset is therefore shown as that preset.
        /// </summary>
        private int PresetIndex()
        {
            for (int i = 0; i < Presets.Length; i++)
                if (Presets[i].ToArgb() == value.ToArgb()) return i;
            return -1;
        }
        /// <summary>
        /// Integer division maps X to a slot: with Step 30, x=95 gives slot 3. Indexes past the
        /// custom slot return -1.
        /// </summary>
        private int HitTest(int x)
        {
            int i = x / Step;
            if (i < 0 || i > Presets.Length) return -1;
            return i;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = HitTest(e.X);
            // Work happens only when the slot changes, so ordinary moves within one slot neither
            // repaint nor reset the tooltip.
            if (h != hover)
            {
                hover = h; Invalidate();
                // No text outside the slots, the preset's name over a preset, and a prompt over
                // the custom slot.
                tip.SetToolTip(this, h < 0 ? "" : (h < Presets.Length ? Names[h] : "Другой цвет…"));
            }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); base.OnMouseLeave(e); }

        /// <summary>Освобождает подсказку.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) tip.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// A preset applies at once. The custom slot opens a ColorDialog seeded with the current
        /// colour; cancelling returns before Value changes or the event fires.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int i = HitTest(e.X);
            if (i < 0) return;
            Color c;
            if (i < Presets.Length) c = Presets[i];
            else
            {
                using (ColorDialog d = new ColorDialog { Color = value, FullOpen = true, AnyColor = true })
                {
                    if (d.ShowDialog(FindForm()) != DialogResult.OK) return;
                    c = d.Color;
                }
            }
            // Assigned through the property so alpha is forced before ValueChanged is raised.
            Value = c;
            if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A result of -1 means the colour is custom, which decides both how the last slot
            // looks and which slot gets the ring.
            int pi = PresetIndex();
            int d = Theme.S(20);
            for (int i = 0; i <= Presets.Length; i++)
            {
                // Circle of diameter d centred in slot i. With Step 30, d 20 and Height 30, slot 2
                // spans x 65 to 85 and y 5 to 25.
                RectangleF r = new RectangleF(i * Step + (Step - d) / 2f, (Height - d) / 2f, d, d);
                bool custom = i == Presets.Length;
                bool sel = custom ? pi < 0 : (pi == i);
                // While a preset is selected, the custom slot is just an outlined circle with a
                // plus, whose outline darkens on hover.
                if (custom && pi >= 0)
                {
                    using (Pen p = new Pen(hover == i ? Theme.Text : Theme.Border, Math.Max(1, Theme.S(1f))))
                        g.DrawEllipse(p, r);
                    TextRenderer.DrawText(g, "+", Theme.F(11f, true), Rectangle.Round(r), Theme.Muted,
                        TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                else
                {
                    // Otherwise the custom slot is filled with the current custom colour. Hover
                    // enlarges an unselected swatch slightly.
                    Color c = custom ? value : Presets[i];
                    RectangleF rr = r;
                    if (hover == i && !sel) rr.Inflate(Theme.S(1f), Theme.S(1f));
                    using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, rr);
                }
                // The ring is inflated from the unhovered bounds r, so hovering never changes its
                // size.
                if (sel)
                {
                    RectangleF k = r; k.Inflate(Theme.S(4f), Theme.S(4f));
                    using (Pen p = new Pen(Theme.Text, Math.Max(2, Theme.S(2f)))) g.DrawEllipse(p, k);
                }
            }
        }

        /// <summary>
        /// Uppercase hex of the RGB channels with alpha dropped: (0, 160, 240) becomes "#00A0F0".
        /// </summary>
        public static string ToHex(Color c) { return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }
        /// <summary>
        /// Accepts only the exact "#RRGGBB" form: "#00A0F0" yields opaque (0, 160, 240). Null,
        /// other lengths, a missing '#' or non-hex digits (which make Convert.ToInt32 throw) all
        /// return def.
        /// </summary>
        public static Color FromHex(string s, Color def)
        {
            try
            {
                if (!string.IsNullOrEmpty(s) && s.Length == 7 && s[0] == '#')
                    return Color.FromArgb(255, Convert.ToInt32(s.Substring(1, 2), 16),
                        Convert.ToInt32(s.Substring(3, 2), 16), Convert.ToInt32(s.Substring(5, 2), 16));
            }
            catch { }
            return def;
        }
    }
    /// <summary>
    /// Rounded status panel with a shield icon on the left and a vertically centred title and
    /// optional wrapped subtitle. Its colours come from the state through Theme.StateColor and
    /// Theme.StateSoft.
    /// </summary>
    internal class Banner : Painted
    {
        /// <summary>States: 0 ok, Warn, 2 error, 3 neutral.</summary>
        public const int Warn = 1;
        private int state;
        private string title = "";
        private string sub = "";

        public Banner() { Height = Theme.S(112); }

        /// <summary>
        /// Replaces the state and both texts together and repaints; both strings are measured
        /// directly in OnPaint.
        /// </summary>
        public void Set(int st, string t, string s) { state = st; title = t; sub = s; Invalidate(); }

        public int State { get { return state; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Color main = Theme.StateColor(state);
            using (GraphicsPath path = Theme.Round(rect, Theme.S(10)))
            using (SolidBrush b = new SolidBrush(Theme.StateSoft(state))) g.FillPath(b, path);

            // The icon is a square of the control height minus the vertical inset. For example,
            // Height 112 with an inset of 36 gives 76.
            int size = Height - Theme.S(36);
            RectangleF icon = new RectangleF(Theme.S(24), Theme.S(18), size, size);
            // State 0 selects icon variant 0, state 3 variant 2, and every other state variant 1.
            Icons.DrawShield(g, icon, main, state == 0 ? 0 : (state == 3 ? 2 : 1));

            int tx = Theme.S(24) + size + Theme.S(22);
            Font fT = Theme.F(16f, true), fS = Theme.F(10.5f, false);
            int th = TextRenderer.MeasureText(title, fT).Height;
            int sh = TextRenderer.MeasureText(g, sub, fS, new Size(Width - tx - Theme.S(20), 1000),
                TextFormatFlags.WordBreak).Height;
            // An empty subtitle adds no height and is not drawn, so the title alone is centred.
            if (string.IsNullOrEmpty(sub)) sh = 0;
            int block = th + sh + Theme.S(2);
            // Title and subtitle are centred as one block. With Height 112, title 30, subtitle 40
            // and a gap of 2, the block is 72 and starts at y 20.
            int ty = (Height - block) / 2;
            TextRenderer.DrawText(g, title, fT, new Point(tx - Theme.S(3), ty),
                Theme.Mix(main, Color.Black, 0.25f));
            // The subtitle rectangle is given 4 px beyond its measured height.
            if (sh > 0)
                TextRenderer.DrawText(g, sub, fS, new Rectangle(tx, ty + th + Theme.S(2),
                    Width - tx - Theme.S(20), sh + 4), Theme.Text,
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>Плашка с ключ → значение.</summary>
    internal class InfoList : Painted
    {
        /// <summary>
        /// One line of the list: key text, value text and the value's colour.
        /// </summary>
        private class Row { public string K, V; public Color C; }
        private readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Fraction of the width where the value column begins. With Width 500 and 0.42, values
        /// start at x 210 and keys end there.
        /// </summary>
        public float KeyPart = 0.42f;

        private int RowH { get { return Theme.S(38); } }

        public void Clear() { rows.Clear(); Fit(); }
        public void Add(string k, string v) { Add(k, v, Theme.Text); }
        public void Add(string k, string v, Color c)
        {
            rows.Add(new Row { K = k, V = v, C = c });
            Fit();
        }
        /// <summary>
        /// Height is one RowH per row plus S(12), with at least one row's height when the list is
        /// empty. Every Clear and Add calls this, so the control sizes itself.
        /// </summary>
        private void Fit()
        {
            Height = Math.Max(1, rows.Count) * RowH + Theme.S(12);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset keeps the 1 px border inside the control's bounds.
            RectangleF rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath p = Theme.Round(rect, Theme.S(10)))
            {
                using (SolidBrush b = new SolidBrush(Color.White)) g.FillPath(b, p);
                using (Pen pen = new Pen(Theme.Border)) g.DrawPath(pen, p);
            }
            // Rows start at S(6), half the S(12) that Fit adds, which leaves the same margin below
            // the last row.
            int y = Theme.S(6), pad = Theme.S(20);
            int gap = (int)(Width * KeyPart);
            // Antialiasing is switched off after the rounded plate, so the straight dividers are
            // drawn without smoothing.
            g.SmoothingMode = SmoothingMode.None;
            for (int i = 0; i < rows.Count; i++)
            {
                Row r = rows[i];
                // A divider sits on the top edge of every row except the first.
                if (i > 0)
                    using (Pen pen = new Pen(Color.FromArgb(236, 239, 242)))
                        g.DrawLine(pen, pad, y, Width - pad, y);
                // Keys are muted and cut with a trailing ellipsis. Values are bold in their own
                // colour and shortened with a path ellipsis.
                TextRenderer.DrawText(g, r.K, Theme.F(10f), new Rectangle(pad, y, gap - pad, RowH), Theme.Muted,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(g, r.V, Theme.F(10f, true), new Rectangle(gap, y, Width - gap - pad, RowH), r.C,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.PathEllipsis);
                y += RowH;
            }
        }
    }

    /// <summary>Кликабельная карточка варианта.</summary>
    internal class OptionCard : Painted
    {
        /// <summary>
        /// Read on every repaint of the icon, heading and wrapped description.
        /// </summary>
        public string Glyph;
        public string Title;
        public string Desc;
        /// <summary>
        /// Set while the pointer is over the card; it affects drawing only when the card is
        /// enabled.
        /// </summary>
        private bool hover;

        public OptionCard(string glyph, string title, string desc)
        {
            Glyph = glyph; Title = title; Desc = desc;
            Height = Theme.S(92); Cursor = Cursors.Hand;
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// A disabled card drops the hand cursor and repaints in grey.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e)
        {
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            bool en = Enabled;
            using (GraphicsPath p = Theme.Round(rect, Theme.S(10)))
            {
                using (SolidBrush b = new SolidBrush(en ? Color.White : Color.FromArgb(248, 249, 250))) g.FillPath(b, p);
                // The border turns green and slightly thicker only when the card is both enabled
                // and hovered.
                using (Pen pen = new Pen(en && hover ? Theme.Green : Theme.Border, en && hover ? 1.6f : 1f)) g.DrawPath(pen, p);
            }
            // Glyph circle of diameter cs at the left padding, vertically centred.
            int cs = Theme.S(46), pad = Theme.S(18);
            int cy = (Height - cs) / 2;
            using (SolidBrush b = new SolidBrush(en ? Theme.GreenSoft : Color.FromArgb(236, 238, 240))) g.FillEllipse(b, pad, cy, cs, cs);
            TextRenderer.DrawText(g, Glyph, Theme.Glyph(15), new Rectangle(pad, cy, cs, cs),
                en ? Theme.Green : Theme.Muted,
                TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            int tx = pad + cs + Theme.S(16);
            int tw = Width - tx - Theme.S(14);
            Color ct = en ? Theme.Text : Color.FromArgb(150, 156, 164);
            Font f1 = Theme.F(11.5f, true), f2 = Theme.F(9.5f, false);
            int th = TextRenderer.MeasureText(Title, f1).Height;
            int bh = TextRenderer.MeasureText(g, Desc, f2, new Size(tw, 1000), TextFormatFlags.WordBreak).Height;
            // Title and description are centred as one block. The description is measured wrapped
            // to tw, the same width used to draw it.
            int ty = (Height - th - bh) / 2;
            TextRenderer.DrawText(g, Title, f1, new Point(tx - Theme.S(2), ty), ct);
            TextRenderer.DrawText(g, Desc, f2, new Rectangle(tx, ty + th, tw, bh + 4), en ? Theme.Muted : ct,
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>Анимированный бегунок.</summary>
    internal class ActivityBar : Painted
    {
        /// <summary>
        /// Segment centre as a fraction of the width. It cycles from -0.3 to 1.3, so the segment
        /// starts and ends fully outside the bar.
        /// </summary>
        private float pos;
        private readonly Timer t = new Timer();
        public ActivityBar()
        {
            Height = Theme.S(6);
            // Each 25 ms tick adds 0.012, so one sweep over the 1.6 span takes about 134 ticks,
            // roughly 3.3 seconds.
            t.Interval = 25;
            t.Tick += delegate { pos += 0.012f; if (pos > 1.3f) pos = -0.3f; Invalidate(); };
        }
        /// <summary>
        /// Starting or stopping repaints. pos is kept, so a restart resumes where the segment
        /// stopped.
        /// </summary>
        public bool Running { get { return t.Enabled; } set { t.Enabled = value; Invalidate(); } }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF rect = new RectangleF(0, 0, Width - 1, Height - 1);
            using (GraphicsPath p = Theme.Round(rect, Height / 2f))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(226, 231, 235))) g.FillPath(b, p);
            // While stopped, only the grey track is drawn.
            if (!t.Enabled) return;
            float seg = Width * 0.28f;
            // The segment is 28% of the width and centred on pos. At pos -0.3 its right edge is at
            // -0.16 of the width, still off the bar.
            float x = pos * Width - seg / 2;
            RectangleF segment = new RectangleF(x, 0, seg, Height - 1);
            // рисуем только то, что уже попало в видимую полосу
            RectangleF vis = RectangleF.Intersect(segment, rect);
            // Slivers 2 px wide or less are skipped.
            if (vis.Width <= 2) return;
            // The radius is capped by the clipped width, so a narrow piece entering or leaving
            // still gets a rounded shape that fits.
            using (GraphicsPath p = Theme.Round(vis, Math.Min(vis.Width, Height) / 2f))
                using (SolidBrush b = new SolidBrush(Theme.Green)) g.FillPath(b, p);
        }
        /// <summary>Освобождает таймер анимации.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) t.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Переключатель вкл/выкл в стиле iOS.</summary>
    internal class ToggleSwitch : Painted
    {
        private bool on, hover;
        public event EventHandler CheckedChanged;
        public ToggleSwitch() { Size = new Size(Theme.S(44), Theme.S(22)); Cursor = Cursors.Hand; }
        public bool Checked
        {
            get { return on; }
            // Repaints and raises CheckedChanged only on a real change, so assigning the same
            // value is silent. Changes made in code raise the event too.
            set { if (on != value) { on = value; Invalidate(); if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty); } }
        }
        protected override void OnClick(EventArgs e)
        {
            // A disabled switch does not toggle, but base.OnClick still runs.
            if (Enabled) Checked = !Checked;
            base.OnClick(e);
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e)
        {
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
            base.OnEnabledChanged(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF rect = new RectangleF(1, 1, Width - 3, Height - 3);
            // When on, the fill is green, lightened with white through Theme.Mix while hovered.
            // When off, it is white with a grey border.
            Color fill = on ? (hover ? Theme.Mix(Theme.Green, Color.White, 0.10f) : Theme.Green) : Color.White;
            Color border = on ? fill : Color.FromArgb(120, 128, 138);
            // The disabled colours replace both fill and border regardless of hover.
            if (!Enabled)
            {
                fill = on ? Color.FromArgb(170, 205, 185) : Color.FromArgb(245, 246, 247);
                border = Color.FromArgb(200, 205, 210);
            }
            using (GraphicsPath p = Theme.Round(rect, rect.Height / 2f))
            {
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, p);
                using (Pen pen = new Pen(border, 1.2f)) g.DrawPath(pen, p);
            }
            // Knob diameter is the track height minus S(8). It sits S(4) from the left edge when
            // off and from the right edge when on, centred vertically.
            float d = rect.Height - Theme.S(8);
            float x = on ? rect.Right - d - Theme.S(4) : rect.X + Theme.S(4);
            using (SolidBrush b = new SolidBrush(on ? Color.White : Color.FromArgb(90, 98, 108)))
                g.FillEllipse(b, x, rect.Y + (rect.Height - d) / 2f, d, d);
        }
    }

    /// <summary>Строка: слева название и пояснение, справа — контрол.</summary>
    internal class SettingRow : Panel
    {
        public readonly Label Title;
        public readonly Label Sub;
        public readonly Control Ctrl;
        /// <summary>
        /// Read by SettingsCard.Relayout and OnPaint; a change takes effect at the next Relayout.
        /// </summary>
        public bool Hidden;   // если скрыта - SettingsCard её не раскладывает

        public SettingRow(string title, string sub, Control right)
        {
            BackColor = Color.White;
            Title = new Label { Text = title, Font = Theme.F(10.5f), ForeColor = Theme.Text, BackColor = Color.White };
            // A null subtitle becomes empty, which Arrange treats as no subtitle.
            Sub = new Label { Text = sub ?? "", Font = Theme.F(9f), ForeColor = Theme.Muted, BackColor = Color.White };
            Ctrl = right;
            Controls.Add(Title);
            Controls.Add(Sub);
            // The right-hand control is optional; without it the text gets the full inner width.
            if (right != null) Controls.Add(right);
        }

        /// <summary>Меняет пояснение под названием.</summary>
        public void SetSub(string text, Color color)
        {
            Sub.Text = text ?? "";
            Sub.ForeColor = color;
            // New text can change the row height, so the parent card lays out all rows again.
            // Outside a SettingsCard no layout happens here.
            SettingsCard card = Parent as SettingsCard;
            if (card != null) card.Relayout();
        }

        /// <summary>Раскладывает надпись и контрол внутри строки и возвращает её высоту.</summary>
        public int Arrange(int width)
        {
            int pad = Theme.S(20), vpad = Theme.S(13), gap = Theme.S(18);
            int cw = Ctrl != null ? Ctrl.Width : 0;
            // Text width is the width minus both paddings and the control with its gap, but never
            // below S(120). With width 600, padding 20, gap 18 and a 44 px control it is 498.
            int tw = Math.Max(Theme.S(120), width - pad * 2 - (cw > 0 ? cw + gap : 0));
            TextFormatFlags f = TextFormatFlags.WordBreak;
            int th = TextRenderer.MeasureText(Title.Text, Title.Font, new Size(tw, 2000), f).Height;
            int sh = Sub.Text == "" ? 0 : TextRenderer.MeasureText(Sub.Text, Sub.Font, new Size(tw, 2000), f).Height;
            int block = th + (sh > 0 ? Theme.S(2) + sh : 0);
            // The row fits the taller of the text block and the control, plus vertical padding
            // above and below; both are centred inside it.
            int row = Math.Max(block, cw > 0 ? Ctrl.Height : 0) + vpad * 2;
            int top = (row - block) / 2;
            Title.SetBounds(pad, top, tw, th);
            Sub.SetBounds(pad, top + th + Theme.S(2), tw, sh);
            // An empty subtitle is hidden instead of being left as a zero-height label.
            Sub.Visible = sh > 0;
            if (cw > 0) Ctrl.Location = new Point(width - pad - cw, (row - Ctrl.Height) / 2);
            // The row sizes itself and returns its height so the card can place the next row below
            // it.
            Size = new Size(width, row);
            return row;
        }
    }

    /// <summary>Белая карточка с закруглёнными углами и тонкой рамкой.</summary>
    internal class Card : Panel
    {
        public Card()
        {
            // Owner-drawn with double buffering and repaint on resize, so the rounded border is
            // redrawn at each new size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            Padding = new Padding(Theme.S(20));
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Cleared to the colour from Painted.BackOf(Parent), which fills the corners outside
            // the rounded shape.
            g.Clear(Painted.BackOf(Parent));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath p = Theme.Round(rect, Theme.S(10)))
            {
                using (SolidBrush b = new SolidBrush(Color.White)) g.FillPath(b, p);
                using (Pen pen = new Pen(Theme.Border)) g.DrawPath(pen, p);
            }
        }
    }

    /// <summary>Карточка с тонкими разделителями между строками настроек.</summary>
    internal class SettingsCard : Card
    {
        /// <summary>
        /// Blocks re-entry, because setting Height inside Relayout raises OnResize, which calls
        /// Relayout again.
        /// </summary>
        private bool inLayout;
        /// <summary>
        /// Rows in display order. Only rows created through Add are laid out here and get dividers.
        /// </summary>
        private readonly List<SettingRow> rows = new List<SettingRow>();

        /// <summary>
        /// Padding is cleared because Relayout positions the rows itself.
        /// </summary>
        public SettingsCard() { Padding = Padding.Empty; }

        public SettingRow Add(string title, string sub, Control right)
        {
            SettingRow r = new SettingRow(title, sub, right);
            rows.Add(r);
            // Added to Controls before Relayout so the row's Parent is this card, which SetSub
            // relies on.
            Controls.Add(r);
            Relayout();
            return r;
        }

        public void Relayout()
        {
            // Returns while the card is narrower than 50 px, so rows are not arranged against a
            // tiny width. OnResize runs it again once the width grows.
            if (inLayout || Width < 50) return;
            inLayout = true;
            int top = Theme.S(3);
            foreach (SettingRow r in rows)
            {
                r.Visible = !r.Hidden;
                if (r.Hidden) continue;
                // Rows sit 1 px in from each side, inside the border. Each is followed by a 1 px
                // gap where OnPaint draws the divider.
                r.Location = new Point(1, top);
                top += r.Arrange(Width - 2) + 1;
            }
            // Height is the stacked rows plus S(3) at the top and S(3) at the bottom.
            Height = top + Theme.S(3);
            inLayout = false;
            Invalidate();
        }
        protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Paints the card background and border first, so the dividers are drawn over them.
            base.OnPaint(e);
            using (Pen p = new Pen(Color.FromArgb(236, 239, 242)))
            {
                bool first = true;
                foreach (SettingRow r in rows)
                {
                    if (r.Hidden) continue;
                    // Dividers go in the 1 px gap above each visible row after the first, indented
                    // S(20) on both sides to match the row padding.
                    if (!first) e.Graphics.DrawLine(p, Theme.S(20), r.Top - 1, Width - Theme.S(20), r.Top - 1);
                    first = false;
                }
            }
        }
    }
}
