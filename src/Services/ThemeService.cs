/*
 * Switches the WPF application between a dark and a light resource dictionary and remembers the
 * choice in a small JSON file under the user's application-data folder. Initialize reads the saved
 * name at startup and applies it without writing it back. Toggle and ApplyTheme swap the merged
 * theme dictionary, update CurrentTheme, raise ThemeChanged and then persist the name. An unknown
 * or unreadable theme falls back to dark.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace Cyrera.Mep.Services
{
    public static class ThemeService
    {
        private const string DarkTheme = "dark";
        private const string LightTheme = "light";

        /// <summary>
        /// The lookup is case-insensitive, so a saved value of "Light" is accepted as the light
        /// theme.
        /// </summary>
        private static readonly Dictionary<string, string> ThemeUris =
            new(StringComparer.OrdinalIgnoreCase)
            {
                [DarkTheme] = "Themes/SimuCirTheme.xaml",
                [LightTheme] = "Themes/LightTheme.xaml"
            };

        public static string CurrentTheme { get; private set; } = DarkTheme;

        public static bool IsLight =>
            string.Equals(CurrentTheme, LightTheme, StringComparison.OrdinalIgnoreCase);

        public static event Action? ThemeChanged;

        public static void Initialize()
        {
            var theme = LoadSavedTheme();

            if (!ThemeUris.ContainsKey(theme))
            {
                theme = DarkTheme;
            }

            // Passing save: false avoids rewriting the settings file that was just read, or
            // creating it when it was absent.
            ApplyTheme(theme, save: false);
        }

        public static void Toggle()
        {
            ApplyTheme(IsLight ? DarkTheme : LightTheme);
        }

        public static void ApplyTheme(string theme, bool save = true)
        {
            // Without a running Application nothing changes: CurrentTheme keeps its value and no
            // event fires.
            if (Application.Current is null)
            {
                return;
            }

            if (!ThemeUris.TryGetValue(theme, out var source))
            {
                theme = DarkTheme;
                source = ThemeUris[DarkTheme];
            }

            var dictionary = new ResourceDictionary
            {
                Source = new Uri(source, UriKind.Relative)
            };

            var merged = Application.Current.Resources.MergedDictionaries;

            // Walking backwards keeps the indices valid while items are removed. Every dictionary
            // whose source path contains Themes/ is dropped, not only the one loaded here.
            for (var i = merged.Count - 1; i >= 0; i--)
            {
                if (merged[i].Source is not null &&
                    merged[i].Source.OriginalString.Contains("Themes/", StringComparison.OrdinalIgnoreCase))
                {
                    merged.RemoveAt(i);
                }
            }

            var languageIndex = -1;

            for (var i = 0; i < merged.Count; i++)
            {
                if ((merged[i].Source?.OriginalString ?? "")
                    .Contains("Resources/Languages/Strings.", StringComparison.OrdinalIgnoreCase))
                {
                    languageIndex = i;
                    break;
                }
            }

            // The theme is inserted just before the first language dictionary. In WPF's
            // merged-dictionary lookup later dictionaries win, so language strings keep priority
            // over any theme keys with the same names. When there is no language dictionary, the
            // theme goes last.
            if (languageIndex >= 0)
            {
                merged.Insert(languageIndex, dictionary);
            }
            else
            {
                merged.Add(dictionary);
            }

            CurrentTheme = theme;
            // Handlers run before the theme is saved, so they see the new CurrentTheme even if
            // saving fails afterwards.
            ThemeChanged?.Invoke();

            if (save)
            {
                SaveTheme(theme);
            }
        }

        private static string LoadSavedTheme()
        {
            try
            {
                var path = GetSettingsPath();

                if (!File.Exists(path))
                {
                    return DarkTheme;
                }

                var json = File.ReadAllText(path);
                var settings = JsonSerializer.Deserialize<ThemeSettings>(json);

                // The stored name is returned unchecked here; Initialize and ApplyTheme deal with
                // values that are not in ThemeUris. A missing file, bad JSON or a null result all
                // yield dark.
                return settings?.Theme ?? DarkTheme;
            }
            catch
            {
                return DarkTheme;
            }
        }

        private static void SaveTheme(string theme)
        {
            try
            {
                var path = GetSettingsPath();
                var directory = Path.GetDirectoryName(path);

                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var json = JsonSerializer.Serialize(
                    new ThemeSettings { Theme = theme },
                    new JsonSerializerOptions { WriteIndented = true });

                File.WriteAllText(path, json);
            }
            catch
            {
                // Збереження теми не повинно блокувати роботу програми.
            }
        }

        private static string GetSettingsPath()
        {
            var root = Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData);

            return Path.Combine(root, "CYRERA MEP", "theme.json");
        }

        private sealed class ThemeSettings
        {
            public string Theme { get; set; } = DarkTheme;
        }
    }
}
