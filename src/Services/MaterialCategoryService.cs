using System.Text.Json;
using Cyrera.Mep.Models;

namespace Cyrera.Mep.Services;

/// <summary>
/// The user's category names, kept as a JSON array beside materials.json. Loading adds the names
/// that stored materials use, so a package export carries every category in the library.
/// </summary>
public sealed class MaterialCategoryService
{
    private readonly MaterialLibraryService _libraryService;
    private readonly string _filePath;
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    public MaterialCategoryService(MaterialLibraryService libraryService)
    {
        _libraryService = libraryService ?? throw new ArgumentNullException(nameof(libraryService));
        _filePath = Path.Combine(_libraryService.RootFolder, "categories.json");
    }

    /// <summary>
    /// Saved names first, then the material categories; duplicates are dropped ignoring case and
    /// surrounding spaces, and a missing or corrupt file counts as empty.
    /// </summary>
    public async Task<List<string>> LoadAsync()
    {
        var names = await LoadSavedAsync();
        foreach (var material in await _libraryService.LoadAsync())
            names.Add(material.EffectiveCategoryName);

        return names
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A blank name, or one that is already known, changes nothing.
    /// </summary>
    public async Task AddAsync(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return;

        var clean = name.Trim();
        if ((await LoadAsync()).Contains(clean, StringComparer.OrdinalIgnoreCase))
            return;

        var saved = await LoadSavedAsync();
        saved.Add(clean);
        await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(saved, _jsonOptions));
    }

    private async Task<List<string>> LoadSavedAsync()
    {
        if (!File.Exists(_filePath))
            return [];

        try
        {
            return JsonSerializer.Deserialize<List<string>>(await File.ReadAllTextAsync(_filePath), _jsonOptions) ?? [];
        }
        catch
        {
            return [];
        }
    }
}
