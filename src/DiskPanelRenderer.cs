/*
 * Draws a rounded glass panel whose inner width is split into equal columns, one per physical
 * disk. Each column shows the model name, then a usage line and a proportional bar for each drive.
 * Update stores the disk array, and SetFonts takes ownership of the fonts. Draw paints only the
 * background until there are disks and fonts.
 */
using System;
using System.Drawing;

namespace XMoni
{
    /// <summary>硬盘面板：每块物理盘一列，列出分区用量与用量条</summary>
    internal class DiskPanelRenderer : IDisposable
    {
        private HardwareMonitor.PhysicalDiskInfo[] _disks = new HardwareMonitor.PhysicalDiskInfo[0];
        private Font _titleFont, _driveFont;

        public Color BgColor = Color.FromArgb(30, 34, 46);
        public Color HighlightColor = Color.FromArgb(0, 170, 255);
        public Color TextColor = Color.White;

        /// <summary>
        /// The renderer owns the fonts it is given: the previous pair is disposed first, so callers
        /// must not dispose fonts after passing them in. Passing nulls, as Dispose does, just
        /// releases them.
        /// </summary>
        public void SetFonts(Font titleFont, Font driveFont)
        {
            _titleFont?.Dispose();
            _driveFont?.Dispose();
            _titleFont = titleFont;
            _driveFont = driveFont;
        }

        /// <summary>
        /// A null array becomes an empty one, so Draw's Length check never meets null.
        /// </summary>
        public void Update(HardwareMonitor.PhysicalDiskInfo[] disks) => _disks = disks ?? new HardwareMonitor.PhysicalDiskInfo[0];

        public void Draw(Graphics g, Rectangle r)
        {
            if (r.Width < 4 || r.Height < 4) return;
            using (var bg = new SolidBrush(BgColor))
                g.FillRoundedRectangle(bg, r, 10);
            GlassEffect.Panel(g, r, 10, BgColor, 120);
            // Only the title font is checked; the drive font is assumed to be set with it, since
            // SetFonts always sets both.
            if (_disks.Length == 0 || _titleFont == null) return;

            // After an 8px left inset the width is shared equally. For example, a panel 408px wide
            // with 2 disks gives colW 200, and each column draws 188px wide, leaving a 12px gap.
            float colW = (r.Width - 8f) / _disks.Length;
            // The bar is a third of the drive line's height but never thinner than 4px.
            float titleH = _titleFont.GetHeight(g), lineH = _driveFont.GetHeight(g), barH = Math.Max(4f, lineH / 3f);
            using (var textBrush = new SolidBrush(TextColor))
            using (var trackBrush = new SolidBrush(Color.FromArgb(50, TextColor)))
            using (var barBrush = new SolidBrush(HighlightColor))
                for (int i = 0; i < _disks.Length; i++)
                {
                    float x = r.X + 8 + i * colW, w = colW - 12, y = r.Y + 6;
                    g.DrawString(_disks[i].Model, _titleFont, textBrush, new RectangleF(x, y, w, titleH));
                    y += titleH + 4;
                    foreach (var d in _disks[i].Drives)
                    {
                        // A zero total gives 0% instead of dividing by zero. For example, 120 used
                        // of 480 GB gives 25.
                        float pct = d.TotalGB > 0 ? d.UsedGB / d.TotalGB * 100f : 0;
                        g.DrawString($"{d.Letter}: {d.UsedGB:F1}/{d.TotalGB:F0} GB ({pct:F0}%)", _driveFont, textBrush, new RectangleF(x, y, w, lineH));
                        y += lineH + 1;
                        g.FillRectangle(trackBrush, x, y, w, barH);
                        // The fill is capped at the full track width even if the used size exceeds
                        // the total.
                        g.FillRectangle(barBrush, x, y, w * Math.Min(1f, pct / 100f), barH);
                        y += barH + 4;
                    }
                }
        }

        public void Dispose() => SetFonts(null, null);
    }
}
