/*
 * Covers AppSettings persistence, Loc language packs and the SettingsForm dialog. Each test starts
 * and ends with no settings file. The constructor loads the Chinese pack, so localized captions
 * are known before any lookup. Dialog tests go through Run, which performs the test's actions from
 * the Shown handler inside ShowDialog's own message loop and then returns the dialog result. Click
 * finds a button anywhere in a form by its localized caption and clicks it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace XMoni.Tests
{
    public class SettingsTests : IDisposable
    {
        public SettingsTests()
        {
            File.Delete(Ui.SettingsPath);
            // xUnit builds a new instance for each test, so every test begins with zh loaded.
            Loc.Load("zh");
        }

        public void Dispose() => File.Delete(Ui.SettingsPath);

        [Fact]
        public void SettingsSurviveSaveAndLoadAndACorruptFileGivesTheDefaults()
        {
            var settings = AppSettings.Load();
            settings.OpacityPercent = 60;
            settings.WindowX = 321;
            // The colour is set by key and later read both through GetColor and through the
            // DiskHighlightColor property, so both paths must reach the same value.
            settings.SetColor("disk_highlight_color", Color.FromArgb(12, 34, 56));
            settings.Save();

            var loaded = AppSettings.Load();
            Assert.Equal(60, loaded.OpacityPercent);
            Assert.Equal(321, loaded.WindowX);
            // Comparing ToArgb values checks only the channels, since Color equality also weighs
            // how the colour was created.
            Assert.Equal(Color.FromArgb(12, 34, 56).ToArgb(), loaded.GetColor("disk_highlight_color").ToArgb());
            Assert.Equal(loaded.DiskHighlightColor, loaded.GetColor("disk_highlight_color"));

            // Text that is not JSON must make Load fall back to defaults: a 100 ms refresh, a
            // width of 800, and the opacity a new AppSettings starts with.
            File.WriteAllText(Ui.SettingsPath, "{ this is not json");
            var defaults = AppSettings.Load();
            Assert.Equal(new AppSettings().OpacityPercent, defaults.OpacityPercent);
            Assert.Equal(100, defaults.RefreshIntervalMs);
            Assert.Equal(800, defaults.WindowW);
        }

        [Fact]
        public void LanguagePacksTranslateFallBackToChineseAndAreListed()
        {
            Loc.Load("en");
            Assert.Equal("en", Loc.CurrentLang);
            // The second argument is a fallback. Under en the translated text must win over it.
            Assert.Equal("Settings", Loc.Get("context.settings", "设置"));

            string zh = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Language", "zh.json");
            // With zh.json moved away, an unknown code has nothing to fall back to, and Loc is
            // expected to keep en. The finally puts the file back even if Load throws.
            File.Move(zh, zh + ".away");
            try { Loc.Load("xx"); } finally { File.Move(zh + ".away", zh); }
            Assert.Equal("en", Loc.CurrentLang);

            // With zh.json back in place, the same unknown code falls back to zh.
            Loc.Load("xx");
            Assert.Equal("zh", Loc.CurrentLang);
            Assert.Equal("设置", Loc.Get("context.settings"));

            var languages = Loc.GetAvailableLanguages();
            // Entries take the form code|display name.
            Assert.Contains("en|English", languages);
            Assert.Contains("zh|中文", languages);
        }

        private static DialogResult Run(SettingsForm dialog, Action<SettingsForm> whenShown)
        {
            // A click that does not close the dialog ends it with Cancel, so no test hangs.
            dialog.Shown += (_, _) => { whenShown(dialog); if (dialog.Visible) dialog.Close(); };
            return dialog.ShowDialog();
        }

        private static void Click(Form form, string key) =>
            Ui.Find<Button>(form, b => b.Text == Loc.Get(key)).PerformClick();

        [Fact]
        public void OkSavesTheChangedValue()
        {
            var result = Run(new SettingsForm(AppSettings.Load()), dlg =>
            {
                // The form's first TrackBar is taken to be the opacity slider. OK is expected to
                // save its value to the file.
                Ui.Find<TrackBar>(dlg, _ => true).Value = 70;
                Click(dlg, "settings.ok");
            });

            Assert.Equal(DialogResult.OK, result);
            Assert.Equal(70, AppSettings.Load().OpacityPercent);
        }

        [Fact]
        public void CancelLeavesTheCallersSettingsUntouched()
        {
            var mine = AppSettings.Load();
            var before = mine.GetColor("cpu_color");
            var dialog = new SettingsForm(mine);
            var result = Run(dialog, dlg =>
            {
                // Edits made through dlg.Settings must not reach the caller's object after Cancel,
                // so the dialog is expected to work on a copy.
                dlg.Settings.SetColor("cpu_color", Color.Red);
                dlg.Settings.TitleFontSize = 20;
                // Tab 1 is selected first so its buttons are showing. PerformClick does nothing on
                // a button that cannot be selected.
                Ui.Find<TabControl>(dlg, _ => true).SelectedIndex = 1;
                Click(dlg, "settings.reset_fonts");
                Click(dlg, "settings.cancel");
            });

            Assert.Equal(DialogResult.Cancel, result);
            Assert.Equal(before, mine.GetColor("cpu_color"));
            // 8 is the title font size a freshly loaded settings object is expected to hold,
            // despite the edit to 20 and the font reset.
            Assert.Equal(8, mine.TitleFontSize);
            // Cancel must write nothing, so no settings file may exist.
            Assert.False(File.Exists(Ui.SettingsPath));
        }

        [Fact]
        public void ApplyLanguageWithEnglishAnswersAbortWithEnglish()
        {
            var settings = AppSettings.Load();
            settings.Language = "zh";
            var dialog = new SettingsForm(settings);
            var result = Run(dialog, dlg =>
            {
                Ui.Find<TabControl>(dlg, _ => true).SelectedIndex = 1;
                var combo = Ui.Find<ComboBox>(dlg, _ => true);
                // Picks the combo entry whose text ends in "(en)".
                combo.SelectedIndex = combo.Items.Cast<string>().ToList().FindIndex(s => s.EndsWith("(en)"));
                Click(dlg, "settings.language_apply");
            });

            // Applying a language is expected to end the dialog with Abort and store the new
            // language in dialog.Settings and in the file.
            Assert.Equal(DialogResult.Abort, result);
            Assert.Equal("en", dialog.Settings.Language);
            Assert.Equal("en", AppSettings.Load().Language);
        }
    }
}
