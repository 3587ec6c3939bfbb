/*
 * Holds user preferences as public fields with defaults and persists them with Newtonsoft.Json as
 * indented UTF-8 JSON in settings.json, next to the executable. Load falls back to a fresh default
 * instance when reading or parsing fails or yields null. Save overwrites the file. Clone makes a
 * separate copy through a JSON round trip. Colors can also be read and written by a snake_case
 * key, which reflection maps to the matching field.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;

namespace XMoni
{
    /// <summary>用户设置，以 JSON 保存在程序目录</summary>
    internal class AppSettings
    {
        /// <summary>
        /// The path is built from the application base directory rather than the working directory,
        /// and it is recomputed on each access.
        /// </summary>
        private static string FilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");

        /// <summary>
        /// Newtonsoft builds the object with these initializers and then sets only the keys present
        /// in the file, so a key missing from an older file keeps its default here.
        /// </summary>
        public string Language = Loc.DetectSystemLanguage();
        public bool TrayEnabled = true;
        public bool Pinned;
        public int WindowX = 100, WindowY = 100, WindowW = 800, WindowH = 800;
        public int RefreshIntervalMs = 100;
        public int OpacityPercent = 25;
        public bool GlowEnabled = true;
        public float NetMaxSpeedMBps = 100f;

        public Color CpuColor = Color.FromArgb(0, 200, 255);
        public Color CpuTempColor = Color.FromArgb(255, 150, 40);
        public Color GpuColor = Color.FromArgb(110, 220, 80);
        public Color GpuFreqColor = Color.FromArgb(255, 210, 60);
        public Color GpuTempColor = Color.FromArgb(255, 100, 90);
        public Color VramTempColor = Color.FromArgb(255, 80, 170);
        public Color MemColor = Color.FromArgb(170, 130, 255);
        public Color NetUpColor = Color.FromArgb(0, 230, 160);
        public Color NetDownColor = Color.FromArgb(70, 150, 255);
        public Color BgColor = Color.FromArgb(18, 20, 28);
        public Color GaugeBgColor = Color.FromArgb(55, 60, 75);
        public Color TextColor = Color.White;
        public Color DiskBgColor = Color.FromArgb(30, 34, 46);
        public Color DiskHighlightColor = Color.FromArgb(0, 170, 255);
        public Color DiskTextColor = Color.White;

        public string TitleFontName = "Microsoft YaHei";
        public float TitleFontSize = 8;
        public FontStyle TitleFontStyle = FontStyle.Regular;
        public string ValueFontName = "Microsoft YaHei";
        public float ValueFontSize = 12;
        public FontStyle ValueFontStyle = FontStyle.Regular;
        public string DetailFontName = "Microsoft YaHei";
        public float DetailFontSize = 7;
        public FontStyle DetailFontStyle = FontStyle.Regular;
        public string DiskTitleFontName = "Microsoft YaHei";
        public float DiskTitleFontSize = 9;
        public FontStyle DiskTitleFontStyle = FontStyle.Bold;
        public string DiskDriveFontName = "Microsoft YaHei";
        public float DiskDriveFontSize = 8;
        public FontStyle DiskDriveFontStyle = FontStyle.Regular;

        /// <summary>读取设置；文件缺失或损坏时返回默认值</summary>
        public static AppSettings Load()
        {
            // The catch covers a missing file, an unreadable file and malformed JSON alike, so a
            // broken settings file silently resets everything to the defaults.
            try { return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new AppSettings(); }
            catch { return new AppSettings(); }
        }

        public void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented), Encoding.UTF8);

        /// <summary>
        /// Because of the round trip, edits to the copy never reach this instance, for example when
        /// a settings dialog is cancelled.
        /// </summary>
        public AppSettings Clone() => JsonConvert.DeserializeObject<AppSettings>(JsonConvert.SerializeObject(this));

        // "cpu_temp_color" → CpuTempColor
        private static FieldInfo ColorField(string key) =>
            typeof(AppSettings).GetField(string.Concat(key.Split('_').Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1))));

        /// <summary>
        /// The key is split on underscores and each part is capitalised, so "gpu_freq_color"
        /// becomes GpuFreqColor. A name with no such field makes GetField return null, and the call
        /// then throws. An empty part, as in "a__b", throws as well.
        /// </summary>
        public Color GetColor(string key) => (Color)ColorField(key).GetValue(this);
        /// <summary>
        /// The key must name a Color field; otherwise SetValue rejects the value.
        /// </summary>
        public void SetColor(string key, Color color) => ColorField(key).SetValue(this, color);
    }
}
