/*
 * Tests of the material library: editing materials, keeping a corrupt database intact, merging
 * category names, package export and import, the editable category tree and variant snapshots.
 * Each test starts from the empty %AppData% that AppDataFolder sets up, so a service built with no
 * arguments begins with an empty library.
 */
using System.IO.Compression;
using Cyrera.Mep.Models;
using Cyrera.Mep.Services;
using Xunit;

namespace Cyrera.Mep.Tests;

public sealed class LibraryTests : AppDataFolder
{
    private static LibraryMaterial Material(string name, string category = "Насоси", string subcategory = "") =>
        new() { Name = name, CategoryName = category, Subcategory = subcategory };

    [Fact]
    public async Task Library_adds_updates_and_deletes_materials()
    {
        var library = new MaterialLibraryService();
        var pump = Material("Насос");
        var tank = Material("Бак");
        await library.AddAsync(pump);
        await library.AddAsync(tank);

        pump.Name = "Насос циркуляційний";
        pump.Connectors.Add(new MaterialConnector { Role = ConnectorRole.PumpInlet, X = 0.1 });
        await library.UpdateAsync(pump);
        await library.DeleteAsync(tank.Id);

        // Single checks that only the pump is left after the delete; it keeps its Id through the
        // rename and its new connector through the save.
        var stored = Assert.Single(await library.LoadAsync());
        Assert.Equal((pump.Id, "Насос циркуляційний"), (stored.Id, stored.Name));
        Assert.Equal(ConnectorRole.PumpInlet, Assert.Single(stored.Connectors).Role);
        // A material that was never added cannot be updated.
        await Assert.ThrowsAsync<InvalidOperationException>(() => library.UpdateAsync(Material("Невідомий")));
    }

    [Fact]
    public async Task Corrupt_library_file_loads_as_empty_and_is_not_overwritten()
    {
        var library = new MaterialLibraryService();
        await File.WriteAllTextAsync(library.DatabasePath, "{ not json");

        Assert.Empty(await library.LoadAsync());
        // Loading gives an empty list, but adding lets the parse error through, so the unreadable
        // file is not replaced by a new list, as the next line confirms.
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => library.AddAsync(Material("Насос")));
        Assert.Equal("{ not json", await File.ReadAllTextAsync(library.DatabasePath));
    }

    [Fact]
    public async Task Categories_merge_saved_names_with_material_categories()
    {
        var library = new MaterialLibraryService();
        var categories = new MaterialCategoryService(library);
        await library.AddAsync(Material("Насос", " Насоси "));
        await categories.AddAsync("Мої вузли");
        await categories.AddAsync("  ");
        await categories.AddAsync("насоси");

        // The padded " Насоси " is trimmed, the blank name is dropped and "насоси" matches it
        // ignoring case, so two names remain, with the saved name first.
        Assert.Equal(new[] { "Мої вузли", "Насоси" }, await categories.LoadAsync());
    }

    [Fact]
    public async Task Package_export_and_import_carry_materials_images_and_categories()
    {
        var library = new MaterialLibraryService();
        var image = Path.Combine(Root, "pump.png");
        await File.WriteAllBytesAsync(image, [137, 80, 78, 71]);
        var pump = Material("Насос");
        // The same source file is imported twice, once for the main image and once for the inner
        // one, and each returned path is stored on the material.
        pump.ImagePath = library.ImportImage(image);
        pump.SetInnerImagePath(library.ImportImage(image));
        await library.AddAsync(pump);
        await new MaterialCategoryService(library).AddAsync("Мої вузли");
        var package = Path.Combine(Root, "out", "lib.cmeplib");
        await new LibraryPackageService(library).ExportAsync(package, "Моя бібліотека");

        // Switches to a second empty %AppData%, so the target library starts empty and has its own
        // images folder.
        UseFreshAppData();
        var target = new MaterialLibraryService();
        var importer = new LibraryPackageService(target);
        Assert.Equal(1, await importer.ImportAsync(package));

        var imported = Assert.Single(await target.LoadAsync());
        // Image paths are rewritten into the target images folder, and the file bytes travel with
        // them.
        Assert.StartsWith(target.ImagesFolder, imported.ImagePath);
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, await File.ReadAllBytesAsync(imported.ImagePath));
        Assert.StartsWith(target.ImagesFolder, imported.GetInnerImagePath());
        Assert.True(File.Exists(imported.GetInnerImagePath()));
        Assert.Contains("Мої вузли", await new MaterialCategoryService(target).LoadAsync());

        imported.Name = "Змінений";
        await target.UpdateAsync(imported);
        // With replacement by Id turned off, the material whose Id already exists is skipped, so
        // the count is 0 and the local rename survives.
        Assert.Equal(0, await importer.ImportAsync(package, replaceExistingById: false));
        Assert.Equal("Змінений", Assert.Single(await target.LoadAsync()).Name);
    }

    [Fact]
    public async Task Package_import_refuses_foreign_and_newer_packages()
    {
        var importer = new LibraryPackageService(new MaterialLibraryService());
        string Zip(string entry, string content)
        {
            var path = Path.Combine(Root, Guid.NewGuid() + ".zip");
            using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
            using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
            writer.Write(content);
            return path;
        }

        // An archive without manifest.json is refused as not a package, and a manifest with
        // FormatVersion 2 is refused as too new.
        await Assert.ThrowsAsync<InvalidDataException>(() => importer.ImportAsync(Zip("other.json", "{}")));
        await Assert.ThrowsAsync<NotSupportedException>(() => importer.ImportAsync(Zip("manifest.json", "{\"FormatVersion\": 2}")));
    }

    [Fact]
    public async Task Editable_catalog_merges_names_and_keeps_ids_between_loads()
    {
        var library = new MaterialLibraryService();
        await library.AddAsync(Material("Насос 1", "Насоси", "Циркуляційний"));
        await library.AddAsync(Material("Насос 2", " насоси ", " циркуляційний "));
        await library.AddAsync(Material("Котел", "Котли"));
        var service = new EditableLibraryCatalogService();

        var first = await service.LoadAsync();
        var second = await service.LoadAsync();

        // The expected order is alphabetical rather than insertion order, and the differently
        // cased, padded names collapse into their first spelling.
        Assert.Equal(new[] { "Котли", "Насоси" }, first.Categories.Select(x => x.Name));
        Assert.Equal("Циркуляційний", Assert.Single(first.Categories[1].Subcategories).Name);
        Assert.Empty(first.Categories[0].Subcategories);
        // Ids match across two separate loads, so building the catalog again does not assign new
        // ones.
        Assert.Equal(first.Categories.Select(x => x.Id), second.Categories.Select(x => x.Id));
        Assert.Equal(first.Categories[1].Subcategories[0].Id, second.Categories[1].Subcategories[0].Id);
    }

    [Fact]
    public void Variant_snapshot_overrides_properties_and_keeps_blank_fields()
    {
        var connector = new MaterialConnector { Name = "Вхід", X = 0.25 };
        var material = new LibraryMaterial
        {
            Name = "Кран",
            Model = "K1",
            Article = "A-1",
            Properties = { ["DN"] = "20", ["Колір"] = "червоний" },
            Connectors = { connector }
        };
        // The variant key "dn" differs in case from the material's "DN", yet the snapshot replaces
        // that entry rather than adding a third, so property keys match ignoring case.
        var variant = new MaterialVariant { DisplayName = "DN25", Article = "A-25", Properties = { ["dn"] = "25" } };
        material.Variants.Add(variant);

        var snapshot = material.CreateVariantSnapshot(variant);

        // The name joins material and variant names with a dash, the variant's blank Model falls
        // back to "K1", and its Article wins.
        Assert.Equal(("Кран — DN25", "K1", "A-25"), (snapshot.Name, snapshot.Model, snapshot.Article));
        Assert.Equal("25", snapshot.Properties["DN"]);
        Assert.Equal(2, snapshot.Properties.Count);
        Assert.Equal((material.Id, variant.Id), (snapshot.Id, snapshot.SelectedVariantId));
        Assert.Empty(snapshot.Variants);
        var copied = Assert.Single(snapshot.Connectors);
        // Connectors are copied as new objects that keep the source Id and position.
        Assert.NotSame(connector, copied);
        Assert.Equal((connector.Id, 0.25), (copied.Id, copied.X));
    }
}
