/*
 * Shows a borderless desktop dashboard of CPU, memory, network, per-GPU and disk readings pulled
 * from HardwareMonitor. The window can be kept on top. A WinForms timer calls RedrawFrame on each
 * tick. RedrawFrame renders the whole canvas into an ARGB bitmap through Render, then pushes it to
 * the window as a per-pixel-alpha layered image through UpdateLayeredWindow; if that fails, it
 * falls back to ordinary painting in OnPaint. Settings loaded at construction set the colours,
 * fonts, size, position and refresh interval, and the context menu, tray icon and settings dialog
 * write changes back and save them. Mouse handlers drive the drawn pin and close buttons, dragging
 * and edge resizing, and rendering pauses while a drag or resize is active.
 */
using System;
using System.Collections.Generic;

using System.Drawing;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace XMoni
{
    /// <summary>
    /// Holds the renderers, the fonts, the tray icon and a native memory DC for layered output. The
    /// constructor wires these up, and the Load handler starts monitoring, layering and the render
    /// timer.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Win32 imports used to build a memory device context with a screen-compatible bitmap and
        /// to release it afterwards.
        /// </summary>
        [DllImport("user32.dll")] private static extern nint GetDC(nint hWnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(nint hWnd, nint hDC);
        [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint hDC);
        [DllImport("gdi32.dll")] private static extern nint CreateCompatibleBitmap(nint hDC, int w, int h);
        [DllImport("gdi32.dll")] private static extern nint SelectObject(nint hDC, nint hObj);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint hDC);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint hObj);
        /// <summary>
        /// Copies the memory DC onto the layered window at pptDst with size psize; with ULW_ALPHA,
        /// the bitmap's own alpha channel sets each pixel's transparency.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool UpdateLayeredWindow(
            nint hwnd, nint hdcDst, ref Point pptDst, ref Size psize,
            nint hdcSrc, ref Point pptSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);
        /// <summary>
        /// Mirrors the Win32 BLENDFUNCTION byte layout, so the field order must stay as it is for
        /// the marshalled struct to be read correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }
        /// <summary>
        /// Flag that tells UpdateLayeredWindow to blend with the blend function and source alpha
        /// rather than a colour key.
        /// </summary>
        private const int ULW_ALPHA = 0x2;
        /// <summary>
        /// Subtracted after each header, so the gauge row starts slightly inside the header's
        /// height. It is also reserved at the canvas bottom in the gauge height budget.
        /// </summary>
        private const int BottomMargin = 10;
        /// <summary>
        /// Raw pixel gap between gauge tiles; unlike most layout values it is not DPI-scaled.
        /// </summary>
        private const int ColGap = 4;
        /// <summary>
        /// Title bar height before DPI scaling; it is passed through DpiS wherever it is drawn or
        /// used to start the layout.
        /// </summary>
        private const int TitleBarH = 30;
        /// <summary>
        /// Side of the square pin button before DPI scaling.
        /// </summary>
        private const int PinBtnSize = 26;
        /// <summary>
        /// Width of the band along each edge where a left press starts a resize instead of a drag.
        /// It is compared with raw client coordinates, without DPI scaling.
        /// </summary>
        private const int ResizeMargin = 8;
        /// <summary>
        /// Each tile row's width, minus a DPI-scaled 16-pixel reserve, is split into this many
        /// equal columns.
        /// </summary>
        private const int ColsR1 = 5;
        private const int ColsR2 = 5;
        private AppSettings _settings;
        private HardwareMonitor _monitor;
        private Timer _renderTimer;
        /// <summary>
        /// Current drawing size. RedrawFrame refreshes it from ClientSize each frame, and the
        /// preset and resize code also set it. TryLayer compares it with _layeredSize to know when
        /// the native bitmap must be rebuilt.
        /// </summary>
        private Size _canvasSize;

        private GaugeRenderer _cpuLoadGauge;
        private GaugeRenderer _netUpGauge, _netDownGauge;
        private SparklineRenderer _cpuFreqSpark, _memSpark;
        /// <summary>
        /// One entry per GPU the monitor reported at construction, or a single placeholder row when
        /// none was reported. Render pairs the entries with the live GPU list by position.
        /// </summary>
        private List<GpuRow> _gpuRows = new List<GpuRow>();
        /// <summary>
        /// Draws the disk area at the bottom of the layout; its data is refreshed only on every
        /// tenth frame.
        /// </summary>
        private DiskPanelRenderer _diskPanel;

        private Font _gaugeTitleFont, _gaugeValueFont;
        private Font _hdrFont, _titleFont, _detailFont;

        /// <summary>
        /// Header font sized to the canvas width. Render rebuilds it only when the scale moves by
        /// more than 0.02, so a new font is not created on every frame.
        /// </summary>
        private Font _cachedHdrFont;
        private float _cachedHdrScale;

        /// <summary>
        /// Hit rectangles of the drawn title-bar buttons. They are recomputed in each Render and
        /// read by the mouse handlers, so hits match the last frame drawn.
        /// </summary>
        private Rectangle _pinRect, _closeRect;
        private bool _pinHovered, _closeHovered, _closeDown;
        private Form _tooltipForm;
        private bool _pinned;
        /// <summary>
        /// _dragging and _resizing make RedrawFrame skip frames during mouse interaction.
        /// _dataReady flips once, on the first frame with non-zero CPU load or memory use, and
        /// switches the title text.
        /// </summary>
        private bool _dragging, _resizing, _dataReady;
        /// <summary>
        /// Compass code from GetEdge, such as "se" or "w", for the edge grabbed at mouse-down; it
        /// is null when no resize is under way.
        /// </summary>
        private string _resizeEdge;
        /// <summary>
        /// Cursor position inside the client area at mouse-down. Keeping it lets the window move by
        /// the cursor's movement rather than jumping its corner to the cursor.
        /// </summary>
        private Point _dragOffset;
        private ContextMenuStrip _contextMenu;
        private NotifyIcon _trayIcon;
        /// <summary>
        /// The setter keeps the tray icon's visibility and the menu check mark in step with the
        /// flag. The null guards cover calls made before BuildContextMenu and InitTray have run.
        /// </summary>
        public bool TrayEnabled
        {
            get => _trayEnabled;
            set
            {
                _trayEnabled = value;
                if (_trayIcon != null) _trayIcon.Visible = value;
                if (TrayCheckItem != null) TrayCheckItem.Checked = value;
            }
        }
        /// <summary>
        /// Overwritten from settings in the constructor before the tray icon is built.
        /// </summary>
        private bool _trayEnabled = true;
        /// <summary>
        /// Kept so that mouse handlers and toggles outside the menu can update the check marks.
        /// </summary>
        private ToolStripMenuItem TrayCheckItem, PinCheckItem, DebugCheckItem;
        private DebugForm _debugForm;
        /// <summary>
        /// Frame counter advanced by RedrawFrame. Render refreshes disk data when it is a multiple
        /// of 10, and RedrawFrame asks for a generation-0 collection when it is a multiple of 60.
        /// </summary>
        private int _paintCount;
        /// <summary>
        /// Set by InitLayered when a usable memory DC exists. Any failure in the layered path
        /// clears it, and drawing then falls back to Invalidate and OnPaint until a later
        /// InitLayered succeeds.
        /// </summary>
        private bool _useLayered;
        /// <summary>
        /// The memory DC, and the object SelectObject returned when the new bitmap was selected in.
        /// Selecting that object back returns the created bitmap, which is how teardown gets the
        /// handle to delete.
        /// </summary>
        private nint _layeredBmpHdc, _layeredBmpHobj;
        /// <summary>
        /// Canvas size the native bitmap was created for.
        /// </summary>
        private Size _layeredSize;

        /// <summary>
        /// Adds the WS_EX_LAYERED extended style (0x80000) at window creation; UpdateLayeredWindow
        /// needs it for per-pixel alpha output.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x80000;
                return cp;
            }
        }


        /// <summary>
        /// Off-screen 32-bit ARGB frame, reused across ticks and reallocated only when the client
        /// size changes.
        /// </summary>
        private Bitmap _renderBmp;

        /// <summary>
        /// Scales a design-time pixel value by Program.DpiScale; at 150% scaling, the 30-pixel
        /// title bar becomes 45.
        /// </summary>
        private static float DpiS(float v) => v * Program.DpiScale;

        /// <summary>
        /// Order matters here. Settings and language load first, fonts exist before CreateGauges
        /// hands them to the renderers, and the context menu is built before InitTray attaches it
        /// to the tray icon.
        /// </summary>
        public MainForm()
        {
            _settings = AppSettings.Load();
            Loc.Load(_settings.Language);

            _trayEnabled = _settings.TrayEnabled;
            _canvasSize = new Size(_settings.WindowW, _settings.WindowH);
            _pinned = _settings.Pinned;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = _pinned;
            DoubleBuffered = true;
            Bounds = new Rectangle(_settings.WindowX, _settings.WindowY, _canvasSize.Width, _canvasSize.Height);
            // Also used as the lower bound in the custom resize code in OnMouseMove.
            MinimumSize = new Size(600, 600);
            Text = "XMoni";

            InitFonts();

            _monitor = new HardwareMonitor();
            CreateGauges();
            ApplyColors();
            InitFonts();
            BuildContextMenu();
            InitTray();

            // Timer ticks run on the UI thread, so RedrawFrame can touch the form and its
            // renderers without locking.
            _renderTimer = new Timer { Interval = _settings.RefreshIntervalMs };
            _renderTimer.Tick += (_, _) => RedrawFrame();
            // Monitoring, the native bitmap and the render timer start only once the form loads;
            // TryLayer passes the window Handle to UpdateLayeredWindow.
            Load += (_, _) => { _monitor.Start(); InitLayered(); _renderTimer.Start(); if (_pinned) ApplyPin(); };
            // Restores the DC's original object, deletes the created bitmap and then the DC, and
            // frees the frame bitmap, the cached header font and the tray icon.
            FormClosing += (_, _) =>
            {
                if (_layeredBmpHdc != IntPtr.Zero)
                {
                    DeleteObject(SelectObject(_layeredBmpHdc, _layeredBmpHobj));
                    DeleteDC(_layeredBmpHdc);
                }
                _renderBmp?.Dispose(); _renderBmp = null;
                _cachedHdrFont?.Dispose(); _cachedHdrFont = null;
                if (_trayIcon != null) { _trayIcon.Visible = false; _trayIcon.Dispose(); _trayIcon = null; }
            };
        }

        /// <summary>
        /// Creates a memory DC compatible with the screen and selects into it a bitmap of the
        /// canvas size. Each side is at least 1 pixel, so a zero size still gives a valid bitmap.
        /// The screen DC is released as soon as both exist.
        /// </summary>
        private void InitLayered()
        {
            try
            {
                nint hdcScreen = GetDC(IntPtr.Zero);
                _layeredBmpHdc = CreateCompatibleDC(hdcScreen);
                nint hbmp = CreateCompatibleBitmap(hdcScreen, Math.Max(1, _canvasSize.Width), Math.Max(1, _canvasSize.Height));
                _layeredBmpHobj = SelectObject(_layeredBmpHdc, hbmp);
                _layeredSize = _canvasSize;
                ReleaseDC(IntPtr.Zero, hdcScreen);
                // Layered output is enabled only when both handles are non-zero; any exception
                // above also leaves it disabled.
                _useLayered = _layeredBmpHdc != IntPtr.Zero && _layeredBmpHobj != IntPtr.Zero;
            }
            catch { _useLayered = false; }
        }

        /// <summary>
        /// Copies the current settings' colours and glow flag into the CPU, memory, network,
        /// GPU-row and disk renderers. It runs at startup and again whenever the settings dialog
        /// applies or commits.
        /// </summary>
        private void ApplyColors()
        {
            _cpuLoadGauge.GaugeColor = _settings.GetColor("cpu_color");
            _cpuLoadGauge.BgColor = _settings.GetColor("gauge_bg_color");
            _cpuLoadGauge.TextColor = _settings.GetColor("text_color");
            _cpuLoadGauge.GlowEnabled = _settings.GlowEnabled;
            _cpuFreqSpark.LineColor = _settings.GetColor("cpu_temp_color");
            _cpuFreqSpark.TextColor = _settings.GetColor("text_color");
            _memSpark.LineColor = _settings.GetColor("mem_color");
            _memSpark.TextColor = _settings.GetColor("text_color");

            _netUpGauge.GaugeColor = _settings.GetColor("net_up_color");
            _netUpGauge.BgColor = _settings.GetColor("gauge_bg_color");
            _netUpGauge.TextColor = _settings.GetColor("text_color");
            _netUpGauge.GlowEnabled = _settings.GlowEnabled;
            _netDownGauge.GaugeColor = _settings.GetColor("net_down_color");
            _netDownGauge.BgColor = _settings.GetColor("gauge_bg_color");
            _netDownGauge.TextColor = _settings.GetColor("text_color");
            _netDownGauge.GlowEnabled = _settings.GlowEnabled;
            foreach (var row in _gpuRows)
            {
                row.LoadGauge.GaugeColor = _settings.GetColor("gpu_color");
                row.LoadGauge.BgColor = _settings.GetColor("gauge_bg_color");
                row.LoadGauge.TextColor = _settings.GetColor("text_color");
                row.LoadGauge.GlowEnabled = _settings.GlowEnabled;
                row.FreqSpark.LineColor = _settings.GetColor("gpu_freq_color");
                row.FreqSpark.TextColor = _settings.GetColor("text_color");
                row.TempGauge.GaugeColor = _settings.GetColor("gpu_temp_color");
                row.TempGauge.BgColor = _settings.GetColor("gauge_bg_color");
                row.TempGauge.TextColor = _settings.GetColor("text_color");
                row.TempGauge.GlowEnabled = _settings.GlowEnabled;
                row.VramTempGauge.GaugeColor = _settings.GetColor("vram_temp_color");
                row.VramTempGauge.BgColor = _settings.GetColor("gauge_bg_color");
                row.VramTempGauge.TextColor = _settings.GetColor("text_color");
                row.VramTempGauge.GlowEnabled = _settings.GlowEnabled;
                row.CudaSpark.TextColor = _settings.GetColor("text_color");
                row.VramSpark.TextColor = _settings.GetColor("text_color");
            }
            // Guarded because the disk panel is only created in CreateGauges.
            if (_diskPanel != null)
            {
                _diskPanel.BgColor = _settings.GetColor("disk_bg_color");
                _diskPanel.HighlightColor = _settings.GetColor("disk_highlight_color");
                _diskPanel.TextColor = _settings.GetColor("disk_text_color");
            }
        }

        /// <summary>
        /// Disposes the previous font set, builds new fonts from settings, hands them to the
        /// renderers and calls InvalidateFontCache on each so cached metrics are measured again. On
        /// the first call the renderers do not exist yet, and the null checks skip them.
        /// </summary>
        private void InitFonts()
        {
            _gaugeTitleFont?.Dispose();
            _gaugeValueFont?.Dispose();
            _hdrFont?.Dispose();
            _titleFont?.Dispose();
            _detailFont?.Dispose();

            _gaugeTitleFont = new Font(_settings.TitleFontName, _settings.TitleFontSize, _settings.TitleFontStyle);
            _gaugeValueFont = new Font(_settings.ValueFontName, _settings.ValueFontSize, _settings.ValueFontStyle);
            _detailFont = new Font(_settings.DetailFontName, _settings.DetailFontSize, _settings.DetailFontStyle);
            _hdrFont = new Font("Microsoft YaHei", 8f);
            _titleFont = new Font("Microsoft YaHei", 8f, FontStyle.Regular);

            if (_cpuLoadGauge != null) { _cpuLoadGauge.TitleFont?.Dispose(); _cpuLoadGauge.TitleFont = _gaugeTitleFont; _cpuLoadGauge.ValueFont?.Dispose(); _cpuLoadGauge.ValueFont = _gaugeValueFont; _cpuLoadGauge.InvalidateFontCache(); }

            if (_cpuFreqSpark != null) { _cpuFreqSpark.TitleFont = _gaugeTitleFont; _cpuFreqSpark.ValueFont = _detailFont; _cpuFreqSpark.InvalidateFontCache(); }
            if (_memSpark != null) { _memSpark.TitleFont = _gaugeTitleFont; _memSpark.ValueFont = _detailFont; _memSpark.InvalidateFontCache(); }
            if (_netUpGauge != null) { _netUpGauge.TitleFont?.Dispose(); _netUpGauge.TitleFont = _gaugeTitleFont; _netUpGauge.ValueFont?.Dispose(); _netUpGauge.ValueFont = _gaugeValueFont; _netUpGauge.InvalidateFontCache(); }
            if (_netDownGauge != null) { _netDownGauge.TitleFont?.Dispose(); _netDownGauge.TitleFont = _gaugeTitleFont; _netDownGauge.ValueFont?.Dispose(); _netDownGauge.ValueFont = _gaugeValueFont; _netDownGauge.InvalidateFontCache(); }
            foreach (var row in _gpuRows)
            {
                if (row.LoadGauge != null) { row.LoadGauge.TitleFont?.Dispose(); row.LoadGauge.TitleFont = _gaugeTitleFont; row.LoadGauge.ValueFont?.Dispose(); row.LoadGauge.ValueFont = _gaugeValueFont; row.LoadGauge.InvalidateFontCache(); }
                if (row.FreqSpark != null) { row.FreqSpark.TitleFont = _gaugeTitleFont; row.FreqSpark.ValueFont = _detailFont; row.FreqSpark.InvalidateFontCache(); }
                if (row.TempGauge != null) { row.TempGauge.TitleFont?.Dispose(); row.TempGauge.TitleFont = _gaugeTitleFont; row.TempGauge.ValueFont?.Dispose(); row.TempGauge.ValueFont = _gaugeValueFont; row.TempGauge.InvalidateFontCache(); }
                if (row.VramTempGauge != null) { row.VramTempGauge.TitleFont?.Dispose(); row.VramTempGauge.TitleFont = _gaugeTitleFont; row.VramTempGauge.ValueFont?.Dispose(); row.VramTempGauge.ValueFont = _gaugeValueFont; row.VramTempGauge.InvalidateFontCache(); }
                if (row.CudaSpark != null) { row.CudaSpark.TitleFont = _gaugeTitleFont; row.CudaSpark.ValueFont = _detailFont; row.CudaSpark.InvalidateFontCache(); }
                if (row.VramSpark != null) { row.VramSpark.TitleFont = _gaugeTitleFont; row.VramSpark.ValueFont = _detailFont; row.VramSpark.InvalidateFontCache(); }
            }
            // The disk panel receives a newly built title font and drive font on each call.
            if (_diskPanel != null)
                _diskPanel.SetFonts(
                    new Font(_settings.DiskTitleFontName, _settings.DiskTitleFontSize, _settings.DiskTitleFontStyle),
                    new Font(_settings.DiskDriveFontName, _settings.DiskDriveFontSize, _settings.DiskDriveFontStyle));
        }

        /// <summary>
        /// Builds the five fixed renderers and one GpuRow per GPU the monitor knows at this moment.
        /// This runs only from the constructor, so GPUs that appear later get no row.
        /// </summary>
        private void CreateGauges()
        {
            _cpuLoadGauge = new GaugeRenderer(Loc.Get("gauge.cpu_load", "CPU Load"), "%", 0, 100)
            { GaugeColor = _settings.GetColor("cpu_color"), WarnThreshold = 90, GlowEnabled = _settings.GlowEnabled, TitleFont = _gaugeTitleFont, ValueFont = _gaugeValueFont };
            _cpuFreqSpark = new SparklineRenderer(Loc.Get("gauge.cpu_freq", "CPU Freq"), "Mhz", 60)
            { LineColor = _settings.GetColor("cpu_temp_color"), FixedMax = 6000f, TitleFont = _gaugeTitleFont, ValueFont = new Font(_settings.DetailFontName, _settings.DetailFontSize, _settings.DetailFontStyle) };
            _memSpark = new SparklineRenderer(Loc.Get("gauge.ram", "Memory"), "%", 60)
            { LineColor = _settings.GetColor("mem_color"), FixedMax = 100f, TitleFont = _gaugeTitleFont, ValueFont = new Font(_settings.DetailFontName, _settings.DetailFontSize, _settings.DetailFontStyle) };
            // The upper bound comes from NetMaxSpeedMBps and is read only here, at construction.
            _netUpGauge = new GaugeRenderer(Loc.Get("gauge.net_up", "Net Up"), "MB/s", 0, _settings.NetMaxSpeedMBps)
            { GaugeColor = _settings.GetColor("net_up_color"), GlowEnabled = _settings.GlowEnabled, TitleFont = _gaugeTitleFont, ValueFont = _gaugeValueFont };
            _netDownGauge = new GaugeRenderer(Loc.Get("gauge.net_down", "Net Down"), "MB/s", 0, _settings.NetMaxSpeedMBps)
            { GaugeColor = _settings.GetColor("net_down_color"), GlowEnabled = _settings.GlowEnabled, TitleFont = _gaugeTitleFont, ValueFont = _gaugeValueFont };

            _diskPanel = new DiskPanelRenderer();

            _gpuRows.Clear();
            var gpus = _monitor.GetGpuInfos();
            // With no GPU reported, a single generic row at index 0 keeps the GPU band in the
            // layout.
            if (gpus.Count == 0)
            {
                _gpuRows.Add(CreateGpuRow(Loc.Get("gauge.gpu", "GPU"), 0));
            }
            else
            {
                // Names are trimmed, and each monitor index is kept so that Render can look up the
                // live entry.
                foreach (var gpu in gpus)
                    _gpuRows.Add(CreateGpuRow(gpu.Name.Trim(), gpu.Index));
            }
        }

        /// <summary>
        /// Titles get a one-based prefix, so with the fallback labels index 0 yields "GPU1 Load",
        /// "GPU1 Freq" and so on. The load, core temperature and VRAM temperature gauges get warn
        /// thresholds of 90, 83 and 100.
        /// </summary>
        private GpuRow CreateGpuRow(string gpuName, int index)
        {
            string prefix = "GPU" + (index + 1);
            return new GpuRow
            {
                Name = gpuName,
                Index = index,
                LoadGauge = new GaugeRenderer(prefix + " " + Loc.Get("gauge.gpu_load", "Load"), "%", 0, 100)
                {
                    GaugeColor = _settings.GetColor("gpu_color"),
                    WarnThreshold = 90,
                    GlowEnabled = _settings.GlowEnabled,
                    TitleFont = _gaugeTitleFont,
                    ValueFont = _gaugeValueFont
                },
                FreqSpark = new SparklineRenderer(prefix + " " + Loc.Get("gauge.gpu_freq", "Freq"), "Mhz", 60)
                {
                    LineColor = _settings.GetColor("gpu_freq_color"),
                    FixedMax = 3000f,
                    TitleMultiplier = 1.5f,
                    TitleFont = _gaugeTitleFont,
                    ValueFont = new Font(_settings.DetailFontName, _settings.DetailFontSize, _settings.DetailFontStyle)
                },
                TempGauge = new GaugeRenderer(prefix + " " + Loc.Get("gauge.gpu_temp", "Temp"), "°C", 0, 110)
                {
                    GaugeColor = _settings.GetColor("gpu_temp_color"),
                    WarnThreshold = 83,
                    GlowEnabled = _settings.GlowEnabled,
                    TitleFont = _gaugeTitleFont,
                    ValueFont = _gaugeValueFont
                },
                VramTempGauge = new GaugeRenderer(prefix + " " + Loc.Get("gauge.vram_temp", "VRAM Temp"), "°C", 0, 110)
                {
                    GaugeColor = _settings.GetColor("vram_temp_color"),
                    WarnThreshold = 100,
                    GlowEnabled = _settings.GlowEnabled,
                    TitleFont = _gaugeTitleFont,
                    ValueFont = _gaugeValueFont
                },
                CudaSpark = new SparklineRenderer(prefix + " " + Loc.Get("gauge.cuda", "CUDA"), "%", 60)
                {
                    LineColor = Color.FromArgb(180, 60, 255),
                    FixedMax = 100f,
                    TitleMultiplier = 1.5f,
                    TitleFont = _gaugeTitleFont,
                    ValueFont = new Font(_settings.DetailFontName, _settings.DetailFontSize, _settings.DetailFontStyle)
                },
                VramSpark = new SparklineRenderer(prefix + " " + Loc.Get("gauge.vram", "VRAM"), "%", 60)
                {
                    LineColor = Color.FromArgb(255, 160, 0),
                    FixedMax = 100f,
                    TitleMultiplier = 1.5f,
                    TitleFont = _gaugeTitleFont,
                    ValueFont = new Font(_settings.DetailFontName, _settings.DetailFontSize, _settings.DetailFontStyle)
                }
            };
        }



        /// <summary>
        /// Trims the name and removes one leading vendor word with a case-sensitive prefix test;
        /// "Intel Foo 123" becomes "Foo 123".
        /// </summary>
        private static string ShortCpuName(string name)
        {
            name = name.Trim();
            if (name.StartsWith("Intel ")) name = name.Substring(6);
            else if (name.StartsWith("AMD ")) name = name.Substring(4);
            return name;
        }

        /// <summary>
        /// After removing the vendor word, names longer than 12 characters are cut to their first
        /// 10 characters plus "..", so a 15-character name becomes 12 characters.
        /// </summary>
        private static string ShortGpuName(string name)
        {
            name = name.Trim();
            if (name.StartsWith("NVIDIA ")) name = name.Substring(7);
            else if (name.StartsWith("AMD ")) name = name.Substring(4);
            if (name.Length > 12) name = name.Substring(0, 10) + "..";
            return name;
        }

        /// <summary>
        /// The same strip serves as the form's right-click menu and, through InitTray, as the tray
        /// icon's menu.
        /// </summary>
        private void BuildContextMenu()
        {
            _contextMenu = new ContextMenuStrip();

            var miSettings = new ToolStripMenuItem(Loc.Get("context.settings", "设置"));
            miSettings.Click += (_, _) =>
            {
                using var dlg = new SettingsForm(_settings);
                // Live-apply callback: the dialog can push new settings while it stays open. They
                // take effect at once but are not saved here.
                dlg.OnApplied = newSettings =>
                {
                    _settings = newSettings;
                    ApplyColors();
                    _renderTimer.Interval = _settings.RefreshIntervalMs;
                    InitFonts(); TrayEnabled = _settings.TrayEnabled;
                };
                var result = dlg.ShowDialog(this);
                // OK and Abort both adopt the dialog's settings and save them. Any other result
                // leaves whatever OnApplied installed active in memory, but unsaved.
                if (result == DialogResult.OK || result == DialogResult.Abort)
                {
                    _settings = dlg.Settings; _settings.Save();
                    // Abort means restart. It stops the monitor and removes the tray icon, then
                    // releases the single-instance mutex so the new process can create it as new.
                    // Finally it launches this executable again and exits.
                    if (result == DialogResult.Abort)
                    {
                        _monitor?.Stop();
                        if (_trayIcon != null) { _trayIcon.Visible = false; _trayIcon.Dispose(); _trayIcon = null; }
                        Application.DoEvents();
                        Program.ReleaseMutexForRestart();
                        Process.Start(Application.ExecutablePath);
                        Environment.Exit(0);
                    }
                    ApplyColors();
                    _renderTimer.Interval = _settings.RefreshIntervalMs;
                    InitFonts(); TrayEnabled = _settings.TrayEnabled;
                }
            };
            _contextMenu.Items.Add(miSettings);

            // Each preset resizes the window and rebuilds the native bitmap; see
            // AddResolutionItem.
            var miRes = new ToolStripMenuItem(Loc.Get("context.resolution", "分辨率预设"));
            AddResolutionItem(miRes, Loc.Get("context.mini", "Mini (600×600)"), 600, 600);
            AddResolutionItem(miRes, Loc.Get("context.small", "小 (800×800)"), 800, 800);
            AddResolutionItem(miRes, Loc.Get("context.medium", "中 (1000×1000)"), 1000, 1000);
            AddResolutionItem(miRes, Loc.Get("context.large", "大 (1200×1200)"), 1200, 1200);
            _contextMenu.Items.Add(miRes);

            var miRefresh = new ToolStripMenuItem(Loc.Get("context.refresh", "刷新频率预设"));
            AddRefreshItem(miRefresh, Loc.Get("context.refresh_50", "50ms (最快)"), 50);
            AddRefreshItem(miRefresh, Loc.Get("context.refresh_100", "100ms (默认)"), 100);
            AddRefreshItem(miRefresh, Loc.Get("context.refresh_300", "300ms"), 300);
            AddRefreshItem(miRefresh, Loc.Get("context.refresh_600", "600ms"), 600);
            AddRefreshItem(miRefresh, Loc.Get("context.refresh_1000", "1000ms (最慢)"), 1000);
            _contextMenu.Items.Add(miRefresh);

            // The percentage is background transparency: Render turns 100 into alpha 0 and 0 into
            // alpha 255.
            var miOpacity = new ToolStripMenuItem(Loc.Get("context.opacity", "透明度预设"));
            AddOpacityItem(miOpacity, Loc.Get("context.opacity_100", "100% (全透明背景)"), 100);
            AddOpacityItem(miOpacity, Loc.Get("context.opacity_75", "75%"), 75);
            AddOpacityItem(miOpacity, Loc.Get("context.opacity_50", "50% (半透明)"), 50);
            AddOpacityItem(miOpacity, Loc.Get("context.opacity_25", "25%"), 25);
            AddOpacityItem(miOpacity, Loc.Get("context.opacity_0", "0% (不透明背景)"), 0);
            _contextMenu.Items.Add(miOpacity);

            _contextMenu.Items.Add(new ToolStripSeparator());

            var miPin = new ToolStripMenuItem(Loc.Get("context.pin", "置于最前"));
            // Shares its logic with the pin button in OnMouseDown: toggle, save, apply TopMost and
            // sync the check mark.
            miPin.Click += (_, _) => { _pinned = !_pinned; _settings.Pinned = _pinned; _settings.Save(); ApplyPin(); PinCheckItem.Checked = _pinned; };
            PinCheckItem = miPin;
            miPin.Checked = _pinned;
            _contextMenu.Items.Add(miPin);
            TrayCheckItem = new ToolStripMenuItem(Loc.Get("context.tray", "系统托盘"));
            TrayCheckItem.Click += (_, _) =>
            {
                ToggleTray();
            };
            TrayCheckItem.Checked = TrayEnabled;
            _contextMenu.Items.Add(TrayCheckItem);

            // The check mark is read back from the debug form's state after toggling, rather than
            // simply flipped.
            var miDebug = new ToolStripMenuItem(Loc.Get("context.debug", "调试窗口"));
            miDebug.Click += (_, _) =>
            {
                ToggleDebug();
                DebugCheckItem.Checked = _debugForm != null && !_debugForm.IsDisposed;
            };
            DebugCheckItem = miDebug;
            miDebug.Checked = _debugForm != null && !_debugForm.IsDisposed;
            _contextMenu.Items.Add(miDebug);

            _contextMenu.Items.Add(new ToolStripSeparator());

            var miExit = new ToolStripMenuItem(Loc.Get("context.exit", "退出"));
            // Stops polling before Close starts teardown.
            miExit.Click += (_, _) => { _monitor.Stop(); Close(); };
            _contextMenu.Items.Add(miExit);

            ContextMenuStrip = _contextMenu;
        }

        /// <summary>
        /// Resizes the window and the canvas together, saves the size, then rebuilds the native
        /// bitmap at the new dimensions.
        /// </summary>
        private void AddResolutionItem(ToolStripMenuItem parent, string label, int w, int h)
        {
            var item = new ToolStripMenuItem(label);
            item.Click += (_, _) =>
            {
                Size = new Size(w, h); _canvasSize = new Size(w, h);
                _settings.WindowW = w; _settings.WindowH = h; _settings.Save();
                ReinitLayered();
            };
            parent.DropDownItems.Add(item);
        }
        /// <summary>
        /// Only the setting changes here; Render reads OpacityPercent on every frame, so the next
        /// tick shows the new value.
        /// </summary>
        private void AddOpacityItem(ToolStripMenuItem parent, string label, int v)
        {
            var item = new ToolStripMenuItem(label);
            item.Click += (_, _) => { _settings.OpacityPercent = v; _settings.Save(); };
            parent.DropDownItems.Add(item);
        }

        /// <summary>
        /// Updates the running timer as well as the saved value, so the new interval takes effect
        /// at once.
        /// </summary>
        private void AddRefreshItem(ToolStripMenuItem parent, string label, int ms)
        {
            var item = new ToolStripMenuItem(label);
            item.Click += (_, _) => { _settings.RefreshIntervalMs = ms; _renderTimer.Interval = ms; _settings.Save(); };
            parent.DropDownItems.Add(item);
        }

        /// <summary>
        /// The tray icon reuses the executable's icon and the shared context menu. Double-clicking
        /// it restores and activates the window.
        /// </summary>
        private void InitTray()
        {
            _trayIcon = new NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath),
                Text = Loc.Get("app.title.form", "XMoni - 桌面硬件仪表盘"),
                Visible = _trayEnabled,
                ContextMenuStrip = _contextMenu
            };
            _trayIcon.DoubleClick += (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
            // When the tray is enabled, minimizing hides the window, leaving the tray icon as the
            // way back.
            Resize += (_, _) =>
            {
                if (WindowState == FormWindowState.Minimized && _trayEnabled)
                    Hide();
            };
        }
        /// <summary>
        /// Flips the tray state, then saves it.
        /// </summary>
        private void ToggleTray()
        {
            TrayEnabled = !TrayEnabled;
            _settings.TrayEnabled = TrayEnabled; _settings.Save();
        }

        /// <summary>
        /// Restores the DC's original object before deleting, since GDI must not delete a bitmap
        /// that is still selected. It then builds a new DC and bitmap at the current canvas size.
        /// </summary>
        private void ReinitLayered()
        {
            if (_layeredBmpHdc != IntPtr.Zero)
            {
                DeleteObject(SelectObject(_layeredBmpHdc, _layeredBmpHobj));
                DeleteDC(_layeredBmpHdc);
            }
            InitLayered();
        }
        private void ApplyPin() => TopMost = _pinned;

        /// <summary>
        /// Places the debug window 5 pixels below the dashboard, left-aligned; this happens only
        /// when the debug window is created.
        /// </summary>
        private void PositionDebugForm()
        {
            if (_debugForm != null)
                _debugForm.Location = new Point(Left, Bottom + 5);
        }

        /// <summary>
        /// Opens a debug window fed by the monitor's GetDebugInfo delegate, or closes the open one.
        /// The FormClosed handler clears the field and the check mark, so closing the window from
        /// its own frame keeps the state in step.
        /// </summary>
        private void ToggleDebug()
        {
            if (_debugForm == null || _debugForm.IsDisposed)
            {
                _debugForm = new DebugForm(_monitor.GetDebugInfo);
                PositionDebugForm();
                _debugForm.FormClosed += (_, _) =>
                {
                    _debugForm = null;
                    if (DebugCheckItem != null) DebugCheckItem.Checked = false;
                };
                _debugForm.Show();
            }
            else { _debugForm.Close(); _debugForm = null; }
            if (DebugCheckItem != null)
                DebugCheckItem.Checked = _debugForm != null && !_debugForm.IsDisposed;
        }

        /// <summary>
        /// Skips frames while a drag or resize is active. Otherwise it renders into the reused
        /// bitmap and presents it through the layered path or by invalidating. Any exception turns
        /// layered mode off and falls back to a normal repaint.
        /// </summary>
        private void RedrawFrame()
        {
            if (_dragging || _resizing) return;
            try
            {
                // The canvas follows the real client size, so resizes from any source reach the
                // layout.
                _canvasSize = ClientSize;
                if (_renderBmp == null || _renderBmp.Width != _canvasSize.Width || _renderBmp.Height != _canvasSize.Height)
                {
                    _renderBmp?.Dispose();
                    _renderBmp = new Bitmap(_canvasSize.Width, _canvasSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                }
                using (var g = Graphics.FromImage(_renderBmp))
                { g.Clear(Color.Transparent); Render(g); }
                if (_useLayered) TryLayer(_renderBmp);
                else Invalidate();
                _paintCount++;
                // Every 60th frame asks for a non-blocking, optimized generation-0 collection; at
                // a 100 ms interval that is about every 6 seconds.
                if (_paintCount % 60 == 0) { GC.Collect(0, GCCollectionMode.Optimized, false); }
            }
            catch { _useLayered = false; Invalidate(); }
        }

        /// <summary>
        /// Draws the background, title bar and buttons, then feeds fresh readings into the
        /// renderers and lays them out. The layout is a CPU header, one row of five tiles, a header
        /// and tile row for each GPU, and the disk panel filling what remains. Both RedrawFrame and
        /// OnPaint call it.
        /// </summary>
        private void Render(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

            // Alpha is (100 − OpacityPercent) / 100 × 255, clamped to 0–255; 75% gives 25 / 100 ×
            // 255 = 63.75, truncated to 63.
            using (var bgBrush = new SolidBrush(Color.FromArgb(
                Math.Max(0, Math.Min(255, (int)((100 - _settings.OpacityPercent) / 100.0 * 255.0))),
                _settings.BgColor)))
                g.FillRoundedRectangle(bgBrush, new Rectangle(0, 0, _canvasSize.Width, _canvasSize.Height), (int)DpiS(15));

            // Translucent dark band with only its top corners rounded, matching the background's
            // 15-pixel radius.
            using (var tbBrush = new SolidBrush(Color.FromArgb(60, 15, 15, 25)))
                g.FillTopRoundedRectangle(tbBrush, new Rectangle(0, 0, _canvasSize.Width, (int)DpiS(TitleBarH)), (int)DpiS(15));
            using (var tt = new SolidBrush(Color.White))
            using (var tf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // The title switches to its ready text once _dataReady has been set.
                string appTitle = _dataReady ? Loc.Get("app.title.ready", "XMoni - 桌面硬件仪表盘 V0.8.0  Power by brararex") : Loc.Get("app.title.loading", "XMoni - 桌面硬件仪表盘 V0.8.0  Power by brararex（数据加载中，请稍等…）");
                g.DrawString(appTitle, _titleFont, tt,
                    new RectangleF(0, 0, _canvasSize.Width, DpiS(TitleBarH)), tf);
            }

            // Pin button colours depend on the pinned and hovered states; a reddish fill marks
            // pinned.
            _pinRect = new Rectangle((int)DpiS(6), (int)DpiS(2), (int)DpiS(PinBtnSize), (int)DpiS(PinBtnSize));
            using (var pb = new SolidBrush(_pinned
                ? (_pinHovered ? Color.FromArgb(120, 220, 80, 80) : Color.FromArgb(60, 200, 60, 60))
                : (_pinHovered ? Color.FromArgb(80, 200, 200, 200) : Color.FromArgb(30, 150, 150, 150))))
                g.FillRoundedRectangle(pb, _pinRect, 4);
            var pinPenColor = _pinned ? Color.FromArgb(240, 255, 120, 120) : Color.FromArgb(200, 220, 220, 220);
            using (var pp = new Pen(pinPenColor, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (var pinBrush = new SolidBrush(pinPenColor))
            {
                // Pin glyph: a round head, a shaft and a small triangular tip. At 100% scaling pr
                // is 8 and circR is 8 × 5 / 8 = 5, so the head spans cy − 8 to cy + 2 and the
                // shaft runs from cy + 2 to cy + 8.
                int cx = _pinRect.X + _pinRect.Width / 2;
                int cy = _pinRect.Y + _pinRect.Height / 2;
                int pr = (int)DpiS(8);
                int circR = pr * 5 / 8;
                g.FillEllipse(pinBrush, cx - circR, cy - pr, circR * 2, circR * 2);
                using (var dotBrush = new SolidBrush(Color.FromArgb(80, 255, 255, 255)))
                    g.FillEllipse(dotBrush, cx - circR + 1, cy - pr + 1, circR - 1, circR - 1);
                g.DrawLine(pp, cx, cy - pr + circR * 2, cx, cy + pr);
                var tri = new[] { new Point(cx - 2, cy + pr - 1), new Point(cx + 2, cy + pr - 1), new Point(cx, cy + pr + 2) };
                g.FillPolygon(pinBrush, tri);
            }

            // Sits 32 scaled pixels in from the right edge and is 26 wide, leaving a 6-pixel
            // border. The pressed state shows red, and the arms of the X are a fixed 5 pixels.
            _closeRect = new Rectangle(_canvasSize.Width - (int)DpiS(32), (int)DpiS(2), (int)DpiS(26), (int)DpiS(26));
            using (var cb = new SolidBrush(_closeDown
                ? Color.FromArgb(160, 220, 60, 60)
                : (_closeHovered ? Color.FromArgb(80, 200, 200, 200) : Color.FromArgb(40, 160, 160, 160))))
                g.FillRoundedRectangle(cb, _closeRect, 4);
            using (var cp = new Pen(_closeDown ? Color.FromArgb(240, 255, 200, 200) : (_closeHovered ? Color.FromArgb(220, 255, 255, 255) : Color.FromArgb(180, 200, 200, 200)), 2f))
            {
                int cx = _closeRect.X + _closeRect.Width / 2, cy = _closeRect.Y + _closeRect.Height / 2;
                int cs = 5;
                g.DrawLine(cp, cx - cs, cy - cs, cx + cs, cy + cs);
                g.DrawLine(cp, cx + cs, cy - cs, cx - cs, cy + cs);
            }

            // Fresh readings are pulled from the monitor on every frame, at the timer's rate.
            float cpuLoad = _monitor.GetCpuLoad();
            float? cpuFreq = _monitor.GetCpuFreq();
            float memPct = _monitor.GetRamUsagePct();
            float memUsedGB = _monitor.GetRamUsedGB(), memTotalGB = _monitor.GetRamTotalGB();
            float netUp = _monitor.GetNetUploadMBps(), netDown = _monitor.GetNetDownloadMBps();
            if (!_dataReady)
            {
                // Zero CPU and memory readings are treated as not yet loaded.
                if (cpuLoad > 0f || memPct > 0f) _dataReady = true;
            }

            _cpuLoadGauge.SetValue(cpuLoad);
            _cpuFreqSpark.AddValue(cpuFreq);
            // Both a null and a non-positive frequency show "-- Mhz".
            _cpuFreqSpark.CustomValueText = cpuFreq is > 0 ? $"{cpuFreq.Value:F0} Mhz" : "-- Mhz";
            // The base frequency is passed as a second series to the same sparkline.
            _cpuFreqSpark.AddValue2(_monitor.GetCpuBaseFreq());
            _memSpark.AddValue(memPct);
            // A zero total shows "-- GB" and drops the percentage text.
            _memSpark.CustomValueText = memTotalGB > 0 ? $"{memUsedGB:F1}/{memTotalGB:F0} GB" : "-- GB";
            _memSpark.PowerText = memTotalGB > 0 ? $"{memPct:F0}%" : null;
            // Units switch at 1 MB/s: 2.5 shows "2.50" with MB/s, and 0.5 becomes 0.5 × 1024 =
            // "512.0" with KB/s.
            _netUpGauge.Unit = netUp >= 1f ? "MB/s" : "KB/s";
            _netUpGauge.SetFormattedValue(netUp, FormatNetSpeed(netUp));
            _netDownGauge.Unit = netDown >= 1f ? "MB/s" : "KB/s";
            _netDownGauge.SetFormattedValue(netDown, FormatNetSpeed(netDown));

            // Rows and live GPU entries are paired by position, and only up to the shorter count.
            // A placeholder row with no GPU behind it is never updated.
            var gpus = _monitor.GetGpuInfos();
            for (int i = 0; i < _gpuRows.Count && i < gpus.Count; i++)
            {
                var gpu = gpus[i];
                var row = _gpuRows[i];
                // A negative load is shown as 0.
                row.LoadGauge.SetValue(gpu.Load >= 0 ? gpu.Load : 0);
                row.FreqSpark.AddValue(gpu.Freq);
                row.FreqSpark.CustomValueText = gpu.Freq > 0 ? $"{gpu.Freq:F0} Mhz" : "-- Mhz";
                row.FreqSpark.PowerText = gpu.Power > 0 ? $"{gpu.Power:F0}W" : null;

                row.CudaSpark.AddValue(gpu.CudaLoad);
                // "N/A" without CUDA, "--%" when CUDA exists but the reading is negative.
                row.CudaSpark.CustomValueText = gpu.HasCuda ? (gpu.CudaLoad >= 0 ? $"{gpu.CudaLoad:F0}%" : "--%") : "N/A";
                row.VramSpark.AddValue(gpu.VramLoad);
                // Both values are divided by 1024 for display; 8192 and 24576 give "8.0/24G".
                row.VramSpark.CustomValueText = gpu.VramUsed > 0 ? $"{gpu.VramUsed / 1024f:F1}/{gpu.VramTotal / 1024f:F0}G" : "-- G";
                row.VramSpark.PowerText = gpu.VramTotal > 0 ? $"{gpu.VramLoad:F0}%" : null;

                // Non-positive temperatures are drawn as 0 on both gauges.
                row.TempGauge.SetValue(gpu.Temp > 0 ? gpu.Temp : 0);
                row.VramTempGauge.SetValue(gpu.MemJunc > 0 ? gpu.MemJunc : 0);
            }

            // Canvas width divided by 750, clamped to 0.85–1.4; a width of 600 gives 0.8, raised
            // to 0.85, and 1200 gives 1.6, cut to 1.4.
            float hdrScale = Math.Max(0.85f, Math.Min(1.4f, _canvasSize.Width / 750f));
            if (Math.Abs(hdrScale - _cachedHdrScale) > 0.02f || _cachedHdrFont == null)
            {
                _cachedHdrFont?.Dispose();
                _cachedHdrFont = new Font("Microsoft YaHei", 8f * hdrScale);
                _cachedHdrScale = hdrScale;
            }
            // Header height is twice the font's line height, but at least 28 scaled pixels.
            int hdrH = Math.Max((int)DpiS(28), (int)(_cachedHdrFont.GetHeight(g) * 2));
            // The separator grows with width: 600 gives 2 and 1200 gives 4, never below 2 scaled
            // pixels.
            int sepW = Math.Max((int)DpiS(2), _canvasSize.Width * 2 / 600);
            int mrgX = (int)DpiS(10);
            int width = _canvasSize.Width - mrgX * 2;
            // Layout starts just below the title bar and moves down through curY.
            int curY = (int)DpiS(TitleBarH) + sepW;
            {
                string cpuName = _monitor.GetCpuName();
                if (!string.IsNullOrEmpty(cpuName)) cpuName = ShortCpuName(cpuName);
                var baseFreq = _monitor.GetCpuBaseFreq();
                string hdrText = Loc.Get("gauge.cpu", "CPU") + ": " + (string.IsNullOrEmpty(cpuName) ? Loc.Get("gauge.cpu", "CPU") : cpuName);
                // The base frequency is appended only when the monitor reports one.
                if (baseFreq.HasValue) hdrText += "  |  " + Loc.Get("header.base_freq", "基准频率") + ": " + baseFreq.Value.ToString("F0") + " MHz";
                using (var hb = new SolidBrush(Color.White))
                    g.DrawString(hdrText, _cachedHdrFont, hb,
                        new RectangleF(mrgX + 4, curY + 2, width, hdrH));
                curY += hdrH - BottomMargin;

                // Canvas height divided by 680, clamped to 0.75–1.55 and applied to every tile; a
                // height of 1000 gives about 1.47.
                float gaugeScale = Math.Max(0.75f, Math.Min(1.55f, _canvasSize.Height / 680f));
                _cpuLoadGauge.ScaleFactor = gaugeScale;
                _cpuFreqSpark.ScaleFactor = gaugeScale;
                _memSpark.ScaleFactor = gaugeScale;
                _netUpGauge.ScaleFactor = gaugeScale;
                _netDownGauge.ScaleFactor = gaugeScale;
                foreach (var row in _gpuRows)
                {
                    if (row.LoadGauge != null) row.LoadGauge.ScaleFactor = gaugeScale;
                    if (row.FreqSpark != null) row.FreqSpark.ScaleFactor = gaugeScale;
                    if (row.TempGauge != null) row.TempGauge.ScaleFactor = gaugeScale;
                    if (row.VramTempGauge != null) row.VramTempGauge.ScaleFactor = gaugeScale;
                    if (row.CudaSpark != null) row.CudaSpark.ScaleFactor = gaugeScale;
                    if (row.VramSpark != null) row.VramSpark.ScaleFactor = gaugeScale;
                }
                // The disk panel gets at least 150 scaled pixels, or 28% of the height if larger;
                // a height of 1000 gives 280.
                int diskH = Math.Max((int)DpiS(150), (int)(_canvasSize.Height * 0.28f));
                int gpuSectionH = _gpuRows.Count * (hdrH + sepW);
                int cpuLoadAreaH = (1 + _gpuRows.Count * 2) * sepW;
                // Take 1000×1000 at 100% scaling with one GPU, hdrH 28 and sepW 3. Then curY = 30
                // + 3 + 28 − 10 = 51, diskH = 280, gpuSectionH = 31 and cpuLoadAreaH = 9. So
                // gaugeH = 1000 − 51 − 10 − 280 − 31 − 9 = 619, split over 2 rows into 309 each.
                int gaugeH = _canvasSize.Height - curY - BottomMargin - diskH - gpuSectionH - cpuLoadAreaH;
                int rowCount = 1 + _gpuRows.Count;
                int cpuLoadRowH = Math.Max((int)DpiS(60), gaugeH / rowCount);
                int gx = mrgX;
                // For a 1000-wide canvas, width is 980 and gw = (980 − 16) / 5 = 192. The five
                // tiles plus four 4-pixel gaps then take 976 pixels.
                int gw = (width - (int)DpiS(16)) / ColsR1;

                DrawGauge(g, _cpuLoadGauge, gx, curY, gw, cpuLoadRowH);
                gx += gw + ColGap;
                DrawSparkline(g, _cpuFreqSpark, gx, curY, gw, cpuLoadRowH);
                gx += gw + ColGap;
                DrawSparkline(g, _memSpark, gx, curY, gw, cpuLoadRowH);
                gx += gw + ColGap;
                DrawGauge(g, _netUpGauge, gx, curY, gw, cpuLoadRowH);
                gx += gw + ColGap;
                DrawGauge(g, _netDownGauge, gx, curY, gw, cpuLoadRowH);
                // Subtracting sepW pulls the next GPU header up by the separator width.
                curY += cpuLoadRowH - sepW;

                int gpuRowH = cpuLoadRowH;
                foreach (var row in _gpuRows)
                {
                    // Prefers the live name, falling back to the name stored at construction when
                    // the list has shrunk.
                    string gpuName = gpus.Count > row.Index ? gpus[row.Index].Name.Trim() : row.Name;
                    string hdrLabel = "GPU" + (row.Index + 1) + ": " + gpuName;
                    bool isNvidia = gpuName.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool showTemp = true;
                    if (gpus.Count > row.Index)
                    {
                        var cgpu = gpus[row.Index];
                        // Intel GPUs whose two temperature readings are both negative hide the
                        // temperature gauges.
                        if (gpuName.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 && cgpu.Temp < 0 && cgpu.MemJunc < 0)
                            showTemp = false;
                    }
                    if (gpus.Count > row.Index)
                    {
                        var gpu = gpus[row.Index];
                        if (gpu.VramTotal > 0)
                            hdrLabel += "  |  " + (gpu.VramTotal / 1024f).ToString("F0") + "GB VRAM";
                        if (gpu.HasCuda && isNvidia)
                            hdrLabel += "  |  CUDA";
                    }
                    using (var hb = new SolidBrush(Color.White))
                        g.DrawString(hdrLabel, _cachedHdrFont, hb,
                            new RectangleF(mrgX + 4, curY, width, hdrH));
                    curY += hdrH - BottomMargin;

                    gx = mrgX;
                    gw = (width - (int)DpiS(16)) / ColsR1;

                    DrawGauge(g, row.LoadGauge, gx, curY, gw, gpuRowH);
                    gx += gw + ColGap;
                    DrawSparkline(g, row.FreqSpark, gx, curY, gw, gpuRowH);
                    gx += gw + ColGap;
                    // For NVIDIA names, the third column splits into CUDA on top and VRAM below, 2
                    // pixels apart; a 309-pixel row gives two halves of 153.
                    if (isNvidia)
                    {
                        int halfRowH = (gpuRowH - 2) / 2;
                        DrawSparkline(g, row.CudaSpark, gx, curY, gw, halfRowH);
                        DrawSparkline(g, row.VramSpark, gx, curY + halfRowH + 2, gw, halfRowH);
                    }
                    else
                    {
                        DrawSparkline(g, row.VramSpark, gx, curY, gw, gpuRowH);
                    }
                    gx += gw + ColGap;
                    // When temperatures are hidden, the last two columns stay empty.
                    if (showTemp)
                    {
                        DrawGauge(g, row.TempGauge, gx, curY, gw, gpuRowH);
                        gx += gw + ColGap;
                        DrawGauge(g, row.VramTempGauge, gx, curY, gw, gpuRowH);
                    }

                    curY += gpuRowH + sepW;
                }
                // The disk panel takes all remaining height, less a 10-pixel scaled margin.
                _diskPanel.Draw(g, new Rectangle(mrgX, curY, width, _canvasSize.Height - curY - (int)DpiS(10)));
                // Disk data is refreshed on every tenth frame and after Draw, so new values appear
                // from the next frame on.
                if (_paintCount % 10 == 0)
                {
                    var disks = _monitor.GetPhysicalDiskInfo();
                    _diskPanel.Update(disks);
                }
            }
        }

        /// <summary>
        /// Rebuilds the native bitmap if the canvas size changed, copies the frame into the memory
        /// DC and presents it at the window's screen position. A false return or an exception turns
        /// layered mode off.
        /// </summary>
        private void TryLayer(Bitmap bmp)
        {
            try
            {
                if (_layeredBmpHdc == IntPtr.Zero || _canvasSize != _layeredSize) ReinitLayered();
                if (_layeredBmpHdc == IntPtr.Zero) return;
                using (var gr = Graphics.FromHdc(_layeredBmpHdc))
                { gr.SmoothingMode = SmoothingMode.AntiAlias; gr.Clear(Color.Transparent); gr.DrawImage(bmp, 0, 0); }
                Size sz = new Size(bmp.Width, bmp.Height);
                Point src = new Point(0, 0), dst = new Point(Left, Top);
                // AlphaFormat 1 (AC_SRC_ALPHA) tells Windows the source carries per-pixel alpha,
                // and a SourceConstantAlpha of 255 leaves that alpha unscaled.
                BLENDFUNCTION blend = new BLENDFUNCTION { BlendOp = 0, BlendFlags = 0, SourceConstantAlpha = 255, AlphaFormat = 1 };
                if (!UpdateLayeredWindow(Handle, IntPtr.Zero, ref dst, ref sz, _layeredBmpHdc, ref src, 0, ref blend, ULW_ALPHA))
                    _useLayered = false;
            }
            catch { _useLayered = false; }
        }
        /// <summary>
        /// Draws only when layered mode is off; exceptions are swallowed so one failing frame does
        /// not break later paints.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        { if (_useLayered) return; try { Render(e.Graphics); } catch { } }

        private static void DrawGauge(Graphics g, GaugeRenderer r, int x, int y, int w, int h) =>
            r.Draw(g, new Rectangle(x, y, w, h));
        private static void DrawSparkline(Graphics g, SparklineRenderer r, int x, int y, int w, int h) =>
            r.Draw(g, new Rectangle(x, y, w, h));

        /// <summary>
        /// Returns the number only, with the unit chosen by the caller: 1.5 gives "1.50", and 0.25
        /// becomes 0.25 × 1024 = "256.0".
        /// </summary>
        private static string FormatNetSpeed(float v)
        {
            // MB 以上显示 MB/s，不足 1 MB 显示 KB/s（1 位小数）
            if (v >= 1f) return v.ToString("F2");
            return (v * 1024f).ToString("F1");
        }
        /// <summary>
        /// Fewer decimals as the value grows: 5.2 gives "5.200", 42 gives "42.00", 250 gives
        /// "250.0" and 1500 gives "1500".
        /// </summary>
        private static string FormatSpeed(float v)
        {
            if (v < 1f) return v.ToString("F3");
            if (v < 10f) return v.ToString("F3");
            if (v < 100f) return v.ToString("F2");
            if (v < 1000f) return v.ToString("F1");
            return v.ToString("F0");
        }

        /// <summary>
        /// Only the left button is handled. The close and pin rectangles take priority, and any
        /// other press starts a resize on an edge or a drag elsewhere.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) { base.OnMouseDown(e); return; }
            if (_closeRect.Contains(e.Location))
            { _closeDown = true; Invalidate(); Application.DoEvents(); _monitor.Stop(); Close(); }
            else if (_pinRect.Contains(e.Location))
            {
                _pinned = !_pinned; _settings.Pinned = _pinned; _settings.Save(); ApplyPin();
                if (PinCheckItem != null) PinCheckItem.Checked = _pinned;
            }
            else
            {
                _resizeEdge = GetEdge(e.Location);
                if (!string.IsNullOrEmpty(_resizeEdge)) _resizing = true;
                else { _dragging = true; _dragOffset = e.Location; }
                base.OnMouseDown(e);
            }
        }
        /// <summary>
        /// Corners win over sides. On a 600×600 canvas with an 8-pixel margin, (595, 3) gives "ne",
        /// (300, 595) gives "s" and (300, 300) gives null.
        /// </summary>
        private string GetEdge(Point p)
        {
            bool r = p.X >= _canvasSize.Width - ResizeMargin, l = p.X <= ResizeMargin;
            bool b = p.Y >= _canvasSize.Height - ResizeMargin, t = p.Y <= ResizeMargin;
            if (r && b) return "se"; if (l && b) return "sw"; if (r && t) return "ne"; if (l && t) return "nw";
            if (r) return "e"; if (b) return "s"; if (l) return "w"; if (t) return "n"; return null;
        }
        /// <summary>
        /// During a drag, the window moves by the cursor's offset from _dragOffset. During a
        /// resize, the size comes from the cursor position. Otherwise the method updates hover
        /// state, tooltips and the edge cursor.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_dragging)
            { Location = new Point(Left + e.X - _dragOffset.X, Top + e.Y - _dragOffset.Y); }
            else if (_resizing)
            {
                int nw = _canvasSize.Width, nh = _canvasSize.Height;
                // East and south: the cursor's client coordinate becomes the new width or height,
                // clamped to MinimumSize.
                if (_resizeEdge.Contains("e")) nw = Math.Max(MinimumSize.Width, e.X);
                if (_resizeEdge.Contains("s")) nh = Math.Max(MinimumSize.Height, e.Y);
                // West and north: e.X or e.Y is how far the cursor has moved past the left or top
                // edge. The window shifts by that amount and shrinks by it; a negative value grows
                // the window.
                if (_resizeEdge.Contains("w")) { int d = e.X; nw = Math.Max(MinimumSize.Width, _canvasSize.Width - d); Left += d; }
                if (_resizeEdge.Contains("n")) { int d = e.Y; nh = Math.Max(MinimumSize.Height, _canvasSize.Height - d); Top += d; }
                Size = new Size(nw, nh);
                // The new size is stored in memory only; OnMouseUp saves it to disk.
                _settings.WindowW = nw; _settings.WindowH = nh;
            }
            else
            {
                bool ph = _pinRect.Contains(e.Location);
                bool ch = _closeRect.Contains(e.Location);
                _pinHovered = ph; _closeHovered = ch;
                if (ph) ShowTooltip(_pinRect, Loc.Get("tooltip.pin", "至于最前"));
                else if (ch) ShowTooltip(_closeRect, Loc.Get("tooltip.close", "关闭程序"));
                else HideTooltip();
                // The cursor shape mirrors the edge GetEdge reports, so users see where a press
                // would resize.
                string edge = GetEdge(e.Location);
                if (edge == "se" || edge == "nw") Cursor = Cursors.SizeNWSE;
                else if (edge == "sw" || edge == "ne") Cursor = Cursors.SizeNESW;
                else if (edge == "e" || edge == "w") Cursor = Cursors.SizeWE;
                else if (edge == "s" || edge == "n") Cursor = Cursors.SizeNS;
                else Cursor = Cursors.Default;
            }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e)
        { HideTooltip(); _pinHovered = false; _closeHovered = false; base.OnMouseLeave(e); }
        /// <summary>
        /// Position and size are saved only after a drag or resize. All interaction flags are reset
        /// on any button release.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (_dragging || _resizing) { _settings.WindowX = Left; _settings.WindowY = Top; _settings.Save(); }
            _dragging = false; _resizing = false; _resizeEdge = null; _closeDown = false;
            base.OnMouseUp(e);
        }
        /// <summary>
        /// Saves the position and size, stops the monitor and disposes the tray icon and tooltip
        /// before the base class raises the FormClosing event.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _settings.WindowX = Left; _settings.WindowY = Top;
            _settings.WindowW = _canvasSize.Width; _settings.WindowH = _canvasSize.Height;
            _settings.Save();
            _monitor.Stop();
            _trayIcon?.Dispose(); _trayIcon = null;
            _tooltipForm?.Dispose(); _tooltipForm = null;
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Reuses a single borderless, topmost form that holds one label. It is sized to the
        /// measured text plus 20 by 12 pixels and centred horizontally above the target with a
        /// 4-pixel gap.
        /// </summary>
        private void ShowTooltip(Rectangle targetRect, string text)
        {
            if (_tooltipForm == null || _tooltipForm.IsDisposed)
            {
                _tooltipForm = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    TopMost = true,
                    StartPosition = FormStartPosition.Manual,
                    BackColor = Color.FromArgb(40, 44, 52),
                    Padding = new Padding(0)
                };
                var lbl = new Label
                {
                    Text = text,
                    ForeColor = Color.White,
                    Font = new Font("Microsoft YaHei", 8f),
                    AutoSize = false,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Dock = DockStyle.Fill
                };
                _tooltipForm.Controls.Add(lbl);
            }
            else
            {
                // The label is the form's only control, so index 0 always finds it.
                _tooltipForm.Controls[0].Text = text;
            }

            var lblTip = (Label)_tooltipForm.Controls[0];
            SizeF size;
            using (var gfx = lblTip.CreateGraphics())
            {
                size = gfx.MeasureString(text, lblTip.Font);
            }
            int w = (int)size.Width + 20;
            int h = (int)size.Height + 12;
            _tooltipForm.Size = new Size(w, h);

            // PointToScreen converts client coordinates. The negative y places the tooltip above
            // the window's top edge, where the title-bar buttons sit.
            var screenPoint = PointToScreen(new Point(
                targetRect.X + targetRect.Width / 2 - w / 2,
                (targetRect.Y - h - 4)));
            _tooltipForm.Location = screenPoint;

            if (!_tooltipForm.Visible) _tooltipForm.Show();
        }

        private void HideTooltip()
        {
            _tooltipForm?.Hide();
        }

        /// <summary>
        /// Stops the timer and monitor first so no tick renders into objects being disposed, then
        /// releases the fonts, renderers, menu and debug window.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _renderTimer?.Stop();
                _monitor?.Stop();
                _trayIcon?.Dispose(); _trayIcon = null;
                _tooltipForm?.Dispose(); _tooltipForm = null;
                _renderBmp?.Dispose(); _renderBmp = null;
                _cachedHdrFont?.Dispose(); _cachedHdrFont = null;
                _gaugeTitleFont?.Dispose(); _gaugeValueFont?.Dispose(); _hdrFont?.Dispose(); _titleFont?.Dispose(); _detailFont?.Dispose();
                _cpuLoadGauge?.Dispose(); _cpuFreqSpark?.Dispose(); _memSpark?.Dispose(); _netUpGauge?.Dispose(); _netDownGauge?.Dispose();
                foreach (var row in _gpuRows) { row.LoadGauge?.Dispose(); row.FreqSpark?.Dispose(); row.TempGauge?.Dispose(); row.VramTempGauge?.Dispose(); row.CudaSpark?.Dispose(); row.VramSpark?.Dispose(); }
                _diskPanel?.Dispose();
                _contextMenu?.Dispose();
                _debugForm?.Close();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Groups the six renderers for one GPU.
        /// </summary>
        private class GpuRow
        {
            public string Name;
            /// <summary>
            /// Position in the monitor's GPU list at construction, used for the one-based label and
            /// the live lookup in Render.
            /// </summary>
            public int Index;
            public bool IsNvidia;
            public GaugeRenderer LoadGauge, TempGauge, VramTempGauge;
            public SparklineRenderer FreqSpark, CudaSpark, VramSpark;
        }
    }
}
