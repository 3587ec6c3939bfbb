/*
 * Enforces one running instance with a named mutex, records screen DPI relative to 144 as a scale,
 * runs MainForm, then releases the mutex.
 */
using System;
using System.Windows.Forms;

namespace XMoni
{
    static class Program
    {
        static System.Threading.Mutex _mutex;

        [STAThread]
        static void Main()
        {
            bool createdNew;
            // createdNew is false when another process already created this name, so that launch
            // shows a notice and exits.
            _mutex = new System.Threading.Mutex(true, "XMoni_DesktopMonitor_SingleInstance", out createdNew);
            if (!createdNew)
            {
                MessageBox.Show("XMoni is already running.", "XMoni", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Scale relative to a 144 DPI reference
            const float TargetDpi = 144f;
            using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                // At 96 DPI this gives 96/144 ≈ 0.667.
                DpiScale = g.DpiX / TargetDpi;
            }

            Application.Run(new MainForm());
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
        }

        /// <summary>
        /// Setting _mutex to null makes the release after Application.Run a no-op, and any
        /// exception here is swallowed.
        /// </summary>
        public static void ReleaseMutexForRestart()
        {
            try { _mutex?.ReleaseMutex(); _mutex?.Dispose(); _mutex = null; } catch { }
        }

        public static float DpiScale { get; private set; } = 1f;
    }
}
