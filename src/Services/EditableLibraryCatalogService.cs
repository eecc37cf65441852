/*
 * Builds the editable library category tree from the products in the material library and keeps it
 * in a JSON file under the user's application data folder. LoadAsync reads the stored catalog
 * first, then groups the loaded products by category and subcategory name, ignoring case. Each
 * category and subcategory that already has a stored entry with a matching name keeps its Id, and
 * each such category keeps its icon. The result is written back before it is returned, so Ids
 * generated on one load are reused on the next. Categories are derived only from products, so a
 * stored category that no product uses no longer appears after a load.
 */
using Cyrera.Mep.Models;
using System.IO;
using System.Text.Json;

namespace Cyrera.Mep.Services;

public sealed class EditableLibraryCatalogService
{
    /// <summary>
    /// Indented output keeps the saved catalog file readable; the same options are reused for
    /// reading it back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _filePath;
    private readonly MaterialCategoryService _materialCategoryService;
    private readonly MaterialLibraryService _materialLibraryService = new();

    public EditableLibraryCatalogService()
    {
        // The folder is created once here, so SaveAsync can write the file without checking for
        // the directory first.
        var dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CYRERA MEP");

        Directory.CreateDirectory(dataDir);
        _filePath = Path.Combine(dataDir, "library-categories.json");
        _materialCategoryService = new MaterialCategoryService(_materialLibraryService);
    }

    public async Task<EditableLibraryCatalog> LoadAsync()
    {
        var storedCatalog = await LoadStoredCatalogAsync();
        var products = await _materialLibraryService.LoadAsync();
        var effectiveCatalog = new EditableLibraryCatalog();

        // Products with a blank effective category are skipped. Names that differ only in case or
        // surrounding spaces fall into one group, and the group key keeps the spelling that came
        // first, so "Pipes" and " pipes" become one category named "Pipes". Categories are then
        // sorted for display with the current culture.
        foreach (var categoryGroup in products
                     .Where(x => !string.IsNullOrWhiteSpace(x.EffectiveCategoryName))
                     .GroupBy(x => x.EffectiveCategoryName.Trim(), StringComparer.OrdinalIgnoreCase)
                     .OrderBy(x => x.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            var categoryName = categoryGroup.Key;
            // Stored names are trimmed before comparing, so a stored " Pipes " still hands its Id
            // and icon to "Pipes".
            var storedCategory = storedCatalog.Categories.FirstOrDefault(x =>
                string.Equals(x.Name?.Trim(), categoryName, StringComparison.OrdinalIgnoreCase));

            var category = new EditableLibraryCategory
            {
                Id = storedCategory?.Id ?? Guid.NewGuid().ToString("N"),
                Name = categoryName,
                Icon = string.IsNullOrWhiteSpace(storedCategory?.Icon) ? "◇" : storedCategory.Icon,
                IsBuiltIn = false
            };

            // Products without a subcategory still count toward their category but add no
            // subcategory entry.
            foreach (var subcategoryGroup in categoryGroup
                         .Where(x => !string.IsNullOrWhiteSpace(x.Subcategory))
                         .GroupBy(x => x.Subcategory.Trim(), StringComparer.OrdinalIgnoreCase)
                         .OrderBy(x => x.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                var subcategoryName = subcategoryGroup.Key;
                // Stored subcategories are looked up only inside the matched stored category, so
                // when a category has no stored match, each of its subcategories gets a new Id.
                var storedSubcategory = storedCategory?.Subcategories.FirstOrDefault(x =>
                    string.Equals(x.Name?.Trim(), subcategoryName, StringComparison.OrdinalIgnoreCase));

                category.Subcategories.Add(new EditableLibrarySubcategory
                {
                    Id = storedSubcategory?.Id ?? Guid.NewGuid().ToString("N"),
                    Name = subcategoryName,
                    IsBuiltIn = false
                });
            }

            effectiveCatalog.Categories.Add(category);
        }

        // Saving here makes the Guids created above stable. On a first run there is no file and
        // every Id is new; on the next load the same names find these Ids.
        await SaveAsync(effectiveCatalog);
        return effectiveCatalog;
    }

    public Task SaveAsync(EditableLibraryCatalog catalog)
    {
        var json = JsonSerializer.Serialize(catalog, JsonOptions);
        return File.WriteAllTextAsync(_filePath, json);
    }

    private async Task<EditableLibraryCatalog> LoadStoredCatalogAsync()
    {
        // When the file is missing, holds the JSON literal null, or fails to read or parse, an
        // empty catalog comes back. Every Id is then regenerated and every icon resets to the
        // default.
        if (!File.Exists(_filePath))
        {
            return new EditableLibraryCatalog();
        }

        try
        {
            var json = await File.ReadAllTextAsync(_filePath);
            return JsonSerializer.Deserialize<EditableLibraryCatalog>(json, JsonOptions)
                   ?? new EditableLibraryCatalog();
        }
        catch
        {
            return new EditableLibraryCatalog();
        }
    }

    /// <summary>
    /// Returns the category whose name matches the trimmed input, ignoring case, and clears its
    /// built-in flag. Otherwise it appends a new category with the default icon. The stored name is
    /// compared without trimming, and a null name throws at Trim.
    /// </summary>
    private static EditableLibraryCategory EnsureCategory(EditableLibraryCatalog catalog, string categoryName)
    {
        var cleanName = categoryName.Trim();
        var existing = catalog.Categories.FirstOrDefault(x =>
            string.Equals(x.Name, cleanName, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            existing.IsBuiltIn = false;
            return existing;
        }

        var created = new EditableLibraryCategory
        {
            Name = cleanName,
            Icon = "◇",
            IsBuiltIn = false
        };

        catalog.Categories.Add(created);
        return created;
    }
}
