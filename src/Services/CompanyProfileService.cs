using System.Text.Json;
using Cyrera.Mep.Models;

namespace Cyrera.Mep.Services;

/// <summary>
/// Reads the company shown in the PDFs from %AppData%\CYRERA MEP\company.json, a file the user
/// edits by hand.
/// </summary>
public sealed class CompanyProfileService
{
    /// <summary>
    /// A missing or unreadable file gives an empty profile, so the PDFs use their own defaults.
    /// </summary>
    public async Task<CompanyProfile> LoadAsync()
    {
        try
        {
            var path = GetSettingsPath();
            if (!File.Exists(path))
                return new CompanyProfile();

            var json = await File.ReadAllTextAsync(path);
            return JsonSerializer.Deserialize<CompanyProfile>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new CompanyProfile();
        }
        catch
        {
            return new CompanyProfile();
        }
    }

    private static string GetSettingsPath()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(root, "CYRERA MEP", "company.json");
    }
}
