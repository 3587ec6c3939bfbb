/*
 * Drives MainForm through its context menu and its private mouse handlers, then builds a second
 * MainForm to check what it restores from the settings file. The checked items are the size
 * preset, pin state and dragged position, plus the opacity and refresh choices. Click walks nested
 * menus by localized caption. Mouse calls a non-public handler by reflection with a single
 * left-button event. The test deletes the settings file before and after it runs, and puts
 * Program.DpiScale back to 1.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace XMoni.Tests
{
    public class MainFormTests
    {
        private static void Click(MainForm form, params string[] keys)
        {
            var items = form.ContextMenuStrip.Items;
            ToolStripMenuItem item = null;
            foreach (var key in keys)
            {
                // Single throws when no item, or more than one, has the localized caption, so a
                // missing or duplicated translation fails the test here. Each key goes one submenu
                // deeper.
                item = items.OfType<ToolStripMenuItem>().Single(i => i.Text == Loc.Get(key));
                items = item.DropDownItems;
            }
            // At least one key is required: with none, item is still null here.
            item.PerformClick();
        }

        private static void Mouse(MainForm form, string handler, int x, int y) =>
            typeof(MainForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });

        [Fact]
        public void MenuPresetsPinAndADraggedPlaceSurviveARestart()
        {
            File.Delete(Ui.SettingsPath);
            var dpiScale = typeof(Program).GetProperty("DpiScale");
            // as Program.Main does before it opens the dashboard
            dpiScale.SetValue(null, DpiAwareHelper.GetSystemDpiScale());
            var form = new MainForm();
            MainForm again = null;
            try
            {
                form.Show();
                Assert.True(Ui.PumpUntil(() => form.Visible));
                Click(form, "context.resolution", "context.medium");
                Click(form, "context.opacity", "context.opacity_0");
                Click(form, "context.refresh", "context.refresh_300");
                Click(form, "context.pin");
                // The drag below moves the cursor from (300, 300) to (340, 320), an offset of (40,
                // 20). The test expects the window to move by that same offset.
                var dragged = form.Location + new Size(40, 20);
                Mouse(form, "OnMouseDown", 300, 300);
                Mouse(form, "OnMouseMove", 340, 320);
                Mouse(form, "OnMouseUp", 340, 320);
                form.Close();

                // A fresh form reads the file the first form saved when it closed, so this is the
                // restart.
                again = new MainForm();
                again.Show();
                // With DpiScale set as above, the medium preset is expected to give 1000 by 1000
                // bounds at the dragged location.
                Assert.Equal(new Rectangle(dragged, new Size(1000, 1000)), again.Bounds);
                Assert.True(again.TopMost);
                var settings = AppSettings.Load();
                // The zero-percent opacity and the 300 ms refresh are checked in the reloaded
                // settings, not on the form.
                Assert.Equal(0, settings.OpacityPercent);
                Assert.Equal(300, settings.RefreshIntervalMs);
            }
            finally
            {
                again?.Close();
                // DpiScale is static, so it is reset to 1 here to keep it from leaking into later
                // tests.
                dpiScale.SetValue(null, 1f);
                File.Delete(Ui.SettingsPath);
            }
        }
    }
}
