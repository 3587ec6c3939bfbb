/*
 * Shows a read-only, monospaced, scrollable text box filled from a caller-supplied text function,
 * re-queried once a second by a WinForms timer until the form closes and disposes the timer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace XMoni
{
    /// <summary>调试窗口：每秒刷新 info() 的文本</summary>
    internal class DebugForm : Form
    {
        private readonly Timer _timer = new Timer { Interval = 1000 };

        public DebugForm(Func<string> info)
        {
            Text = Loc.Get("context.debug", "调试窗口");
            StartPosition = FormStartPosition.Manual;
            Size = new Size(760, 420);
            var box = new TextBox
            {
                Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both,
                Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9f), Text = info()
            };
            Controls.Add(box);
            // Tick fires on the UI thread, so info runs there too, and each call replaces the
            // whole text.
            _timer.Tick += (_, _) => box.Text = info();
            _timer.Start();
            FormClosed += (_, _) => _timer.Dispose();
        }
    }
}
