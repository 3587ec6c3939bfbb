/*
 * Shared helpers for the UI tests: the settings path beside the test binaries, a message-pump
 * wait, a pixel counter, a recursive control search, and a sensor-file writer. The assembly
 * attribute runs tests one at a time, which the shared static state depends on: the settings file,
 * XMONI_SENSORS, Loc and GlassEffect.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Mono's Windows Forms wants one UI thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XMoni.Tests
{
    internal static class Ui
    {
        public static string SettingsPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");

        /// <summary>Runs the message loop until done() holds or the time runs out.</summary>
        public static bool PumpUntil(Func<bool> done, double seconds = 8)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                // Time is checked only after done() fails, so a condition that already holds
                // returns true at once. A condition that never holds, as in PumpUntil(() => false,
                // 1.5), just pumps for about that long and returns false.
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static int CountColor(Bitmap bmp, Color color, Rectangle? area = null)
        {
            var r = area ?? new Rectangle(0, 0, bmp.Width, bmp.Height);
            int n = 0;
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left; x < r.Right; x++)
                {
                    var p = bmp.GetPixel(x, y);
                    // A pixel counts when it is nearly opaque and each channel is within 11 of the
                    // target. The target's own alpha is ignored.
                    if (p.A > 200 && Math.Abs(p.R - color.R) < 12 && Math.Abs(p.G - color.G) < 12 && Math.Abs(p.B - color.B) < 12) n++;
                }
            return n;
        }

        public static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
            root.Controls.Cast<Control>().Select(c => c is T t && match(t) ? t : Find(c, match)).FirstOrDefault(c => c != null);

        /// <summary>Points XMONI_SENSORS at a new sensor file.</summary>
        public static string WriteSensors(params string[] lines)
        {
            // A GUID in the name gives every call its own file. The caller deletes it and clears
            // the variable.
            string path = Path.Combine(Path.GetTempPath(), "xmoni-sensors-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("XMONI_SENSORS", path);
            return path;
        }
    }
}
