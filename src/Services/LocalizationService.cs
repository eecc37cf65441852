/*
 * Switches the WPF application's strings between five language resource dictionaries and remembers
 * the choice in a JSON file under the user's roaming application data. Initialize reads the saved
 * code at startup without writing it back. ApplyLanguage swaps the merged dictionary, updates
 * CurrentLanguage, raises LanguageChanged and then saves. An unknown code, a missing file or any
 * read error falls back to "uk".
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace Cyrera.Mep.Services;

public static class LocalizationService
{
    /// <summary>
    /// Keys match ignoring case, so ApplyLanguage("DE") loads the "de" dictionary, yet
    /// CurrentLanguage and the saved file keep the caller's spelling "DE".
    /// </summary>
    private static readonly Dictionary<string, string> LanguageUris = new(StringComparer.OrdinalIgnoreCase)
    {
        ["uk"] = "Resources/Languages/Strings.uk.xaml",
        ["de"] = "Resources/Languages/Strings.de.xaml",
        ["en"] = "Resources/Languages/Strings.en.xaml",
        ["pl"] = "Resources/Languages/Strings.pl.xaml",
        ["cs"] = "Resources/Languages/Strings.cs.xaml"
    };

    public static string CurrentLanguage { get; private set; } = "uk";

    public static event Action? LanguageChanged;

    public static void Initialize()
    {
        string language = LoadSavedLanguage();
        if (!LanguageUris.ContainsKey(language))
            language = "uk";
        // save is false so that startup does not rewrite the file it has just read.
        ApplyLanguage(language, save: false);
    }

    public static void ApplyLanguage(string language, bool save = true)
    {
        if (!LanguageUris.TryGetValue(language, out string? uri))
        {
            language = "uk";
            uri = LanguageUris["uk"];
        }

        ResourceDictionary dictionary = new() { Source = new Uri(uri, UriKind.Relative) };
        System.Collections.ObjectModel.Collection<ResourceDictionary> merged = Application.Current.Resources.MergedDictionaries;

        // Runs backwards so RemoveAt does not shift entries not yet visited; every dictionary
        // whose source contains the language path prefix is removed, so the one added next is the
        // only language set left merged.
        for (int i = merged.Count - 1; i >= 0; i--)
        {
            Uri? sourceUri = merged[i].Source;
            if (sourceUri is not null && sourceUri.OriginalString.Contains("Resources/Languages/Strings.", StringComparison.OrdinalIgnoreCase))
                merged.RemoveAt(i);
        }

        merged.Add(dictionary);
        CurrentLanguage = language;
        // Handlers run after the new dictionary is merged, so Text called inside them already
        // returns the new strings; saving comes only afterwards.
        LanguageChanged?.Invoke();

        if (save)
            SaveLanguage(language);
    }

    public static string Text(string key, string fallback = "")
    {
        // Returns the fallback when no resource has this key; a found resource is returned as its
        // ToString text.
        return Application.Current.TryFindResource(key)?.ToString() ?? fallback;
    }

    private static string LoadSavedLanguage()
    {
        try
        {
            string path = GetSettingsPath();
            if (!File.Exists(path))
                return "uk";

            LanguageSettings? settings = JsonSerializer.Deserialize<LanguageSettings>(File.ReadAllText(path));
            return settings?.Language ?? "uk";
        }
        catch
        {
            return "uk";
        }
    }

    private static void SaveLanguage(string language)
    {
        try
        {
            string path = GetSettingsPath();
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            LanguageSettings settings = new() { Language = language };
            var options = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(path, JsonSerializer.Serialize(settings, options));
        }
        catch
        {
        }
    }

    private static string GetSettingsPath()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "CYRERA MEP", "language.json");
    }

    private sealed class LanguageSettings
    {
        public string Language { get; set; } = "uk";
    }
}
