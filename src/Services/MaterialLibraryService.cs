/*
 * Stores the user's material library as one JSON array in a file under roaming application data,
 * beside folders for images and 3D models. Each change loads the whole list with forWrite set,
 * edits it in memory and writes the full list back, replacing the file's entire contents.
 * ImportImage copies a picture into the images folder under a fresh name and returns that path for
 * the caller to keep.
 */
using System.IO;
using System.Text.Json;
using Cyrera.Mep.Models;

namespace Cyrera.Mep.Services;

public sealed class MaterialLibraryService
{
    public string RootFolder { get; }
    public string ImagesFolder { get; }
    public string ModelsFolder { get; }
    public string DatabasePath { get; }

    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Creating the folders here lets later reads, writes and image copies assume they exist;
    /// CreateDirectory does nothing when a folder is already there.
    /// </summary>
    public MaterialLibraryService()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        RootFolder = Path.Combine(appData, "CYRERA MEP", "Library");
        ImagesFolder = Path.Combine(RootFolder, "Images");
        ModelsFolder = Path.Combine(RootFolder, "Models3D");
        DatabasePath = Path.Combine(RootFolder, "materials.json");

        Directory.CreateDirectory(RootFolder);
        Directory.CreateDirectory(ImagesFolder);
        Directory.CreateDirectory(ModelsFolder);
    }

    public async Task<List<LibraryMaterial>> LoadAsync(bool forWrite = false)
    {
        // A missing database counts as an empty library, and so does an unreadable one when the list
        // is only shown. A load for a write lets the error through, so the next save cannot replace
        // a file that failed to read.
        if (!File.Exists(DatabasePath))
            return [];

        try
        {
            string json = await File.ReadAllTextAsync(DatabasePath);
            // A file holding the JSON literal null deserializes to null and is treated as an empty
            // list.
            return JsonSerializer.Deserialize<List<LibraryMaterial>>(json, _jsonOptions) ?? [];
        }
        catch when (!forWrite)
        {
            return [];
        }
    }

    public async Task SaveAllAsync(IEnumerable<LibraryMaterial> materials)
    {
        string json = JsonSerializer.Serialize(materials, _jsonOptions);
        await File.WriteAllTextAsync(DatabasePath, json);
    }

    public async Task AddAsync(LibraryMaterial material)
    {
        List<LibraryMaterial> materials = await LoadAsync(forWrite: true);
        materials.Add(material);
        await SaveAllAsync(materials);
    }

    public string ImportImage(string sourceFile)
    {
        // A blank path or a missing file yields an empty string instead of an exception.
        if (string.IsNullOrWhiteSpace(sourceFile) || !File.Exists(sourceFile))
            return string.Empty;

        string extension = Path.GetExtension(sourceFile);
        // The N format gives 32 hex digits with no hyphens, and the extension keeps its case, so
        // photo.PNG becomes that name plus .PNG.
        string destinationFile = Path.Combine(ImagesFolder, $"{Guid.NewGuid():N}{extension}");
        File.Copy(sourceFile, destinationFile, overwrite: false);
        return destinationFile;
    }

    public async Task UpdateAsync(LibraryMaterial material)
    {
        List<LibraryMaterial> materials = await LoadAsync(forWrite: true);
        int index = materials.FindIndex(x => x.Id == material.Id);
        // An Id absent from the file throws rather than adding the material.
        if (index < 0)
            throw new InvalidOperationException("Матеріал не знайдено в бібліотеці.");

        materials[index] = material;
        await SaveAllAsync(materials);
    }

    public async Task DeleteAsync(Guid id)
    {
        List<LibraryMaterial> materials = await LoadAsync(forWrite: true);
        LibraryMaterial? material = materials.FirstOrDefault(x => x.Id == id);
        // An unknown id returns without rewriting the file.
        if (material is null)
            return;

        materials.Remove(material);
        await SaveAllAsync(materials);
    }
}
