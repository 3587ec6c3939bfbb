/*
 * Keeps two rolling series of at most capacity values, a primary one and a secondary one drawn
 * fainter behind it. Both are drawn as line charts in a tinted rounded box below a title and a
 * value line. Each add appends at the right end and drops the oldest value once the capacity is
 * exceeded. The vertical scale is FixedMax, or the largest value across both series with a floor
 * of 1. Fonts are cached scaled copies made through GaugeRenderer.Scaled, so TitleFont and
 * ValueFont must be set before Draw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace XMoni
{
    /// <summary>历史曲线：保留最近 capacity 个值，null/负值为断点</summary>
    internal class SparklineRenderer : IDisposable
    {
        private readonly string _title, _unit;
        private readonly int _capacity;
        private readonly List<float?> _values = new List<float?>(), _values2 = new List<float?>();
        private Font _scaledTitleFont, _scaledValueFont;

        public Color LineColor = Color.DeepSkyBlue;
        public Color TextColor = Color.White;
        /// <summary>
        /// When this is null the scale follows the data; when set, larger values are flattened at
        /// the top.
        /// </summary>
        public float? FixedMax;
        public float TitleMultiplier = 1f;
        public Font TitleFont, ValueFont;
        public float ScaleFactor = 1f;
        /// <summary>
        /// CustomValueText replaces the default latest-value text. PowerText, when set, is drawn
        /// right-aligned on the same line.
        /// </summary>
        public string CustomValueText, PowerText;

        public SparklineRenderer(string title, string unit, int capacity)
        {
            _title = title;
            _unit = unit;
            _capacity = capacity;
        }

        public void AddValue(float? value) => Add(_values, value);
        public void AddValue2(float? value) => Add(_values2, value);

        private void Add(List<float?> series, float? value)
        {
            // A lifted comparison with null is false, so null stays null. Negative values and NaN
            // also fail the test and become gaps, for example −1 becomes null.
            series.Add(value >= 0 ? value : null);
            if (series.Count > _capacity) series.RemoveAt(0);
        }

        public void InvalidateFontCache()
        {
            _scaledTitleFont?.Dispose(); _scaledTitleFont = null;
            _scaledValueFont?.Dispose(); _scaledValueFont = null;
        }

        public void Draw(Graphics g, Rectangle r)
        {
            var titleFont = GaugeRenderer.Scaled(ref _scaledTitleFont, TitleFont, TitleFont.Size * ScaleFactor * TitleMultiplier);
            var valueFont = GaugeRenderer.Scaled(ref _scaledValueFont, ValueFont, ValueFont.Size * ScaleFactor);
            using (var bg = new SolidBrush(Color.FromArgb(24, LineColor)))
                g.FillRoundedRectangle(bg, r, 6);

            float titleH = titleFont.GetHeight(g), valueH = valueFont.GetHeight(g);
            // An empty list, or a gap as the latest value, gives null, which shows as "-- " plus
            // the unit.
            var last = _values.LastOrDefault();
            string text = CustomValueText ?? (last.HasValue ? $"{last.Value:F0} {_unit}" : "-- " + _unit);
            using (var textBrush = new SolidBrush(TextColor))
            using (var right = new StringFormat { Alignment = StringAlignment.Far })
            {
                g.DrawString(_title, titleFont, textBrush, new RectangleF(r.X + 4, r.Y + 2, r.Width - 8, titleH));
                g.DrawString(text, valueFont, textBrush, new RectangleF(r.X + 4, r.Y + 2 + titleH, r.Width - 8, valueH));
                if (PowerText != null)
                    g.DrawString(PowerText, valueFont, textBrush, new RectangleF(r.X + 4, r.Y + 2 + titleH, r.Width - 8, valueH), right);
            }

            // The plot takes whatever is left below the title and value lines, inset by 4px.
            var plot = new RectangleF(r.X + 4, r.Y + 4 + titleH + valueH, r.Width - 8, r.Bottom - 4 - (r.Y + 4 + titleH + valueH));
            // At least two slots are needed, because DrawSeries spaces points by capacity − 1.
            if (plot.Height < 4 || _capacity < 2) return;
            // Max over nullable floats skips nulls and returns null when there are no values,
            // which becomes 0 and then the floor of 1. For example, peaks of 0.3 give a top of 1,
            // and a peak of 250 gives 250.
            float top = FixedMax ?? Math.Max(1f, _values.Concat(_values2).Max() ?? 0f);
            // The secondary series is drawn first so the primary line lies on top of it.
            DrawSeries(g, _values2, Color.FromArgb(90, LineColor), plot, top);
            DrawSeries(g, _values, LineColor, plot, top);
        }

        // 新值在右端；断点把曲线分成多段
        private void DrawSeries(Graphics g, List<float?> series, Color color, RectangleF plot, float top)
        {
            // The spacing makes a full buffer span the plot width exactly, with the newest point
            // at the right edge. For example, width 118 and capacity 60 give step 2, and with 10
            // values the first sits 18px left of the right edge.
            float step = plot.Width / (_capacity - 1);
            var run = new List<PointF>();
            using (var pen = new Pen(color, 1.5f))
                for (int i = 0; i <= series.Count; i++)
                {
                    if (i < series.Count && series[i].HasValue)
                    {
                        float v = Math.Min(1f, series[i].Value / top);
                        run.Add(new PointF(plot.Right - (series.Count - 1 - i) * step, plot.Bottom - v * plot.Height));
                        continue;
                    }
                    // A run of a single point is dropped, because DrawLines needs at least two
                    // points.
                    if (run.Count > 1) g.DrawLines(pen, run.ToArray());
                    run.Clear();
                }
        }

        public void Dispose() => InvalidateFontCache();
    }
}
