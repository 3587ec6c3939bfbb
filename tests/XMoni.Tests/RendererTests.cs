/*
 * Renders dashboard pieces into bitmaps and judges the result by counting pixels close to a given
 * colour with Ui.CountColor. One test draws a full MainForm frame from a one-line sensor file,
 * reaching the private RedrawFrame method and the _renderBmp field by reflection. The other tests
 * draw a single gauge, sparkline, disk panel or glass panel into a 200 by 200 bitmap through Draw.
 * Shared state, namely the settings file, XMONI_SENSORS and GlassEffect.Enabled, is put back in
 * finally blocks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using Xunit;

namespace XMoni.Tests
{
    public class RendererTests
    {
        /// <summary>
        /// One 8-point font handed to each renderer for both its title and value text.
        /// </summary>
        private static readonly Font Small = new Font(FontFamily.GenericSansSerif, 8f);

        [Fact]
        public void MainFormFrameHoldsTheTiles()
        {
            File.Delete(Ui.SettingsPath);
            string sensors = Ui.WriteSensors("GpuNvidia|NVIDIA GeForce RTX 4070|Load|D3D 3D|60");
            var form = new MainForm();
            try
            {
                form.Show();
                var settings = AppSettings.Load();
                Assert.True(Ui.PumpUntil(() => form.Visible));
                // The condition never holds, so this simply runs the message loop for 1.5 seconds
                // and lets timers fire. The false return is ignored.
                Ui.PumpUntil(() => false, 1.5);
                // Redrawing on demand makes _renderBmp hold a current frame instead of depending
                // on the next timer tick.
                typeof(MainForm).GetMethod("RedrawFrame", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                var frame = (Bitmap)typeof(MainForm).GetField("_renderBmp", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

                Assert.True(Ui.CountColor(frame, settings.GaugeBgColor) > 500, "gauge tracks");
                Assert.True(Ui.CountColor(frame, settings.GpuColor) > 100, "GPU load arc");
                Assert.True(Ui.CountColor(frame, settings.MemColor) > 20, "memory sparkline");
                // The disk panel is looked for only in the bottom quarter of the frame, where more
                // than 5000 pixels of its background colour are required.
                Assert.True(Ui.CountColor(frame, settings.DiskBgColor, new Rectangle(0, frame.Height * 3 / 4, frame.Width, frame.Height / 4)) > 5000, "disk panel");
            }
            finally
            {
                form.Close();
                Environment.SetEnvironmentVariable("XMONI_SENSORS", null);
                File.Delete(sensors);
                File.Delete(Ui.SettingsPath);
            }
        }

        /// <summary>
        /// The Graphics is disposed before the bitmap is returned, so pixels are read only after
        /// drawing has finished. The caller owns the bitmap.
        /// </summary>
        private static Bitmap Draw(Action<Graphics> draw)
        {
            var bmp = new Bitmap(200, 200);
            using (var g = Graphics.FromImage(bmp)) draw(g);
            return bmp;
        }

        [Fact]
        public void GaugeTurnsWarningRedAtItsThreshold()
        {
            var gauge = new GaugeRenderer("CPU", "%", 0, 100) { GaugeColor = Color.FromArgb(0, 0, 255), WarnThreshold = 90, TitleFont = Small, ValueFont = Small };
            // At 50 only the gauge's own blue should show. At exactly the threshold of 90, and at
            // 150 past the maximum of 100, warn red should replace the blue, so the threshold is
            // inclusive and out-of-range values still warn.
            foreach (var (value, warn) in new[] { (50f, false), (90f, true), (150f, true) })
            {
                gauge.SetValue(value);
                var bmp = Draw(g => gauge.Draw(g, new Rectangle(0, 0, 200, 200)));
                Assert.Equal(warn, Ui.CountColor(bmp, GaugeRenderer.WarnColor) > 100);
                Assert.Equal(!warn, Ui.CountColor(bmp, gauge.GaugeColor) > 100);
            }
        }

        [Fact]
        public void SparklineGapDrawsNoLine()
        {
            var spark = new SparklineRenderer("Freq", "Mhz", 11) { LineColor = Color.FromArgb(0, 255, 0), FixedMax = 100f, TitleFont = Small, ValueFont = Small };
            // Both the null and the -1 are expected to break the line. With 11 points over 192 px,
            // each step is about 19.2 px.
            foreach (var v in new float?[] { 50, 50, 50, 50, 50, null, -1, 50, 50, 50, 50 })
                spark.AddValue(v);
            var bmp = Draw(g => spark.Draw(g, new Rectangle(0, 0, 200, 200)));
            // 11 points over 192 px: the gap spans points 4 to 7
            Assert.True(Ui.CountColor(bmp, spark.LineColor, new Rectangle(10, 0, 50, 200)) > 20);
            // Points 5 and 6 fall near x 96 and x 115, inside this 85 to 125 window, so no segment
            // may touch it.
            Assert.Equal(0, Ui.CountColor(bmp, spark.LineColor, new Rectangle(85, 0, 40, 200)));
            Assert.True(Ui.CountColor(bmp, spark.LineColor, new Rectangle(140, 0, 50, 200)) > 20);
        }

        [Fact]
        public void DiskBarFollowsUsedOverTotal()
        {
            var panel = new DiskPanelRenderer { HighlightColor = Color.FromArgb(255, 0, 255) };
            panel.SetFonts(new Font(Small, FontStyle.Bold), new Font(Small, FontStyle.Regular));
            // Each call builds one disk with a single 100 GB drive C, draws the panel, and counts
            // highlight pixels.
            int Bar(float used)
            {
                var disk = new HardwareMonitor.PhysicalDiskInfo { Model = "Disk" };
                disk.Drives.Add(new HardwareMonitor.PhysicalDiskInfo.DriveInfo { Letter = "C", UsedGB = used, TotalGB = 100 });
                panel.Update(new[] { disk });
                return Ui.CountColor(Draw(g => panel.Draw(g, new Rectangle(0, 0, 200, 200))), panel.HighlightColor);
            }
            int quarter = Bar(25), threeQuarters = Bar(75);
            Assert.True(quarter > 0);
            // 75 GB used should draw about three times the highlight of 25 GB. The 2.6 to 3.4
            // range is the allowed tolerance.
            Assert.InRange(threeQuarters / (float)quarter, 2.6f, 3.4f);
        }

        [Fact]
        public void GlassPanelDrawsOnlyWhenEnabled()
        {
            Func<Bitmap> panel = () => Draw(g => GlassEffect.Panel(g, new Rectangle(10, 10, 100, 100), 8, Color.SteelBlue, 160));
            // With glass off, the panel's centre pixel stays fully transparent. With it on, the
            // panel's alpha of 160 should give that pixel an alpha above 100.
            Assert.Equal(0, panel().GetPixel(60, 60).A);
            GlassEffect.Enabled = true;
            // Enabled is static, so the finally turns it back off for the other tests.
            try { Assert.True(panel().GetPixel(60, 60).A > 100); }
            finally { GlassEffect.Enabled = false; }
        }
    }
}
