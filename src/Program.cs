/*
 * Starts the application. It enforces a single instance through a named mutex, loads the saved
 * language and reads the system DPI scale, then runs TestForm when given --test and MainForm
 * otherwise. Once the main form loads, DpiScale switches to that window's own DPI and
 * DpiScaleChanged subscribers are notified. Closing the main form ends the process directly.
 */
using System;
using System.Drawing.Text;
using System.Windows.Forms;

namespace XMoni
{
    internal static class Program
    {
        public static float DpiScale { get; private set; } = 1.0f;
        public static event Action DpiScaleChanged;

        private static System.Threading.Mutex _singleInstanceMutex;

        /// <summary>
        /// Disposing the handle lets a relaunched process create the mutex as new.
        /// </summary>
        public static void ReleaseMutexForRestart() => _singleInstanceMutex?.Dispose();

        [STAThread]
        static void Main(string[] args)
        {
            // When isNew is false another process already holds the name, so this start shows a
            // message and returns.
            _singleInstanceMutex = new System.Threading.Mutex(true, @"Local\XMoni_SingleInstance_xM9a28b", out bool isNew);
            if (!isNew) { MessageBox.Show(Loc.Get("main.already_running", "XMoni 已在运行中。"), Loc.Get("app.title", "XMoni")); return; }
            try
            {
                // For zh-CN, ja-JP and ko-KR cultures, runs PrivateFontCollection's static
                // constructor early; failures are ignored.
                bool wide = Application.CurrentCulture.Name == "zh-CN" || Application.CurrentCulture.Name == "ja-JP" || Application.CurrentCulture.Name == "ko-KR";
                if (wide)
                {
                    System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(PrivateFontCollection).TypeHandle);
                }
            }
            catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Loc.Load(AppSettings.Load().Language);
            DpiScale = DpiAwareHelper.GetSystemDpiScale();
            if (args.Length > 0 && args[0] == "--test")
            {
                Application.Run(new TestForm());
            }
            else
            {
                Application.ApplicationExit += (s, e) => _singleInstanceMutex?.Dispose();
                var form = new MainForm();
                form.Load += (s, e) =>
                {
                    DpiScale = DpiAwareHelper.GetWindowDpiScale(form.Handle);
                    DpiScaleChanged?.Invoke();
                };
                form.FormClosing += OnForceAppClosing;
                Application.Run(form);
            }
        }

        /// <summary>
        /// Unsubscribes itself, then ends the process with exit code 0 rather than returning to the
        /// message loop.
        /// </summary>
        private static void OnForceAppClosing(object sender, FormClosingEventArgs e)
        {
            if (sender is Form form)
                form.FormClosing -= OnForceAppClosing;
            AppSettings.Load();
            Environment.Exit(0);
        }
    }
}
