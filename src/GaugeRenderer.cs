/*
 * Draws a circular gauge: a centered title, a glass disc, a 270° background track starting at 135°
 * (lower left), and a value arc from the same start whose sweep is the value's share of the
 * min–max range, plus value and unit text. Values set through SetValue or SetFormattedValue only
 * appear on the next Draw. The arc switches to WarnColor once the value reaches WarnThreshold.
 * Fonts are scaled copies of TitleFont and ValueFont, cached until the size changes or
 * InvalidateFontCache runs; SparklineRenderer reuses the same Scaled helper.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace XMoni
{
    /// <summary>圆形仪表：底环 + 数值弧 + 标题/数值文字</summary>
    internal class GaugeRenderer : IDisposable
    {
        public static readonly Color WarnColor = Color.FromArgb(255, 60, 60);

        private readonly string _title;
        private readonly float _min, _max;
        private float _value;
        private string _valueText = "0";
        private Font _scaledTitleFont, _scaledValueFont;

        public Color GaugeColor = Color.DeepSkyBlue;
        public Color BgColor = Color.FromArgb(55, 60, 75);
        public Color TextColor = Color.White;
        public bool GlowEnabled;
        /// <summary>
        /// Null disables the warning color entirely.
        /// </summary>
        public float? WarnThreshold;
        /// <summary>
        /// Both must be set before Draw. Only the scaled copies are disposed here, never these
        /// source fonts.
        /// </summary>
        public Font TitleFont, ValueFont;
        public float ScaleFactor = 1f;
        public string Unit;

        public GaugeRenderer(string title, string unit, float min, float max)
        {
            _title = title;
            Unit = unit;
            _min = min;
            _max = max;
        }

        /// <summary>
        /// The text uses zero decimals in the current culture, so 57.6 shows as "58".
        /// </summary>
        public void SetValue(float value) => SetFormattedValue(value, value.ToString("F0"));

        public void SetFormattedValue(float value, string text)
        {
            _value = value;
            _valueText = text;
        }

        /// <summary>
        /// Call this after swapping TitleFont or ValueFont, because Scaled only compares sizes and
        /// would keep a font with the old family or style.
        /// </summary>
        public void InvalidateFontCache()
        {
            _scaledTitleFont?.Dispose(); _scaledTitleFont = null;
            _scaledValueFont?.Dispose(); _scaledValueFont = null;
        }

        /// <summary>按 size 缓存字体副本，尺寸变化时重建</summary>
        internal static Font Scaled(ref Font cached, Font source, float size)
        {
            // The cache is rebuilt only when it is empty or its size differs by more than 0.01pt.
            // The new size is clamped to at least 1pt, and the cache is passed by ref so each
            // renderer keeps and disposes its own copy.
            if (cached == null || Math.Abs(cached.Size - size) > 0.01f)
            {
                cached?.Dispose();
                cached = new Font(source.FontFamily, Math.Max(1f, size), source.Style);
            }
            return cached;
        }

        public void Draw(Graphics g, Rectangle r)
        {
            var titleFont = Scaled(ref _scaledTitleFont, TitleFont, TitleFont.Size * ScaleFactor);
            var valueFont = Scaled(ref _scaledValueFont, ValueFont, ValueFont.Size * ScaleFactor);
            float titleH = titleFont.GetHeight(g);
            using (var textBrush = new SolidBrush(TextColor))
            using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.DrawString(_title, titleFont, textBrush, new RectangleF(r.X, r.Y, r.Width, titleH), center);

                // The ring is 8% of the shorter side, but at least 3px thick. For example, a
                // 200×240 area with a 20px title gives thick 16 and d = min(200, 220) − 32 = 168.
                float thick = Math.Max(3f, Math.Min(r.Width, r.Height) * 0.08f);
                float d = Math.Min(r.Width, r.Height - titleH) - thick * 2;
                // When there is too little room, only the title is drawn.
                if (d < 10f) return;
                // The dial is centered horizontally and vertically within the space below the
                // title.
                var dial = new RectangleF(r.X + (r.Width - d) / 2f, r.Y + titleH + (r.Height - titleH - d) / 2f, d, d);
                GlassEffect.Disc(g, dial, BgColor, 60);

                // The share is clamped to 0..1, and an empty or inverted range yields 0. For
                // example, min 0, max 100 and value 40 give 0.4, a sweep of 108°.
                float share = _max > _min ? Math.Max(0f, Math.Min(1f, (_value - _min) / (_max - _min))) : 0f;
                var color = WarnThreshold.HasValue && _value >= WarnThreshold.Value ? WarnColor : GaugeColor;
                using (var track = new Pen(BgColor, thick) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(track, dial, 135f, 270f);
                if (share > 0f)
                {
                    // The glow is a translucent pen 2.2 times as thick, drawn under the arc so the
                    // solid arc stays crisp on top.
                    if (GlowEnabled)
                        using (var glow = new Pen(Color.FromArgb(70, color), thick * 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                            g.DrawArc(glow, dial, 135f, 270f * share);
                    using (var arc = new Pen(color, thick) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawArc(arc, dial, 135f, 270f * share);
                }

                float valueH = valueFont.GetHeight(g);
                // The value text is centered vertically in the dial, and the unit sits just below
                // it in the title font.
                g.DrawString(_valueText, valueFont, textBrush, new RectangleF(dial.X, dial.Y + (d - valueH) / 2f, d, valueH), center);
                g.DrawString(Unit, titleFont, textBrush, new RectangleF(dial.X, dial.Y + (d + valueH) / 2f, d, titleH), center);
            }
        }

        public void Dispose() => InvalidateFontCache();
    }
}
