/*
 * Checks that a DebugForm shows the text its delegate returns and keeps up when that text changes,
 * and that a TestForm fills its text box with live monitor output. Both tests drive real windows
 * through Ui helpers.
 */
using System.Windows.Forms;
using Xunit;

namespace XMoni.Tests
{
    public class DebugFormTests
    {
        [Fact]
        public void DebugWindowShowsItsSourceAndFollowsIt()
        {
            string text = "first";
            using (var form = new DebugForm(() => text))
            {
                form.Show();
                var box = Ui.Find<TextBox>(form, _ => true);
                Assert.Equal("first", box.Text);
                // The delegate reads this captured local, so changing it after Show is a change
                // the form must notice on its own. PumpUntil runs the message loop for up to three
                // seconds while it waits.
                text = "second";
                Assert.True(Ui.PumpUntil(() => box.Text == "second", 3));
                form.Close();
            }
        }

        [Fact]
        public void TestWindowShowsLiveDataOnceItsMonitorRuns()
        {
            using (var form = new TestForm())
            {
                form.Show();
                var box = Ui.Find<TextBox>(form, _ => true);
                // PumpUntil waits up to five seconds for the hardware-count line. The live-data
                // header and CPU line are then checked once, with no further waiting; a matching
                // line looks like "CPU: 12.5% | 3600 MHz".
                Assert.True(Ui.PumpUntil(() => box.Text.Contains("[HWM] HW count="), 5));
                Assert.Contains("=== Live Data ===", box.Text);
                Assert.Matches(@"CPU: \d+\.\d% \| \d+ MHz", box.Text);
                form.Close();
            }
        }
    }
}
