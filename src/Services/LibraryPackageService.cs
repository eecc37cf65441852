/*
 * Packs library materials and the image and 3D-model files they reference into a zip archive with
 * a JSON manifest, and unpacks such an archive back into the material library. Export works on a
 * JSON clone of the materials, so archive entry names can replace file paths without touching the
 * caller's objects, while the original paths are read from the source list at the same index.
 * Import rejects manifests newer than the supported format, extracts each referenced file under a
 * fresh random name, merges materials by Id, saves the full list once, then adds the manifest's
 * categories.
 */
using System.IO.Compression;
using System.Text.Json;
using Cyrera.Mep.Models;

namespace Cyrera.Mep.Services;

public sealed class LibraryPackageService
{
    /// <summary>
    /// Written into every exported manifest; import accepts any manifest whose version is equal to
    /// or lower than this value.
    /// </summary>
    public const int CurrentFormatVersion = 1;
    private const string ManifestEntryName = "manifest.json";

    private readonly MaterialLibraryService _libraryService;
    private readonly MaterialCategoryService _categoryService;
    /// <summary>
    /// Shared by export, import and cloning, so all three agree on naming; case-insensitive
    /// matching lets a manifest with differently cased property names still load.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public LibraryPackageService(MaterialLibraryService libraryService)
    {
        _libraryService = libraryService ?? throw new ArgumentNullException(nameof(libraryService));
        // Built on the same library service, so categories written at export and added at import
        // go to the same store as the materials.
        _categoryService = new MaterialCategoryService(_libraryService);
    }

    public async Task ExportAsync(string packagePath, string packageName = "CYRERA MEP Library")
    {
        var materials = await _libraryService.LoadAsync();
        await ExportAsync(packagePath, materials, packageName);
    }

    public async Task ExportAsync(string packagePath, IEnumerable<LibraryMaterial> materials, string packageName)
    {
        if (string.IsNullOrWhiteSpace(packagePath))
            throw new ArgumentException("Не вказано шлях до пакета бібліотеки.", nameof(packagePath));

        // Materialized once so the loop below can pair each clone with its source by position
        // without enumerating the input again.
        var sourceMaterials = materials.ToList();
        var directory = Path.GetDirectoryName(packagePath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // An existing package is deleted first, so the archive is always built from scratch rather
        // than opened and extended.
        if (File.Exists(packagePath))
            File.Delete(packagePath);

        var exportedMaterials = CloneMaterials(sourceMaterials);

        using (var stream = File.Create(packagePath))
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            // The clone list has the same count and order as the source because it comes from
            // serializing that list. A missing or nonexistent source file leaves an empty path on
            // the clone.
            for (int i = 0; i < exportedMaterials.Count; i++)
            {
                var exported = exportedMaterials[i];
                var source = sourceMaterials[i];
                exported.ImagePath = AddFileToArchive(archive, source.ImagePath, "Images");
                exported.Model3DPath = AddFileToArchive(archive, source.Model3DPath, "Models3D");
                exported.SetInnerImagePath(AddFileToArchive(archive, source.GetInnerImagePath(), "Images"));
            }

            // The manifest is written after all file entries, while the archive is still open, so
            // its paths point at entries that already exist.
            var categories = await _categoryService.LoadAsync();
            var manifest = new LibraryPackageManifest
            {
                FormatVersion = CurrentFormatVersion,
                PackageName = string.IsNullOrWhiteSpace(packageName) ? "CYRERA MEP Library" : packageName,
                Categories = categories,
                Materials = exportedMaterials
            };

            var manifestEntry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
            // Declared inside the block, this stream is disposed before the archive and the file
            // stream, so the manifest entry is finished before the archive writes its central
            // directory.
            await using var manifestStream = manifestEntry.Open();
            await JsonSerializer.SerializeAsync(manifestStream, manifest, _jsonOptions);
        }
    }

    /// <summary>
    /// Returns how many materials were added or replaced. Example: three incoming materials, one
    /// whose Id already exists, with replaceExistingById false gives 2.
    /// </summary>
    public async Task<int> ImportAsync(string packagePath, bool replaceExistingById = true)
    {
        if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
            throw new FileNotFoundException("Пакет бібліотеки не знайдено.", packagePath);

        using var stream = File.OpenRead(packagePath);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);

        var manifestEntry = archive.GetEntry(ManifestEntryName);
        if (manifestEntry is null)
            throw new InvalidDataException("Це не пакет CYRERA MEP: manifest.json відсутній.");

        LibraryPackageManifest? manifest;
        await using (var manifestStream = manifestEntry.Open())
            manifest = await JsonSerializer.DeserializeAsync<LibraryPackageManifest>(manifestStream, _jsonOptions);

        if (manifest is null)
            throw new InvalidDataException("Не вдалося прочитати пакет бібліотеки.");

        if (manifest.FormatVersion > CurrentFormatVersion)
            throw new NotSupportedException($"Пакет має новішу версію формату {manifest.FormatVersion}. " +
                                            $"Підтримується {CurrentFormatVersion}.");

        var currentMaterials = await _libraryService.LoadAsync(forWrite: true);
        int importedCount = 0;

        // Each archive path in the manifest is swapped for the disk path of the newly extracted
        // file; an entry missing from the archive leaves the path empty.
        foreach (var incoming in manifest.Materials)
        {
            incoming.ImagePath = ExtractPackageFile(archive, incoming.ImagePath, _libraryService.ImagesFolder);
            incoming.Model3DPath = ExtractPackageFile(archive, incoming.Model3DPath, _libraryService.ModelsFolder);
            incoming.SetInnerImagePath(ExtractPackageFile(archive, incoming.GetInnerImagePath(), _libraryService.ImagesFolder));

            // A match is replaced in place, so it keeps its position in the list; an Id not found
            // is appended at the end.
            var index = currentMaterials.FindIndex(x => x.Id == incoming.Id);
            if (index >= 0)
            {
                if (replaceExistingById)
                {
                    currentMaterials[index] = incoming;
                    importedCount++;
                }
            }
            else
            {
                currentMaterials.Add(incoming);
                importedCount++;
            }
        }

        // Saved once after the whole merge; categories are added only after the materials are
        // saved.
        await _libraryService.SaveAllAsync(currentMaterials);

        foreach (var category in manifest.Categories)
            await _categoryService.AddAsync(category);

        return importedCount;
    }


    /// <summary>
    /// Returns the archive entry name, or an empty string when the file is missing. The random
    /// 32-hex-digit name keeps two files with the same name from colliding. Example: a source path
    /// ending in brick.png becomes Images/ followed by 32 hex digits and .png.
    /// </summary>
    private static string AddFileToArchive(ZipArchive archive, string sourcePath, string folderName)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            return "";

        var extension = Path.GetExtension(sourcePath);
        var entryPath = $"{folderName}/{Guid.NewGuid():N}{extension}";
        archive.CreateEntryFromFile(sourcePath, entryPath, CompressionLevel.Optimal);
        return entryPath;
    }

    private static string ExtractPackageFile(ZipArchive archive, string entryPath, string destinationFolder)
    {
        if (string.IsNullOrWhiteSpace(entryPath))
            return "";

        // Backslashes become forward slashes, the separator zip entry names use, so paths written
        // on Windows still resolve.
        var entry = archive.GetEntry(entryPath.Replace('\\', '/'));
        if (entry is null)
            return "";

        Directory.CreateDirectory(destinationFolder);
        var extension = Path.GetExtension(entry.Name);
        // A new random name is used instead of the entry's own name, so files already in the
        // library folder are not replaced.
        var destinationPath = Path.Combine(destinationFolder, $"{Guid.NewGuid():N}{extension}");
        entry.ExtractToFile(destinationPath, overwrite: false);
        return destinationPath;
    }

    /// <summary>
    /// Deep copy by JSON round trip: only properties the serializer reads and writes survive, and a
    /// null result becomes an empty list.
    /// </summary>
    private List<LibraryMaterial> CloneMaterials(IEnumerable<LibraryMaterial> materials)
    {
        var json = JsonSerializer.Serialize(materials, _jsonOptions);
        return JsonSerializer.Deserialize<List<LibraryMaterial>>(json, _jsonOptions) ?? [];
    }
}
