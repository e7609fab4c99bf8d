/*
 * Draws a shield with a white mark in code and packs it into icon data. DrawShield fills a shield
 * outline in the given colour and strokes or fills one of four marks on any Graphics. IcoBytes
 * renders the shield into a 32-bit ARGB bitmap and writes a single-image .ico by hand: the
 * directory header, one entry, a BITMAPINFOHEADER, the colour rows and then a 1-bit transparency
 * mask. MakeIcon wraps those bytes in an Icon, and SaveIco writes a 48-pixel version to disk.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Vallalin
{
    /// <summary>
    /// The brand shield, drawn in code so that the EXE stays one file: window, tray and dialog
    /// icons, and the .ico of the uninstall shortcut.
    /// </summary>
    internal static class Icons
    {
        /// <summary>Щит с меткой: 0 галочка, 1 восклицательный знак, 2 точка, 3 крестик.</summary>
        public static void DrawShield(Graphics g, RectangleF r, Color c, int variant)
        {
            // The caller's smoothing mode is saved here and restored at the end, so callers
            // drawing other things afterwards keep their own setting.
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float x = r.X, y = r.Y, w = r.Width, h = r.Height;
            using (GraphicsPath p = new GraphicsPath())
            {
                // The outline starts at the top centre, runs straight to the right shoulder at 16%
                // height, then two Béziers go down to the bottom tip and back up to the left
                // shoulder; CloseFigure joins the left shoulder back to the top.
                p.AddLine(x + w * 0.5f, y, x + w * 0.92f, y + h * 0.16f);
                p.AddBezier(x + w * 0.92f, y + h * 0.16f, x + w * 0.92f, y + h * 0.62f, x + w * 0.78f, y + h * 0.84f, x + w * 0.5f, y + h);
                p.AddBezier(x + w * 0.5f, y + h, x + w * 0.22f, y + h * 0.84f, x + w * 0.08f, y + h * 0.62f, x + w * 0.08f, y + h * 0.16f);
                p.CloseFigure();
                using (SolidBrush b = new SolidBrush(c)) g.FillPath(b, p);
            }
            // The stroke is a tenth of the width but never below 1.5 pixels; for a 14-pixel-wide
            // shield, 1.4 becomes 1.5, which keeps the mark visible at 16 pixels.
            using (Pen pen = new Pen(Color.White, Math.Max(1.5f, w * 0.1f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (SolidBrush white = new SolidBrush(Color.White))
            {
                // Any variant other than 0, 1 or 2, including negative values, falls through to
                // the cross.
                if (variant == 0)
                    g.DrawLines(pen, new[] { new PointF(x + w * 0.31f, y + h * 0.5f), new PointF(x + w * 0.45f, y + h * 0.64f), new PointF(x + w * 0.7f, y + h * 0.36f) });
                else if (variant == 1)
                {
                    g.DrawLine(pen, x + w * 0.5f, y + h * 0.26f, x + w * 0.5f, y + h * 0.55f);
                    float d = w * 0.13f;
                    g.FillEllipse(white, x + w * 0.5f - d / 2, y + h * 0.68f, d, d);
                }
                else if (variant == 2)
                {
                    float d = w * 0.22f;
                    g.FillEllipse(white, x + w * 0.5f - d / 2, y + h * 0.46f - d / 2, d, d);
                }
                else
                {
                    g.DrawLine(pen, x + w * 0.34f, y + h * 0.32f, x + w * 0.66f, y + h * 0.64f);
                    g.DrawLine(pen, x + w * 0.66f, y + h * 0.32f, x + w * 0.34f, y + h * 0.64f);
                }
            }
            g.SmoothingMode = old;
        }

        public static Icon MakeIcon(int size, Color c, int variant)
        {
            return new Icon(new MemoryStream(IcoBytes(size, c, variant)), size, size);
        }

        public static void SaveIco(string path, Color c, int variant)
        {
            File.WriteAllBytes(path, IcoBytes(48, c, variant));
        }

        /// <summary>Файл .ico с одним 32-битным изображением (BMP внутри, как его читает любая Windows).</summary>
        private static byte[] IcoBytes(int size, Color c, int variant)
        {
            // Sizes are clamped to 16..256, so 8 becomes 16 and 300 becomes 256, which is the
            // largest size a directory entry can express.
            size = Math.Max(16, Math.Min(256, size));
            using (Bitmap bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    // The margin is a sixteenth of the size; at 48 it is 3, giving the rectangle
                    // (3, 1.5, 42, 45) with a transparent border around the shield.
                    float m = size / 16f;
                    DrawShield(g, new RectangleF(m, m * 0.5f, size - 2 * m, size - m), c, variant);
                }
                // Each mask row is padded to a multiple of 4 bytes: size 48 gives (79/32)*4 = 8
                // bytes, and size 16 gives 4.
                int maskRow = ((size + 31) / 32) * 4;
                // This is the header plus the colour data plus the mask; at 48 it is 40 + 9216 +
                // 384 = 9640 bytes.
                int imageSize = 40 + size * size * 4 + maskRow * size;
                MemoryStream ms = new MemoryStream();
                BinaryWriter w = new BinaryWriter(ms);
                // ICONDIR and its one entry; a size of 256 is written as 0.
                w.Write((short)0); w.Write((short)1); w.Write((short)1);
                // The width and height bytes are taken modulo 256, so 256 is written as 0.
                w.Write((byte)(size % 256)); w.Write((byte)(size % 256)); w.Write((byte)0); w.Write((byte)0);
                // One plane, 32 bits per pixel, the byte count and an offset of 22, which is the
                // 6-byte header plus the 16-byte entry.
                w.Write((short)1); w.Write((short)32); w.Write(imageSize); w.Write(6 + 16);
                // BITMAPINFOHEADER: the height counts the colour rows and the mask rows.
                w.Write(40); w.Write(size); w.Write(size * 2); w.Write((short)1); w.Write((short)32);
                // No compression; the image-size field counts only the colour bytes.
                w.Write(0); w.Write(size * size * 4); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                // Rows go bottom-up, as a DIB stores them, with each pixel in B, G, R, A byte
                // order.
                for (int row = size - 1; row >= 0; row--)
                    for (int col = 0; col < size; col++)
                    {
                        Color p = bmp.GetPixel(col, row);
                        w.Write(p.B); w.Write(p.G); w.Write(p.R); w.Write(p.A);
                    }
                // A mask bit is set only for fully transparent pixels, with the leftmost pixel in
                // the high bit; column 9 sets 0x40 in byte 1.
                for (int row = size - 1; row >= 0; row--)
                {
                    byte[] bits = new byte[maskRow];
                    for (int col = 0; col < size; col++)
                        if (bmp.GetPixel(col, row).A == 0) bits[col / 8] |= (byte)(0x80 >> (col % 8));
                    w.Write(bits);
                }
                w.Flush();
                return ms.ToArray();
            }
        }
    }
}
