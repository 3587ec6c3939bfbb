/*
 * Loads a flat key-to-text translation table from JSON files in a "Language" folder beside the
 * application and answers lookups from it. DetectSystemLanguage picks a code from the UI culture,
 * Load replaces the whole table and sets CurrentLang, and Get reads that table.
 * GetAvailableLanguages scans the same folder on its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace XMoni
{
    /// <summary>
    /// 多语言支持 - 通过 JSON 语言包加载翻译
    /// 使用方式: Loc.Get("key") 返回当前语言的翻译
    /// </summary>
    public static class Loc
    {
        /// <summary>
        /// Starts empty, so Get returns keys or fallbacks until a pack loads.
        /// </summary>
        private static Dictionary<string, string> _strings = new Dictionary<string, string>();
        public static string CurrentLang { get; private set; } = "zh";

        /// <summary>根据系统语言检测最佳匹配的语言包</summary>
        public static string DetectSystemLanguage()
        {
            string sysLang = CultureInfo.CurrentUICulture.Name.ToLowerInvariant(); // e.g., "zh-cn", "en-us", "ja-jp"

            // 优先检查系统语言是否有对应的语言包
            if (sysLang.StartsWith("zh")) return "zh";
            // Prefix match, so "de-at" gives "de"; cultures not listed fall to "en" even if a file
            // for them exists.
            foreach (var lang in new[] { "ja", "ko", "fr", "de", "ar", "pt", "es" })
            {
                if (sysLang.StartsWith(lang)) return lang;
            }
            return "en"; // 默认英文
        }

        /// <summary>加载指定语言包，失败时回退到中文</summary>
        public static void Load(string lang)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string langDir = Path.Combine(baseDir, "Language");
            string filePath = Path.Combine(langDir, lang + ".json");

            if (!File.Exists(filePath))
            {
                // 回退到中文
                filePath = Path.Combine(langDir, "zh.json");
                // When neither file exists, the current table and CurrentLang stay unchanged.
                if (!File.Exists(filePath)) return; // 连中文都没有，保留现有翻译
                lang = "zh";
            }

            // Read or parse errors propagate to the caller here, unlike in GetAvailableLanguages;
            // a file holding JSON null yields an empty table.
            string json = File.ReadAllText(filePath, Encoding.UTF8);
            _strings = JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
            CurrentLang = lang;
        }

        /// <summary>获取翻译文本，未找到则返回 key 本身或 fallback</summary>
        public static string Get(string key, string fallback = "")
        {
            if (_strings.TryGetValue(key, out string value)) return value;
            // For example, Get("save") with no entry and no fallback returns "save".
            return string.IsNullOrEmpty(fallback) ? key : fallback;
        }

        /// <summary>获取可用语言列表 "code|displayName"</summary>
        public static string[] GetAvailableLanguages()
        {
            string langDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Language");
            // This entry has no "|name" part, unlike the entries built below.
            if (!Directory.Exists(langDir)) return new[] { "zh" };

            var result = new List<string>();
            foreach (string file in Directory.GetFiles(langDir, "*.json"))
            {
                string code = Path.GetFileNameWithoutExtension(file);
                try
                {
                    string json = File.ReadAllText(file, Encoding.UTF8);
                    var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                    // An optional "_name" entry supplies the display name, e.g. "fr|Français";
                    // otherwise, or when parsing fails, the code doubles as the name.
                    if (dict != null && dict.TryGetValue("_name", out string name))
                        result.Add(code + "|" + name);
                    else
                        result.Add(code + "|" + code);
                }
                catch { result.Add(code + "|" + code); }
            }
            return result.ToArray();
        }
    }
}
