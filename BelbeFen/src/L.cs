/*
 * Resolves, stores and applies the launcher's UI language, and translates English text through
 * per-language JSON tables embedded in the assembly. When the type initializes, the saved choice
 * is read from a JSON string file and resolved into Language. T, F and CoinCount then use Language
 * to look up translations, falling back to the English key. SavePreference changes only the saved
 * choice, so the shown language changes only when Language is set again, through
 * ApplyStartupPreference, UseLanguageForProcess or the next start. LanguagePicker builds a button
 * whose menu lists every supported language and either hands the code to a caller or saves it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
namespace BelbeFen;
internal static class L {
    /// <summary>
    /// Supported codes with their native display names, in menu order. This field is declared
    /// before Preference because static initializers run in textual order and ReadPreference reads
    /// it.
    /// </summary>
    internal static readonly (string Code, string Name)[] Languages = {
        ("en","English"),("zh-TW","繁體中文"),("ja","日本語"),("ko","한국어"),("id","Bahasa Indonesia"),("ms","Bahasa Melayu"),
        ("th","ไทย"),("vi","Tiếng Việt"),("fil","Filipino"),("my","မြန်မာ"),("km","ខ្មែរ"),("es","Español"),
        ("pt-BR","Português (Brasil)"),("pt-PT","Português (Portugal)"),("fr","Français"),("de","Deutsch"),
        ("it","Italiano"),("nl","Nederlands"),("pl","Polski"),("ro","Română"),("cs","Čeština"),("hu","Magyar"),
        ("el","Ελληνικά"),("uk","Українська"),("ru","Русский"),("tr","Türkçe"),("ar","العربية"),("he","עברית"),("ur","اردو"),
        ("bn","বাংলা"),("sw","Kiswahili"),("zh-CN","简体中文")
    };
    internal static string PreferencePath => Path.Combine(LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DrameVik", "language.json");
    /// <summary>
    /// The saved choice, which is always one of the Languages codes; a missing or unreadable file
    /// gives "en".
    /// </summary>
    internal static string Preference { get; private set; } = ReadPreference(PreferencePath);
    internal static string Language { get; private set; } = Resolve(Preference);
    internal static bool Chinese => Language is "zh-CN" or "zh-TW";
    internal static bool RightToLeft => Language is "ar"or"he"or"ur";
    internal static void UseLanguageForProcess(string language)
        => Language = Resolve(language);
    /// <summary>
    /// Maps any tag to a supported code. Underscores become hyphens. Chinese is split on Hant or a
    /// TW, HK or MO ending, so "zh_HK" gives "zh-TW" and "zh-Hans" gives "zh-CN". Portuguese is
    /// "pt-PT" only for that exact tag and "pt-BR" otherwise. Other tags are matched on their
    /// primary subtag, with "tl" read as "fil" and "iw" as "he", so "fr-CA" gives "fr".
    /// </summary>
    internal static string Resolve(string preference) {
        var value = string.IsNullOrWhiteSpace(preference) || preference == "system" ? "en" : preference;
        value = value.Replace('_', '-');
        if(value.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return value.Contains("Hant", StringComparison.OrdinalIgnoreCase) ||
                value.EndsWith("TW", StringComparison.OrdinalIgnoreCase) ||
                value.EndsWith("HK", StringComparison.OrdinalIgnoreCase) ||
                value.EndsWith("MO", StringComparison.OrdinalIgnoreCase) ? "zh-TW" : "zh-CN";
        if(value.StartsWith("pt", StringComparison.OrdinalIgnoreCase))
            return value.Equals("pt-PT", StringComparison.OrdinalIgnoreCase) ? "pt-PT" : "pt-BR";
        var code = value.Split('-')[0].ToLowerInvariant();
        code = code switch { "tl" => "fil", "iw" => "he", _ => code };
        // When nothing matches, the default tuple's null Code falls through to "en", so an unknown
        // tag never throws.
        return Languages.FirstOrDefault(l => l.Code.Equals(code, StringComparison.OrdinalIgnoreCase)).Code ?? "en";
    }
    /// <summary>
    /// Returns "en" when the file is missing (FileNotFoundException and DirectoryNotFoundException
    /// are IOExceptions), malformed, holds JSON null or names an unsupported code.
    /// </summary>
    internal static string ReadPreference(string path) {
        try {
            var choice = JsonSerializer.Deserialize<string>(File.ReadAllText(path));
            return Languages.Any(l => l.Code == choice) ? choice! : "en";
        } catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException) {
            return "en";
        }
    }
    /// <summary>
    /// Unlike ReadPreference, this separates a valid stored choice from the "en" fallback, so a
    /// caller can tell whether a choice was ever saved.
    /// </summary>
    internal static bool HasSavedPreference(string? path = null) {
        try {
            var choice = JsonSerializer.Deserialize<string>(File.ReadAllText(path ?? PreferencePath));
            return Languages.Any(l => l.Code == choice);
        } catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException) {
            return false;
        }
    }
    /// <summary>
    /// Saving runs first, so an unsupported code throws before Language changes.
    /// </summary>
    internal static void ApplyStartupPreference(string choice, string? path=null) {
        SavePreference(choice, path);
        Language = Resolve(choice);
    }
    /// <summary>
    /// Uses the same lookup as T but for an explicit language, and leaves Language unchanged.
    /// </summary>
    internal static string ForLanguage(string language,string english) =>
        language=="en"||!Load(language).TryGetValue(english,out var local)?english:local;
    /// <summary>
    /// Writes to a .tmp sibling and then moves it over the target with overwrite, so the target is
    /// only ever replaced by a completely written file. Preference is updated only after the move
    /// succeeds, and Language is not touched.
    /// </summary>
    internal static void SavePreference(string choice, string? path = null) {
        if(!Languages.Any(l => l.Code == choice)) throw new ArgumentException("Unsupported language", nameof(choice));
        path ??= PreferencePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath,JsonSerializer.Serialize(choice));
        File.Move(tempPath,path,true);
        Preference = choice;
    }
    /// <summary>
    /// Translation cache keyed case-insensitively by language and guarded by the lock in Load.
    /// </summary>
    static readonly Dictionary<string,IReadOnlyDictionary<string,string>> Texts=new(StringComparer.OrdinalIgnoreCase);
    internal static IReadOnlyDictionary<string,string> Load(string language){
        lock(Texts) {
            if(Texts.TryGetValue(language,out var cached)) return cached;
            // A language with no embedded table caches an empty dictionary, so every lookup for it
            // falls back to English without reading the resource again.
            using var stream=typeof(L).Assembly.GetManifestResourceStream($"BelbeFen.Localization.{language}.json");
            var values=stream==null?new Dictionary<string,string>():
                JsonSerializer.Deserialize<Dictionary<string,string>>(stream)!;
            Texts[language]=values;return values;
        }
    }
    /// <summary>
    /// The count is formatted with invariant digits before insertion, so 1500 gives "1500 coins" in
    /// English; a count of 1 uses its own singular key.
    /// </summary>
    public static string CoinCount(int value) => value==1
        ? T("1 coin") : F("{0} coins",value.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// A null key returns an empty string, and English skips loading any table.
    /// </summary>
    public static string T(string english)=>english==null?
        "":Language=="en"||!Load(Language).TryGetValue(english,out var local)?english:local;
    /// <summary>
    /// The translated text serves as the format template, so translations must keep the same
    /// placeholders; "{0} coins" with "3" gives "3 coins".
    /// </summary>
    public static string F(string english,params object[] values)=>
        string.Format(CultureInfo.CurrentCulture,T(english),values);
}
internal static class LanguagePicker {
    internal static Button CreateButton(Action<string>? onSelected = null) {
        var button = new Button {
            Text = "🌐 " + L.T("Language"),
            Size = new Size(180, 32),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(160, 218, 237),
            BackColor = Color.FromArgb(29, 33, 42),
            Cursor = Cursors.Hand,
            Font = new Font(UiTypography.FamilyName, 9F),
            AccessibleName = L.T("Language")
        };
        // The Disposed handler below ties this menu's lifetime to the button.
        var menu = new ContextMenuStrip { ShowImageMargin = false, MaximumSize = new Size(340, 640) };
        button.ContextMenuStrip = menu;
        button.Disposed += (_,_) => menu.Dispose();
        foreach(var (code, name) in L.Languages) {
            var item = new ToolStripMenuItem(name) { Tag = code };
            item.Click += (_, _) =>
            {
                // A supplied callback fully replaces the default save-and-notify behaviour.
                if(onSelected != null) { onSelected(code); return; }
                try {
                    // Only IO and access failures are caught here; every code comes from
                    // Languages, so SavePreference's ArgumentException cannot arise.
                    L.SavePreference(code);
                    MessageBox.Show(button.FindForm(), L.T("Language saved. Applies next time you open Launcher."),
                        L.T("Language"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                } catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) {
                    MessageBox.Show(button.FindForm(), L.T("Could not save language. Please try again."),
                        L.T("Language"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            menu.Items.Add(item);
        }
        menu.Opening += (_, _) => {
            // The check mark follows the saved Preference, not the active Language, so after a
            // save the new choice is checked while the UI still shows the old language.
            foreach(ToolStripMenuItem item in menu.Items)
                item.Checked = (string?)item.Tag == L.Preference;
        };
        // Opens the menu directly under the button's bottom-left corner.
        button.Click += (_, _) => menu.Show(button, new Point(0, button.Height));
        return button;
    }
}
