/*
 * Draws translucent glass surfaces onto a GDI+ Graphics: rounded panels, elliptical discs, and
 * toolbar buttons built on panels. Nothing is drawn while Enabled is false. Panel and Disc compute
 * shaded, dithered straight-alpha BGRA pixels into a 32bpp bitmap, which is cached by a string
 * key. Each draw then clips to the shape, blits the bitmap, restores the caller's clip and
 * optionally strokes a white rim. The cache is shared static state, freed by Dispose, which Cached
 * also calls when the cache grows past 40 entries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace XMoni
{
    /// <summary>
    /// One switch (GlassEffect.Enabled) turns off every glass surface.
    /// </summary>
    internal static class GlassEffect
    {
        /// <summary>
        /// Checked first by Panel, Disc and Button; it starts false, so nothing is drawn until it
        /// is set.
        /// </summary>
        public static bool Enabled = false;

        /// <summary>
        /// Ordered-dither thresholds indexed by (y &amp; 7, x &amp; 7) and mapped to v/64 - 0.5, so
        /// 0 gives -0.5 and 63 gives about 0.48. Adding this offset before rounding breaks smooth
        /// gradients into a fine pattern instead of visible bands.
        /// </summary>
        private static readonly int[,] Bayer = {
            { 0, 32,  8, 40,  2, 34, 10, 42},
            {48, 16, 56, 24, 50, 18, 58, 26},
            {12, 44,  4, 36, 14, 46,  6, 38},
            {60, 28, 52, 20, 62, 30, 54, 22},
            { 3, 35, 11, 43,  1, 33,  9, 41},
            {51, 19, 59, 27, 49, 17, 57, 25},
            {15, 47,  7, 39, 13, 45,  5, 37},
            {63, 31, 55, 23, 61, 29, 53, 21},
        };

        // Bitmaps are keyed by size, tint and alpha, so each is built once and reused.
        private static readonly Dictionary<string, Bitmap> _cache = new Dictionary<string, Bitmap>();

        /// <summary>
        /// Any Bitmap handed out earlier is disposed here, so callers must not hold cached bitmaps
        /// across a call. Exceptions from individual disposals are swallowed so that every entry is
        /// still cleared.
        /// </summary>
        public static void Dispose()
        {
            foreach (Bitmap b in _cache.Values)
            {
                try { b.Dispose(); } catch { }
            }
            _cache.Clear();
        }

        private static byte ClampToByte(float v)
        {
            // Math.Round rounds halves to even (2.5 gives 2), then the result is clamped: -0.3
            // gives 0 and 300 gives 255.
            int q = (int)Math.Round(v);
            return (byte)(q < 0 ? 0 : q > 255 ? 255 : q);
        }

        private static Bitmap BuildPanel(int w, int h, Color tint, int alpha, bool sheen)
        {
            // Four bytes per pixel with rows packed back to back, which ToBitmap copies as-is.
            var px = new byte[w * h * 4];
            // The highlight covers the top 55% of rows, at least 8: h=40 gives 22, and h=10 gives
            // 8.
            int band = sheen ? Math.Max(8, (int)(h * 0.55f)) : 0;
            // The darkened bottom strip is h/14 rows, at least 4: h=40 gives 4.
            int low = Math.Max(4, h / 14);
            for (int y = 0; y < h; y++)
            {
                // f runs from 0 at the top row to 1 at the bottom; the h <= 1 test avoids dividing
                // by zero.
                float f = h <= 1 ? 0f : (float)y / (h - 1);
                float shade = 1.045f - 0.08f * f;
                // The top is slightly brighter and more opaque: alpha 100 gives 102 at the top and
                // 98 at the bottom.
                float a = alpha * (1.02f - 0.04f * f);
                float R = tint.R * shade, G = tint.G * shade, B = tint.B * shade;
                if (band > 0 && y < band)
                {
                    // White weight starts near 0.063 at row 0 and falls linearly to 0 at row band.
                    float k = 0.0627451f * (1f - (float)y / band);
                    // Source-over blend of white at weight k over the row colour at opacity oa.
                    // fin is the combined alpha, and dividing by it returns straight colour. With
                    // alpha 0, fin equals k and R becomes 255, giving pure white at low opacity.
                    // The fin guard keeps the colour unchanged when both layers are transparent.
                    float oa = a / 255f, fin = k + oa * (1 - k);
                    if (fin > 0.0001f)
                    {
                        R = (255f * k + R * oa * (1 - k)) / fin;
                        G = (255f * k + G * oa * (1 - k)) / fin;
                        B = (255f * k + B * oa * (1 - k)) / fin;
                    }
                    a = fin * 255f;
                }
                if (y >= h - low)
                {
                    // The same blend, using a dark blue-grey whose weight grows from 0 at row
                    // h-low to just under 0.035 at the last row.
                    float k = 0.03529412f * ((y - (h - low)) / (float)low);
                    float oa = a / 255f, fin = k + oa * (1 - k);
                    if (fin > 0.0001f)
                    {
                        R = (20f * k + R * oa * (1 - k)) / fin;
                        G = (30f * k + G * oa * (1 - k)) / fin;
                        B = (55f * k + B * oa * (1 - k)) / fin;
                    }
                    a = fin * 255f;
                }
                int row = y * w * 4;
                for (int x = 0; x < w; x++)
                {
                    // The same dither offset goes into all four channels, alpha included.
                    float dn = Bayer[y & 7, x & 7] / 64f - 0.5f;
                    int o = row + x * 4;
                    // Format32bppArgb stores each pixel in memory as blue, green, red, alpha.
                    px[o] = ClampToByte(B + dn);
                    px[o + 1] = ClampToByte(G + dn);
                    px[o + 2] = ClampToByte(R + dn);
                    px[o + 3] = ClampToByte(a + dn);
                }
            }
            return ToBitmap(px, w, h);
        }

        private static Bitmap BuildDisc(int n, Color tint, int alpha)
        {
            var px = new byte[n * n * 4];
            // The light centre sits up and left of the middle. For n=100 it is (42,35), with
            // rr=72. The corner (99,99) lies about 85.7 away, giving f≈1.19, which is clamped to
            // 1.
            float cx = n * 0.42f, cy = n * 0.35f, rr = n * 0.72f;
            for (int y = 0; y < n; y++)
            {
                int row = y * n * 4;
                for (int x = 0; x < n; x++)
                {
                    float dx = x - cx, dy = y - cy;
                    float f = (float)Math.Sqrt(dx * dx + dy * dy) / rr;
                    if (f > 1f) f = 1f;
                    float shade = 1.03f - 0.06f * f;
                    // At the centre, alpha 255 gives 280.5, which ClampToByte caps at 255.
                    float a = alpha * (1.1f - 0.22f * f);
                    float dn = Bayer[y & 7, x & 7] / 64f - 0.5f;
                    int o = row + x * 4;
                    px[o] = ClampToByte(tint.B * shade + dn);
                    px[o + 1] = ClampToByte(tint.G * shade + dn);
                    px[o + 2] = ClampToByte(tint.R * shade + dn);
                    px[o + 3] = ClampToByte(a + dn);
                }
            }
            return ToBitmap(px, n, n);
        }

        private static Bitmap ToBitmap(byte[] px, int w, int h)
        {
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                // One bulk copy assumes a stride of exactly w*4, which holds for 32bpp rows.
                Marshal.Copy(px, 0, bd.Scan0, px.Length);
            }
            finally
            {
                // Unlocking in finally keeps the bitmap usable if the copy throws.
                bmp.UnlockBits(bd);
            }
            return bmp;
        }

        private static Bitmap Cached(string key, Func<Bitmap> build)
        {
            Bitmap b;
            if (_cache.TryGetValue(key, out b)) return b;
            // When a miss arrives with more than 40 entries, the whole cache is flushed rather
            // than one entry evicted, so it holds at most 41.
            if (_cache.Count > 40) Dispose();
            b = build();
            _cache[key] = b;
            return b;
        }

        /// <summary>Rounded rectangle path; empty at zero width or height, a plain rectangle when the radius is tiny.</summary>
        public static GraphicsPath RoundedPath(RectangleF r, float radius)
        {
            var p = new GraphicsPath();
            if (r.Width <= 0f || r.Height <= 0f) return p;
            // AddArc takes the diameter, so the radius is doubled and capped at the shorter side.
            // For 100x20, radius 6 gives 12, and radius 20 gives 20, producing semicircular ends.
            float rad = Math.Max(0f, Math.Min(radius * 2f, Math.Min(r.Width, r.Height)));
            if (rad <= 0.5f)
            {
                p.AddRectangle(r);
                p.CloseFigure();
                return p;
            }
            // Corners are added clockwise from the top-left; GraphicsPath joins consecutive arcs
            // with straight edges, and CloseFigure adds the left side.
            p.AddArc(r.X, r.Y, rad, rad, 180f, 90f);
            p.AddArc(r.Right - rad, r.Y, rad, rad, 270f, 90f);
            p.AddArc(r.Right - rad, r.Bottom - rad, rad, rad, 0f, 90f);
            p.AddArc(r.X, r.Bottom - rad, rad, rad, 90f, 90f);
            p.CloseFigure();
            return p;
        }

        /// <summary>Glass panel: translucent fill with a subtle light highlight on it.</summary>
        public static void Panel(Graphics g, Rectangle r, int radius, Color tint, int alpha, bool sheen = true, bool rim = true)
        {
            if (!Enabled || r.Width < 3 || r.Height < 3) return;
            // Clamping happens before the key is built, so out-of-range alphas share a single
            // bitmap.
            if (alpha > 255) alpha = 255;
            if (alpha < 0) alpha = 0;
            // The key omits position, so one bitmap serves every panel of the same size and look;
            // the "p|" and "d|" prefixes keep panel and disc keys apart.
            Bitmap bmp = Cached("p|" + r.Width + "x" + r.Height + "|" + tint.ToArgb() + "|" + alpha + "|" + (sheen ? 1 : 0),
                () => BuildPanel(r.Width, r.Height, tint, alpha, sheen));
            using (GraphicsPath path = RoundedPath(r, radius))
            {
                // Intersecting with the existing clip respects the caller's clip; the saved copy
                // is restored and then disposed.
                Region oldClip = g.Clip;
                g.SetClip(path, CombineMode.Intersect);
                try
                {
                    g.DrawImageUnscaled(bmp, r.X, r.Y);
                }
                finally
                {
                    g.Clip = oldClip;
                    if (oldClip != null) oldClip.Dispose();
                }
                if (rim)
                {
                    // A half-pixel inset puts the 1px pen on pixel centres inside r; the gradient
                    // fades from alpha 128 at the top to 36 at the bottom.
                    RectangleF rf = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 1f);
                    using (GraphicsPath rimPath = RoundedPath(rf, Math.Max(0f, radius - 0.5f)))
                    using (LinearGradientBrush rb = new LinearGradientBrush(
                        new Rectangle(r.X, r.Y, Math.Max(1, r.Width), Math.Max(1, r.Height)),
                        Color.FromArgb(128, 255, 255, 255),
                        Color.FromArgb(36, 255, 255, 255),
                        LinearGradientMode.Vertical))
                    using (Pen rimPen = new Pen(rb, 1f))
                    {
                        g.DrawPath(rimPen, rimPath);
                    }
                }
            }
        }

        /// <summary>Round glass patch: a radial gradient of the tint inside an ellipse.</summary>
        public static void Disc(Graphics g, RectangleF r, Color tint, int alpha, bool rim = true)
        {
            if (!Enabled || r.Width < 6f || r.Height < 6f) return;
            if (alpha > 255) alpha = 255;
            if (alpha < 0) alpha = 0;
            // A square bitmap on the larger side is stretched into r by DrawImage: 30x20 gives
            // n=30.
            int n = Math.Max(8, (int)Math.Round(Math.Max(r.Width, r.Height)));
            Bitmap bmp = Cached("d|" + n + "|" + tint.ToArgb() + "|" + alpha, () => BuildDisc(n, tint, alpha));
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddEllipse(r);
                Region oldClip = g.Clip;
                g.SetClip(path, CombineMode.Intersect);
                try
                {
                    g.DrawImage(bmp, r, new RectangleF(0, 0, n, n), GraphicsUnit.Pixel);
                }
                finally
                {
                    g.Clip = oldClip;
                    if (oldClip != null) oldClip.Dispose();
                }
                if (rim)
                {
                    RectangleF rf = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 1f);
                    using (Pen rimPen = new Pen(Color.FromArgb(64, 255, 255, 255), 1f))
                    {
                        g.DrawEllipse(rimPen, rf);
                    }
                }
            }
        }

        /// <summary>Toolbar button: glass panel plus a light fill and ring on the active one.</summary>
        public static void Button(Graphics g, Rectangle r, Color tint, int alpha, bool active = false)
        {
            if (!Enabled) return;
            // The radius is a third of the shorter side, at least 3: 24x24 gives 8.
            int rad = Math.Max(3, Math.Min(r.Width, r.Height) / 3);
            // Buttons get no sheen but keep the rim; the Enabled check above also keeps the active
            // overlay from drawing when glass is off.
            Panel(g, r, rad, tint, alpha, false);
            if (!active) return;
            // The active state adds a white fill at alpha 44 and a ring at alpha 190, inset 1px
            // inside the panel.
            using (GraphicsPath path = RoundedPath(new RectangleF(r.X + 1f, r.Y + 1f, r.Width - 2f, r.Height - 2f), Math.Max(1f, rad - 1f)))
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(44, 255, 255, 255)))
            {
                g.FillPath(brush, path);
                using (Pen pen = new Pen(Color.FromArgb(190, 255, 255, 255), 1.2f))
                {
                    g.DrawPath(pen, path);
                }
            }
        }
    }
}
