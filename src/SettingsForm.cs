/*
 * Builds a modal settings window that edits a private copy of the application settings across four
 * tabs: colors and effects, fonts and language, refresh and tray, and an about page. Color and
 * font choices are written into that copy the moment a dialog returns OK, while opacity, glow,
 * refresh interval and tray are read back from their controls only when ApplySettings runs. Apply
 * and OK both save the copy and hand it to the OnApplied callback; Cancel only closes. Applying a
 * new language saves and closes with DialogResult.Abort, and LanguageChanged tells the caller
 * whether the code actually changed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace XMoni
{
    /// <summary>XMoni 设置窗口：外观 / 字体和语言 / 其他设置 / 关于，每 tab 在 FlowLayoutPanel 里纵向堆叠所有控件，AutoScroll 自动出滚动条。</summary>
    internal class SettingsForm : Form
    {
        /// <summary>
        /// Working copy of the caller's settings, made by Clone in the constructor, so edits here
        /// do not reach the caller's instance until they are saved and passed through OnApplied.
        /// </summary>
        public AppSettings Settings { get; private set; }
        /// <summary>
        /// Invoked by ApplySettings after every successful save, from both the Apply and OK
        /// buttons, with this form's working copy as the argument.
        /// </summary>
        public Action<AppSettings> OnApplied;

        /// <summary>
        /// Fills the client area; the bottom button panel is added after it, so the docking order
        /// decides how space is split between them.
        /// </summary>
        private TabControl _tabs;

        // 颜色按钮
        private Button[] _colorBtns;
        /// <summary>
        /// Parallel to _colorBtns: the button at index i edits the settings key at index i, and
        /// ColorButton_Click and the reset handler both depend on this pairing.
        /// </summary>
        private string[] _colorKeys;  // Settings 颜色 key

        // 玻璃效果
        private CheckBox _glowCheck;

        // 透明度
        private TrackBar _opacityTrack;
        /// <summary>
        /// Shows the track bar value as a percentage and is rewritten on every ValueChanged event.
        /// </summary>
        private Label _opacityLabel;

        // 字体预览
        private Label _titleFontLabel, _valueFontLabel, _detailFontLabel, _diskTitleFontLabel, _diskDriveFontLabel;

        // 其他设置
        private NumericUpDown _intervalNum;
        /// <summary>
        /// Its checked state is copied into TrayEnabled only by ApplySettings.
        /// </summary>
        private CheckBox _trayCheck;

        // 语言设置
        private ComboBox _languageCombo;
        /// <summary>
        /// Set only by the language apply button, and only when the chosen code differs from the
        /// current one.
        /// </summary>
        private bool _languageChanged = false;

        /// <summary>
        /// Lets the caller tell a real language switch from an Abort where the same language was
        /// picked again.
        /// </summary>
        public bool LanguageChanged => _languageChanged;

        public SettingsForm(AppSettings settings)
        {
            // Cloning first means edits made in the dialog stay out of the caller's object until
            // they are applied.
            Settings = settings.Clone();
            // Field initializers such as ColorItems run before this constructor body, so the
            // display-name table is ready when the appearance tab looks names up.
            InitializeUI();
        }

        // 颜色控件映射：Settings key → 界面显示确认
        private readonly (string key, string name)[] ColorItems = new[]
        {
            ("cpu_color", Loc.Get("color.cpu_load", "CPU负载颜色")),
            ("cpu_temp_color", Loc.Get("color.cpu_temp", "CPU频率/温度颜色")),
            ("gpu_color", Loc.Get("color.gpu_load", "GPU负载颜色")),
            ("gpu_freq_color", Loc.Get("color.gpu_freq", "GPU频率颜色")),
            ("gpu_temp_color", Loc.Get("color.gpu_temp", "GPU温度颜色")),
            ("vram_temp_color", Loc.Get("color.vram_temp", "显存温度颜色")),
            ("mem_color", Loc.Get("color.mem", "内存占用颜色")),
            ("net_up_color", Loc.Get("color.net_up", "网络上行颜色")),
            ("net_down_color", Loc.Get("color.net_down", "网络下行颜色")),
            ("bg_color", Loc.Get("color.bg", "程序背景颜色")),
            ("gauge_bg_color", Loc.Get("color.gauge_bg", "仪表背景颜色")),
            ("text_color", Loc.Get("color.text", "文字颜色")),
            ("disk_bg_color", Loc.Get("color.disk_bg", "硬盘背景色")),
            ("disk_highlight_color", Loc.Get("color.disk_highlight", "硬盘高亮色")),
            ("disk_text_color", Loc.Get("color.disk_text", "硬盘标题文字色"))
        };

        // ──────── per-tab 帮手：一列从上到下堆叠 ────────

        private void InitializeUI()
        {
            // Every visible string comes from Loc.Get with a Chinese fallback, so text is fixed in
            // the language that is active when the form is built.
            Text = Loc.Get("settings.title", "XMoni 设置");
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            // Manual placement lets the Load handler position the window beside its owner.
            StartPosition = FormStartPosition.Manual;

            // Placed in Load rather than the constructor because Owner and the final Width are
            // only known once the form is shown.
            Load += (s, e) =>
            {
                if (Owner != null)
                {
                    // Puts the window 10 pixels to the left of the owner, top edges aligned; an
                    // owner at Left 300 with a 620-wide form gives X = 300 - 620 - 10 = -330,
                    // which the next check pulls back to 0.
                    Location = new Point(Owner.Left - this.Width - 10, Owner.Top);
                    if (Location.X < 0)
                        Location = new Point(0, Location.Y);
                }
            };

            // Base size 620 x 760 is scaled by Program.DpiScale, so a scale of 1.5 gives 930 x
            // 1140; the minimum size is scaled the same way.
            Size = new Size((int)(620 * Program.DpiScale), (int)(760 * Program.DpiScale));
            MinimumSize = new Size((int)(560 * Program.DpiScale), (int)(520 * Program.DpiScale));
            AutoScroll = true;
            Font = new Font("Microsoft YaHei", 9f);

            _tabs = new TabControl { Dock = DockStyle.Fill };
            Controls.Add(_tabs);

            var appearance = new TabPage(Loc.Get("settings.tab_appearance", "外观"));
            BuildAppearanceTab(appearance);
            _tabs.TabPages.Add(appearance);

            var fontLang = new TabPage(Loc.Get("settings.tab_font_lang", "字体和语言"));
            BuildFontTab(fontLang);
            _tabs.TabPages.Add(fontLang);

            var refresh = new TabPage(Loc.Get("settings.tab_refresh", "其他设置"));
            BuildRefreshTab(refresh);
            _tabs.TabPages.Add(refresh);

            var about = new TabPage(Loc.Get("settings.tab_about", "关于"));
            BuildAboutTab(about);
            _tabs.TabPages.Add(about);

            // 底部按钮
            var panel = new Panel { Dock = DockStyle.Bottom, Height = 48 };
            // RightToLeft flow puts the first added control at the right edge, so Cancel lands
            // rightmost, then OK, then Apply.
            var btnFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 10, 12, 0)
            };
            if (_languageChanged) Settings.Save();

            var btnCancel = new Button
            {
                Text = Loc.Get("settings.cancel", "取消"), Size = new Size(80, 32)
            };
            // Cancel does not undo anything an earlier Apply already saved and sent through
            // OnApplied.
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            var btnOk = new Button
            {
                Text = Loc.Get("settings.ok", "确定"), Size = new Size(80, 32)
            };
            // ApplySettings runs before the result is set, so the save and callback finish before
            // the dialog closes.
            btnOk.Click += (s, e) => { ApplySettings(); DialogResult = DialogResult.OK; Close(); };
            var btnApply = new Button
            {
                Text = Loc.Get("settings.apply", "应用"), Size = new Size(80, 32)
            };
            btnApply.Click += (s, e) => { ApplySettings(); };

            btnFlow.Controls.Add(btnCancel);
            btnFlow.Controls.Add(btnOk);
            btnFlow.Controls.Add(btnApply);
            panel.Controls.Add(btnFlow);
            Controls.Add(panel);
        }

        // ──────── Tab 1：外观 ────────

        private void BuildAppearanceTab(TabPage tab)
        {
            // TopDown with WrapContents off stacks the groups in one column, and AutoScroll adds a
            // scrollbar when they overflow the tab.
            var wrap = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, Padding = new Padding(8, 8, 8, 8)
            };

            // CPU 颜色组（2）
            var cpuKeys = new[] { "cpu_color", "cpu_temp_color" };
            // GPU 颜色组（4）
            var gpuKeys = new[] { "gpu_color", "gpu_freq_color", "gpu_temp_color", "vram_temp_color" };
            // 系统颜色组（9）
            var sysKeys = new[] { "bg_color", "gauge_bg_color", "text_color", "mem_color", "net_up_color", "net_down_color", "disk_bg_color", "disk_highlight_color", "disk_text_color" };
            // 总列表
            var allKeys = new[] { "cpu_color", "cpu_temp_color", "gpu_color", "gpu_freq_color", "gpu_temp_color", "vram_temp_color", "bg_color", "gauge_bg_color", "text_color", "mem_color", "net_up_color", "net_down_color", "disk_bg_color", "disk_highlight_color", "disk_text_color" };

            // Both parallel arrays are sized by the 15 entries of allKeys; the three groups
            // together must add exactly that many keys, because more would overflow btnIdx and
            // fewer would leave null buttons for the reset loop.
            _colorKeys = new string[allKeys.Length];
            _colorBtns = new Button[allKeys.Length];
            int btnIdx = 0;

            // Each call adds one group box laid out as two button-and-label pairs per row, and
            // appends every button and its key to the parallel arrays at the shared btnIdx
            // counter.
            Action<string, string[]> addGroup = (string title, string[] keys) =>
            {
                // Rounds up so an odd count still gets a row: 9 keys give (9 + 1) / 2 = 5 rows and
                // a box height of 5 * 30 + 48 = 198.
                int rows = (keys.Length + 1) / 2;
                var gb = new GroupBox { Text = title, Size = new Size(570, rows * 30 + 48), Margin = new Padding(0, 0, 0, 6) };
                var grid = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill, ColumnCount = 4, Padding = new Padding(8, 8, 8, 4)
                };
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 38)); // btn
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));  // label
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 38)); // btn
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));  // label
                for (int ri = 0; ri < rows; ri++)
                    grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
                grid.RowCount = rows;

                for (int i = 0; i < keys.Length; i++)
                {
                    // Even indices use columns 0 and 1, odd ones columns 2 and 3; for example i =
                    // 3 goes to row 1 with the button in column 2 and its label in column 3.
                    int col = (i % 2) * 2;
                    int row = i / 2;
                    string key = keys[i];
                    // 查找显示名称
                    string name = "";
                    // Linear search of ColorItems for the display name; a key missing from the
                    // table leaves the label text empty.
                    for (int f = 0; f < ColorItems.Length; f++)
                        if (ColorItems[f].key == key) { name = ColorItems[f].name; break; }

                    var btn = new Button
                    {
                        Size = new Size(32, 24), FlatStyle = FlatStyle.Flat,
                        Margin = new Padding(2, 3, 4, 3)
                    };
                    btn.FlatAppearance.BorderSize = 1;
                    // The swatch starts at the working copy's current color, and its border is
                    // derived from that color by UpdateColorButton.
                    UpdateColorButton(btn, Settings.GetColor(key));
                    btn.Click += ColorButton_Click;
                    // Registration order here is the order the buttons and keys are stored in,
                    // which is what lets ColorButton_Click map a button back to its key.
                    _colorKeys[btnIdx] = key;
                    _colorBtns[btnIdx] = btn;
                    btnIdx++;
                    grid.Controls.Add(btn, col, row);

                    var lbl = new Label
                    {
                        Text = name, TextAlign = ContentAlignment.MiddleLeft,
                        AutoSize = false, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                        Height = 24, Margin = new Padding(0, 3, 6, 3)
                    };
                    grid.Controls.Add(lbl, col + 1, row);
                }

                gb.Controls.Add(grid);
                wrap.Controls.Add(gb);
            };

            // The CPU and GPU headings share one localized suffix with a fixed prefix, while the
            // system group has its own string.
            addGroup("CPU " + Loc.Get("settings.colors", "颜色设置"), cpuKeys);
            addGroup("GPU " + Loc.Get("settings.colors", "颜色设置"), gpuKeys);
            addGroup(Loc.Get("settings.colors_system", "系统颜色设置"), sysKeys);

            // 恢复默认颜色
            var resetBtn = new Button
            {
                Text = Loc.Get("settings.reset_colors", "恢复默认颜色"), Size = new Size(150, 32),
                FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 4, 0, 8)
            };
            resetBtn.Click += (s, e) =>
            {
                // A freshly constructed AppSettings supplies the default colors; only the color
                // properties are copied across, so fonts, opacity and the other settings are left
                // as they are.
                var def = new AppSettings();
                Settings.CpuColor = def.CpuColor;
                Settings.CpuTempColor = def.CpuTempColor;
                Settings.GpuColor = def.GpuColor;
                Settings.GpuFreqColor = def.GpuFreqColor;
                Settings.GpuTempColor = def.GpuTempColor;
                Settings.VramTempColor = def.VramTempColor;
                Settings.MemColor = def.MemColor;
                Settings.NetUpColor = def.NetUpColor;
                Settings.NetDownColor = def.NetDownColor;
                Settings.BgColor = def.BgColor;
                Settings.GaugeBgColor = def.GaugeBgColor;
                Settings.TextColor = def.TextColor;
                Settings.DiskBgColor = def.DiskBgColor;
                Settings.DiskHighlightColor = def.DiskHighlightColor;
                Settings.DiskTextColor = def.DiskTextColor;
                // Walks the parallel arrays to repaint every swatch from the restored values,
                // which relies on each slot having been filled by addGroup.
                for (int i = 0; i < _colorBtns.Length; i++)
                    UpdateColorButton(_colorBtns[i], Settings.GetColor(_colorKeys[i]));
            };
            wrap.Controls.Add(resetBtn);

            // 特效组
            var fxGrp = new GroupBox { Text = Loc.Get("settings.effects", "特效"), Size = new Size(580, 64), Margin = new Padding(0, 0, 0, 8) };
            // Starts from the working copy, but its state is copied back into GlowEnabled only in
            // ApplySettings.
            _glowCheck = new CheckBox { Text = Loc.Get("settings.glow", "启用发光效果"), Checked = Settings.GlowEnabled, Location = new Point(8, 24), AutoSize = true };
            fxGrp.Controls.Add(_glowCheck);
            wrap.Controls.Add(fxGrp);

            // 透明度组
            var opaGrp = new GroupBox { Text = Loc.Get("settings.opacity", "窗口透明度"), Size = new Size(580, 85), Margin = new Padding(0, 0, 0, 8) };
            var opaPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 5, 8, 5) };

            var opaInner = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3
            };
            opaInner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 50));
            opaInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            opaInner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 55));

            var opaMin = new Label { Text = "0%", TextAlign = ContentAlignment.MiddleLeft, AutoSize = true };
            opaInner.Controls.Add(opaMin, 0, 0);

            // The stored percentage is clamped to 0..100 before being assigned, because a TrackBar
            // throws when Value falls outside Minimum..Maximum.
            _opacityTrack = new TrackBar
            {
                Minimum = 0, Maximum = 100,
                Value = Math.Max(0, Math.Min(100, Settings.OpacityPercent)),
                TickStyle = TickStyle.None, Dock = DockStyle.Fill
            };
            _opacityLabel = new Label
            {
                Text = Settings.OpacityPercent.ToString() + "%",
                TextAlign = ContentAlignment.MiddleCenter, AutoSize = true
            };
            // Only the label follows the slider live; the value reaches Settings.OpacityPercent
            // when Apply or OK runs.
            _opacityTrack.ValueChanged += (s, e) => { _opacityLabel.Text = _opacityTrack.Value.ToString() + "%"; };
            opaInner.Controls.Add(_opacityTrack, 1, 0);
            opaInner.Controls.Add(_opacityLabel, 2, 0);

            opaPanel.Controls.Add(opaInner);
            opaGrp.Controls.Add(opaPanel);
            wrap.Controls.Add(opaGrp);

            tab.Controls.Add(wrap);
        }

        // ──────── Tab 2：字体与语言 ────────

        private void BuildFontTab(TabPage tab)
        {
            // Unlike the other tabs, WrapContents is left at its default here.
            var wrap = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoScroll = true,
                Padding = new Padding(12), FlowDirection = FlowDirection.TopDown
            };
            tab.Controls.Add(wrap);

            // 字体选择
            var fontGrp = new GroupBox { Text = Loc.Get("settings.font_group", "字体选择"), Size = new Size(580, 280), Margin = new Padding(0, 0, 0, 8) };
            // Five rows at 20 percent each, one per font target, with columns for the caption, the
            // current font text, and a picker button.
            var fontGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 5,
                Padding = new Padding(8, 12, 8, 8)
            };
            fontGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
            fontGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            fontGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            fontGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
            fontGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
            fontGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
            fontGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
            fontGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 20));

            fontGrid.Controls.Add(new Label { Text = Loc.Get("settings.title_font", "标题字体:"), TextAlign = ContentAlignment.MiddleRight, AutoSize = true, Margin = new Padding(4, 4, 8, 4) }, 0, 0);
            // Shows the name and the size truncated to whole points, so 10.5 appears as 10pt;
            // every other font row and both pickers use the same format.
            _titleFontLabel = new Label { Text = Settings.TitleFontName + ", " + ((int)Settings.TitleFontSize).ToString() + "pt", TextAlign = ContentAlignment.MiddleLeft, AutoSize = true, Margin = new Padding(4, 4, 4, 4) };
            fontGrid.Controls.Add(_titleFontLabel, 1, 0);
            var btnTitle = new Button { Text = Loc.Get("settings.select", "选择..."), Size = new Size(85, 32), Margin = new Padding(4, 4, 4, 4) };
            // Index 0 selects the title font in PickFont, 1 the value font, and any other number
            // the detail font.
            btnTitle.Click += (s, e) => PickFont(_titleFontLabel, 0);
            fontGrid.Controls.Add(btnTitle, 2, 0);

            fontGrid.Controls.Add(new Label { Text = Loc.Get("settings.value_font", "数值字体:"), TextAlign = ContentAlignment.MiddleRight, AutoSize = true, Margin = new Padding(4, 4, 8, 4) }, 0, 1);
            _valueFontLabel = new Label { Text = Settings.ValueFontName + ", " + ((int)Settings.ValueFontSize).ToString() + "pt", TextAlign = ContentAlignment.MiddleLeft, AutoSize = true, Margin = new Padding(4, 4, 4, 4) };
            fontGrid.Controls.Add(_valueFontLabel, 1, 1);
            var btnValue = new Button { Text = Loc.Get("settings.select", "选择..."), Size = new Size(85, 32), Margin = new Padding(4, 4, 4, 4) };
            btnValue.Click += (s, e) => PickFont(_valueFontLabel, 1);
            fontGrid.Controls.Add(btnValue, 2, 1);

            fontGrid.Controls.Add(new Label { Text = Loc.Get("settings.detail_font", "细节字体:"), TextAlign = ContentAlignment.MiddleRight, AutoSize = true, Margin = new Padding(4, 4, 8, 4) }, 0, 2);
            _detailFontLabel = new Label { Text = Settings.DetailFontName + ", " + ((int)Settings.DetailFontSize).ToString() + "pt", TextAlign = ContentAlignment.MiddleLeft, AutoSize = true, Margin = new Padding(4, 4, 4, 4) };
            fontGrid.Controls.Add(_detailFontLabel, 1, 2);
            var btnDetail = new Button { Text = Loc.Get("settings.select", "选择..."), Size = new Size(85, 32), Margin = new Padding(4, 4, 4, 4) };
            btnDetail.Click += (s, e) => PickFont(_detailFontLabel, 2);
            fontGrid.Controls.Add(btnDetail, 2, 2);

            fontGrid.Controls.Add(new Label { Text = Loc.Get("settings.disk_title_font", "硬盘标题字体:"), TextAlign = ContentAlignment.MiddleRight, AutoSize = true, Margin = new Padding(4, 4, 8, 4) }, 0, 3);
            _diskTitleFontLabel = new Label { Text = Settings.DiskTitleFontName + ", " + ((int)Settings.DiskTitleFontSize).ToString() + "pt", TextAlign = ContentAlignment.MiddleLeft, AutoSize = true, Margin = new Padding(4, 4, 4, 4) };
            fontGrid.Controls.Add(_diskTitleFontLabel, 1, 3);
            var btnDiskTitle = new Button { Text = Loc.Get("settings.select", "选择..."), Size = new Size(85, 32), Margin = new Padding(4, 4, 4, 4) };
            // The disk rows use PickDiskFont, where 0 selects the disk title font and any other
            // number the drive font.
            btnDiskTitle.Click += (s, e) => PickDiskFont(_diskTitleFontLabel, 0);
            fontGrid.Controls.Add(btnDiskTitle, 2, 3);

            fontGrid.Controls.Add(new Label { Text = Loc.Get("settings.disk_drive_font", "硬盘容量字体:"), TextAlign = ContentAlignment.MiddleRight, AutoSize = true, Margin = new Padding(4, 4, 8, 4) }, 0, 4);
            _diskDriveFontLabel = new Label { Text = Settings.DiskDriveFontName + ", " + ((int)Settings.DiskDriveFontSize).ToString() + "pt", TextAlign = ContentAlignment.MiddleLeft, AutoSize = true, Margin = new Padding(4, 4, 4, 4) };
            fontGrid.Controls.Add(_diskDriveFontLabel, 1, 4);
            var btnDiskDrive = new Button { Text = Loc.Get("settings.select", "选择..."), Size = new Size(85, 32), Margin = new Padding(4, 4, 4, 4) };
            btnDiskDrive.Click += (s, e) => PickDiskFont(_diskDriveFontLabel, 1);
            fontGrid.Controls.Add(btnDiskDrive, 2, 4);

            fontGrp.Controls.Add(fontGrid);
            wrap.Controls.Add(fontGrp);

            // 恢复默认字体按钮
            var btnResetFonts = new Button
            {
                Text = Loc.Get("settings.reset_fonts", "恢复默认字体"), Size = new Size(150, 32),
                FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 4, 0, 4)
            };
            // The defaults are written here by hand rather than taken from a new AppSettings, and
            // the label strings below repeat the same numbers, so a change must update both halves
            // to keep them matching.
            btnResetFonts.Click += (s, e) =>
            {
                Settings.TitleFontName = "Microsoft YaHei";
                Settings.TitleFontSize = 8;
                Settings.TitleFontStyle = FontStyle.Regular;
                Settings.ValueFontName = "Microsoft YaHei";
                Settings.ValueFontSize = 12;
                Settings.ValueFontStyle = FontStyle.Regular;
                Settings.DetailFontName = "Microsoft YaHei";
                Settings.DetailFontSize = 7;
                Settings.DetailFontStyle = FontStyle.Regular;
                Settings.DiskTitleFontName = "Microsoft YaHei";
                Settings.DiskTitleFontSize = 9;
                Settings.DiskTitleFontStyle = FontStyle.Bold;
                Settings.DiskDriveFontName = "Microsoft YaHei";
                Settings.DiskDriveFontSize = 8;
                Settings.DiskDriveFontStyle = FontStyle.Regular;
                _titleFontLabel.Text = "Microsoft YaHei, 8pt";
                _valueFontLabel.Text = "Microsoft YaHei, 12pt";
                _detailFontLabel.Text = "Microsoft YaHei, 7pt";
                _diskTitleFontLabel.Text = "Microsoft YaHei, 9pt";
                _diskDriveFontLabel.Text = "Microsoft YaHei, 8pt";
            };
            wrap.Controls.Add(btnResetFonts);

            // 语言设置
            var langGrp = new GroupBox { Text = Loc.Get("settings.tab_language", "语言设置"), Size = new Size(580, 88), Margin = new Padding(0, 0, 0, 8) };
            var langInner = new TableLayoutPanel
            {
                ColumnCount = 3, RowCount = 1, Dock = DockStyle.Fill, Padding = new Padding(12, 8, 12, 8)
            };
            langInner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            langInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            langInner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            var lblLangLabel = new Label { Text = Loc.Get("settings.language_label", "界面语言:"), TextAlign = ContentAlignment.MiddleRight, AutoSize = true, Margin = new Padding(0, 6, 6, 0) };
            langInner.Controls.Add(lblLangLabel, 0, 0);
            _languageCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, Width = 180, Margin = new Padding(0, 4, 6, 0)
            };
            // Each entry is expected as code|display name; an entry with a pipe is shown as
            // "display name (code)", and one without is shown as is.
            var langs = Loc.GetAvailableLanguages();
            foreach (var l in langs)
            {
                var parts = l.Split('|');
                _languageCombo.Items.Add(parts.Length > 1 ? parts[1] + " (" + parts[0] + ")" : parts[0]);
            }
            // Matches the current language by its code plus the pipe, so "zh" matches "zh|..." but
            // not a longer code that starts with zh; the loop does not break, so the last match
            // wins.
            for (int i = 0; i < langs.Length; i++)
            {
                if (langs[i].StartsWith(Settings.Language + "|"))
                {
                    _languageCombo.SelectedIndex = i;
                }
            }
            // Falls back to the first entry when nothing matched, as long as the list has at least
            // one entry.
            if (_languageCombo.SelectedIndex < 0 && _languageCombo.Items.Count > 0)
                _languageCombo.SelectedIndex = 0;
            langInner.Controls.Add(_languageCombo, 1, 0);
            var btnLangApply = new Button
            {
                Text = Loc.Get("settings.language_apply", "应用语言"), Size = new Size(120, 36),
                FlatStyle = FlatStyle.Flat, Margin = new Padding(4, 4, 0, 0)
            };
            btnLangApply.Click += (s, e) =>
            {
                if (_languageCombo.SelectedIndex >= 0)
                {
                    var selected = _languageCombo.SelectedItem.ToString();
                    // Recovers the code from the text in parentheses, so "English (en)" yields
                    // "en"; if there is no parenthesis, or it is the first character, the code
                    // defaults to "zh".
                    int parenIdx = selected.LastIndexOf('(');
                    string code = parenIdx > 0 ? selected.Substring(parenIdx + 1).TrimEnd(')') : "zh";
                    if (code != Settings.Language)
                    {
                        // Saving here writes the whole working copy, including color and font
                        // picks made so far, but not unapplied opacity, glow, interval or tray
                        // values, which stay in their controls.
                        _languageChanged = true;
                        Settings.Language = code;
                        Settings.Save();
                    }
                    // Closes with Abort even when the code did not change, so the caller needs
                    // LanguageChanged to know whether a switch happened.
                    DialogResult = DialogResult.Abort;
                    Close();
                }
            };
            langInner.Controls.Add(btnLangApply, 2, 0);
            langGrp.Controls.Add(langInner);
            wrap.Controls.Add(langGrp);
        }

        // ──────── Tab 3：其他设置 ────────

        private void BuildRefreshTab(TabPage tab)
        {
            // Same single scrolling column as the appearance tab.
            var wrap = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, Padding = new Padding(8, 8, 8, 8)
            };

            // 刷新设置：标签 + NumericUpDown
            var intGrp = new GroupBox { Text = Loc.Get("settings.refresh_group", "刷新设置"), Size = new Size(560, 100), Margin = new Padding(0, 0, 0, 8) };
            var intGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3,
                Padding = new Padding(12, 12, 12, 8)
            };
            intGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
            intGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 85));
            intGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            intGrid.Controls.Add(new Label
            {
                Text = Loc.Get("settings.refresh_interval", "刷新间隔:"), AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new Padding(0, 4, 0, 0)
            }, 0, 0);
            // The stored interval is clamped to 50..1000 before being assigned, because
            // NumericUpDown throws on a Value outside its range; steps are 50 ms.
            _intervalNum = new NumericUpDown
            {
                Minimum = 50, Maximum = 1000, Increment = 50,
                Value = Math.Max(50, Math.Min(1000, Settings.RefreshIntervalMs)),
                Width = 80
            };
            intGrid.Controls.Add(_intervalNum, 1, 0);
            intGrid.Controls.Add(new Label
            {
                Text = " ms  (50-1000)", AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new Padding(4, 4, 0, 0)
            }, 2, 0);
            intGrp.Controls.Add(intGrid);
            wrap.Controls.Add(intGrp);

            // 系统托盘组
            var trayGrp = new GroupBox { Text = Loc.Get("settings.tray_group", "启用系统托盘图标"), Size = new Size(560, 100), Margin = new Padding(0, 0, 0, 8) };
            var trayGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1,
                Padding = new Padding(12, 12, 12, 8)
            };
            // Like the interval, this checkbox only reaches Settings through ApplySettings.
            _trayCheck = new CheckBox
            {
                Text = Loc.Get("settings.tray_check", "启用"), Checked = Settings.TrayEnabled, AutoSize = true,
                Margin = new Padding(0, 4, 0, 0)
            };
            trayGrid.Controls.Add(_trayCheck, 0, 0);
            trayGrp.Controls.Add(trayGrid);
            wrap.Controls.Add(trayGrp);

            tab.Controls.Add(wrap);
        }

        // ──────── Tab 4：关于 ────────

        private void BuildAboutTab(TabPage tab)
        {
            var wrap = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, Padding = new Padding(16, 16, 16, 16)
            };

            wrap.Controls.Add(new Label
            {
                Text = Loc.Get("settings.about_title", "XMoni 桌面硬件仪表盘"), Font = new Font("Microsoft YaHei", 14f, FontStyle.Bold),
                ForeColor = Color.Black, AutoSize = true, Margin = new Padding(0, 0, 0, 8)
            });
            wrap.Controls.Add(new Label
            {
                Text = Loc.Get("settings.version", "版本: V0.8.0"), Font = new Font("Segoe UI", 10f),
                ForeColor = Color.Black, AutoSize = true, Margin = new Padding(0, 0, 0, 16)
            });
            // A 1-pixel-high gray panel acts as a horizontal rule; its width comes from the flow
            // panel's width at construction time.
            wrap.Controls.Add(new Panel
            {
                Size = new Size(wrap.Width - 32, 1), BackColor = Color.FromArgb(60, 60, 60), Margin = new Padding(0, 0, 0, 16)
            });
            wrap.Controls.Add(new Label
            {
                Text = Loc.Get("settings.author", "作者:"), Font = new Font("Microsoft YaHei", 10f),
                ForeColor = Color.Black, AutoSize = true, Margin = new Padding(0, 0, 0, 6)
            });

            var link = new LinkLabel
            {
                Text = Loc.Get("settings.author_name", "示例作者"), Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold),
                LinkColor = Color.FromArgb(0, 168, 255), ActiveLinkColor = Color.FromArgb(0, 200, 255),
                VisitedLinkColor = Color.FromArgb(0, 168, 255), AutoSize = true, Margin = new Padding(0, 0, 0, 20)
            };
            // Opens a web address through the shell; any failure to launch is swallowed, so a
            // click without a handler does nothing.
            link.LinkClicked += (s, e) =>
            {
                try { System.Diagnostics.Process.Start("https://www.author-site.example"); } catch { }
            };
            wrap.Controls.Add(link);

            wrap.Controls.Add(new Label
            {
                Text = Loc.Get("settings.website", "网站: https://www.author-site.example"), Font = new Font("Segoe UI", 9f),
                ForeColor = Color.Black, AutoSize = true, Margin = new Padding(0, 0, 0, 20)
            });

            wrap.Controls.Add(new Label
            {
                Text = Loc.Get("settings.about_text", "XMoni 是一款轻量级 Windows 桌面硬件监控仪表盘。\r\n基于 LibreHardwareMonitor 实时采集传感器数据。\r\n支持 CPU / GPU / 内存 / 网络 / 硬盘 监控。\r\n\r\n特性:\r\n  - 半透明毛玻璃界面，始终置顶\r\n  - 可自定义颜色、字体、刷新率\r\n  - 低资源占用，无后台服务"),
                Font = new Font("Microsoft YaHei", 9f), ForeColor = Color.Black,
                AutoSize = true, Margin = new Padding(0, 0, 0, 12)
            });

            var btnLog = new Button
            {
                Text = Loc.Get("settings.log_btn", "版本日志"), Size = new Size(130, 36),
                FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 8, 0, 0)
            };
            btnLog.FlatAppearance.BorderColor = Color.FromArgb(150, 150, 150);
            btnLog.Click += (s, e) =>
            {
                // Looks for the log file next to the executable's base directory rather than the
                // current working directory.
                var logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "版本日志.txt");
                if (System.IO.File.Exists(logPath))
                {
                    // Launches the file with whatever program the shell associates with it; launch
                    // errors are ignored, and a missing file shows a message instead.
                    try { System.Diagnostics.Process.Start(logPath); } catch { }
                }
                else
                {
                    MessageBox.Show(Loc.Get("settings.log_not_found", "版本日志文件不存在。"), "XMoni",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            wrap.Controls.Add(btnLog);

            tab.Controls.Add(wrap);
        }

        // ──────── 交互 ────────

        private void ColorButton_Click(object sender, EventArgs e)
        {
            // Finds the button's slot in the parallel arrays; a sender that is not one of the
            // registered buttons gives -1 and the handler returns.
            var btn = sender as Button;
            int idx = Array.IndexOf(_colorBtns, btn);
            if (idx < 0) return;
            string key = _colorKeys[idx];
            // The dialog opens on the current color, and the working copy and swatch change only
            // if the user confirms with OK.
            using (var dlg = new ColorDialog { Color = Settings.GetColor(key) })
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    Settings.SetColor(key, dlg.Color);
                    UpdateColorButton(btn, dlg.Color);
                }
            }
        }

        /// <summary>
        /// Draws the swatch in the color and gives it a border 60 darker per channel, floored at 0;
        /// for example (40, 200, 100) gets the border (0, 140, 40).
        /// </summary>
        private void UpdateColorButton(Button btn, Color c)
        {
            btn.BackColor = c;
            btn.FlatAppearance.BorderColor = Color.FromArgb(
                Math.Max(0, c.R - 60), Math.Max(0, c.G - 60), Math.Max(0, c.B - 60));
        }

        private void PickFont(Label label, int fontType)
        {
            // Only three targets are handled here: 0 title, 1 value, anything else detail; the
            // disk fonts go through PickDiskFont.
            using (var dlg = new FontDialog())
            {
                // Builds the current font so the dialog opens on it; the Font is disposed by the
                // using block once the dialog is done.
                var existing = fontType == 0
                    ? new Font(Settings.TitleFontName, Settings.TitleFontSize, Settings.TitleFontStyle)
                    : fontType == 1
                        ? new Font(Settings.ValueFontName, Settings.ValueFontSize, Settings.ValueFontStyle)
                        : new Font(Settings.DetailFontName, Settings.DetailFontSize, Settings.DetailFontStyle);
                using (existing)
                {
                    dlg.Font = existing;
                    // FontMustExist makes the dialog reject names that are not installed fonts.
                    dlg.FontMustExist = true;
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        // The name, size and style are copied from the dialog's font, so the
                        // stored size keeps its fractional points even though the label rounds it
                        // down.
                        if (fontType == 0)
                        {
                            Settings.TitleFontName = dlg.Font.Name;
                            Settings.TitleFontSize = dlg.Font.Size;
                            Settings.TitleFontStyle = dlg.Font.Style;
                        }
                        else if (fontType == 1)
                        {
                            Settings.ValueFontName = dlg.Font.Name;
                            Settings.ValueFontSize = dlg.Font.Size;
                            Settings.ValueFontStyle = dlg.Font.Style;
                        }
                        else
                        {
                            Settings.DetailFontName = dlg.Font.Name;
                            Settings.DetailFontSize = dlg.Font.Size;
                            Settings.DetailFontStyle = dlg.Font.Style;
                        }
                        label.Text = dlg.Font.Name + ", " + ((int)dlg.Font.Size).ToString() + "pt";
                    }
                }
            }
        }

        private void PickDiskFont(Label label, int fontType)
        {
            using (var dlg = new FontDialog())
            {
                // Same flow as PickFont with two targets: 0 is the disk title font and any other
                // value the drive font.
                var existing = fontType == 0
                    ? new Font(Settings.DiskTitleFontName, Settings.DiskTitleFontSize, Settings.DiskTitleFontStyle)
                    : new Font(Settings.DiskDriveFontName, Settings.DiskDriveFontSize, Settings.DiskDriveFontStyle);
                using (existing)
                {
                    dlg.Font = existing;
                    dlg.FontMustExist = true;
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        if (fontType == 0)
                        {
                            Settings.DiskTitleFontName = dlg.Font.Name;
                            Settings.DiskTitleFontSize = dlg.Font.Size;
                            Settings.DiskTitleFontStyle = dlg.Font.Style;
                        }
                        else
                        {
                            Settings.DiskDriveFontName = dlg.Font.Name;
                            Settings.DiskDriveFontSize = dlg.Font.Size;
                            Settings.DiskDriveFontStyle = dlg.Font.Style;
                        }
                        // Uses the same truncated "name, Npt" format as the initial label text and
                        // PickFont.
                        label.Text = dlg.Font.Name + ", " + ((int)dlg.Font.Size).ToString() + "pt";
                    }
                }
            }
        }

        private void ApplySettings()
        {
            // Reads back the four settings that are held only in controls; colors and fonts are
            // already in the working copy.
            Settings.OpacityPercent = _opacityTrack.Value;
            Settings.GlowEnabled = _glowCheck.Checked;
            Settings.RefreshIntervalMs = (int)_intervalNum.Value;
            Settings.TrayEnabled = _trayCheck.Checked;
            // Saves before raising OnApplied, so the callback sees values that are already
            // persisted.
            Settings.Save();
            OnApplied?.Invoke(Settings);
        }
    }
}
