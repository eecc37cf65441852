/*
 * Defines the plain data classes that a drawing and the editable material library are saved as and
 * loaded from. A drawing surface is a set of lists of pipes, fittings, wires, elements, placed
 * library materials and texts, which hold coordinates and sizes but no behaviour. A placed
 * material keeps a full LibraryMaterial copy. LibraryMaterial is the only class with logic: a few
 * display strings kept out of JSON, and CreateVariantSnapshot, which turns a material plus one of
 * its variants into a standalone material.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrera.Mep.Models;

/// <summary>
/// Every list starts empty, so a freshly created state never holds null lists. When
/// System.Text.Json reads a document that lacks one of these properties, the empty list is kept.
/// </summary>
public sealed class DrawingSurfaceState
{
    public List<ProjectPipeState> Pipes { get; set; } = new();
    public List<ProjectAutoFittingState> Fittings { get; set; } = new();
    public List<ProjectWireState> Wires { get; set; } = new();
    public List<ProjectElementState> Elements { get; set; } = new();
    public List<ProjectPlacedMaterialState> LibraryMaterials { get; set; } = new();
    public List<ProjectTextState> Texts { get; set; } = new();
}

/// <summary>
/// One straight pipe run from (StartX, StartY) to (EndX, EndY). Its size is kept both as DN and as
/// outside diameter and wall thickness in millimetres.
/// </summary>
public sealed class ProjectPipeState
{
    public double StartX { get; set; }
    public double StartY { get; set; }
    public double EndX { get; set; }
    public double EndY { get; set; }
    public MepSystemKind SystemKind { get; set; }
    public int DN { get; set; }
    public double OutsideDiameterMm { get; set; }
    public double WallThicknessMm { get; set; }
    public bool AnimateFlow { get; set; }
    /// <summary>
    /// The text fields default to "" rather than null, so code that reads them needs no null checks
    /// unless JSON sets them to null explicitly.
    /// </summary>
    public string Manufacturer { get; set; } = "";
    public string SystemName { get; set; } = "";
    public string MaterialGroup { get; set; } = "";
    public string Standard { get; set; } = "";
}

public sealed class ProjectAutoFittingState
{
    public AutoFittingKind Kind { get; set; }
    /// <summary>
    /// The specification window shows a dash when SizeB is not greater than zero, so fittings with
    /// a single size leave it at 0.
    /// </summary>
    public double SizeA { get; set; }
    public double SizeB { get; set; }
    public double RotationDeg { get; set; }
    public string Material { get; set; } = "";
}

public sealed class ProjectWireState
{
    public double StartX { get; set; }
    public double StartY { get; set; }
    public double EndX { get; set; }
    public double EndY { get; set; }
    public ElectricalWireKind Kind { get; set; }
    public double CrossSectionMm2 { get; set; }
    public string CableName { get; set; } = "";
}

/// <summary>
/// Id identifies the element across saves; the other values place and size it on the drawing.
/// </summary>
public sealed class ProjectElementState
{
    public Guid Id { get; set; }
    public MepElementKind Kind { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Rotation { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

/// <summary>
/// A placed library material with a full copy of the material, so a project opens without the
/// library it was drawn with.
/// </summary>
public sealed class ProjectPlacedMaterialState
{
    public Guid MaterialId { get; set; }
    /// <summary>
    /// Starts as an empty material so that it is never null; loading replaces it with the stored
    /// copy.
    /// </summary>
    public LibraryMaterial MaterialSnapshot { get; set; } = new();
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
    public bool ShowsInnerView { get; set; }
}

public sealed class ProjectTextState
{
    /// <summary>
    /// Each new instance gets a fresh Guid. A loaded text keeps its stored Id, because the
    /// deserializer overwrites the default.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public double X { get; set; }
    public double Y { get; set; }
    public string Text { get; set; } = "Текст";
    public string FontFamily { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 22;
    public string Color { get; set; } = "#FF111827";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
}

public sealed class EditableLibraryCatalog
{
    public List<EditableLibraryCategory> Categories { get; set; } = new();
}

public sealed class EditableLibraryCategory
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens. New categories made in code therefore
    /// get unique ids without the caller setting one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public bool IsBuiltIn { get; set; }
    public List<EditableLibrarySubcategory> Subcategories { get; set; } = new();
}

public sealed class EditableLibrarySubcategory
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public bool IsBuiltIn { get; set; }
}

/// <summary>
/// One orderable version of a material; blank fields keep the material's own values.
/// </summary>
public sealed class MaterialVariant
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string DisplayName { get; set; } = "";
    public string Model { get; set; } = "";
    public string Article { get; set; } = "";
    public string Description { get; set; } = "";
    public string Size { get; set; } = "";
    /// <summary>
    /// Nullable, so a variant can leave DN unset instead of storing 0.
    /// </summary>
    public int? DN { get; set; }
    public Dictionary<string, string> Properties { get; set; } = new();
}

public sealed class MaterialConnector
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Підключення";
    public ConnectorDomain Domain { get; set; }
    public ConnectorKind Kind { get; set; }
    public ConnectorRole Role { get; set; }
    public ElectricalRole ElectricalRole { get; set; }
    public int? DN { get; set; }
    /// <summary>
    /// DN and outside diameter are nullable because connectors that are not pipe connections have
    /// no pipe size.
    /// </summary>
    public double? OutsideDiameterMm { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// X and Y position the connector on the material; DirectionDeg is the angle it points in.
    /// </summary>
    public double DirectionDeg { get; set; }
}

public sealed class LibraryMaterial
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public MaterialCategory Category { get; set; } = MaterialCategory.Other;
    public string CategoryName { get; set; } = "";
    public string Subcategory { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    public string Article { get; set; } = "";
    public string Description { get; set; } = "";
    public string ImagePath { get; set; } = "";
    public string Model3DPath { get; set; } = "";
    public decimal PriceUah { get; set; }
    public decimal PriceUsd { get; set; }
    public decimal PriceEur { get; set; }
    /// <summary>
    /// Dimensions are optional; null means the material gives no size on that axis.
    /// </summary>
    public double? WidthMm { get; set; }
    public double? HeightMm { get; set; }
    public double? DepthMm { get; set; }
    public double RotationDeg { get; set; }
    public bool FlipHorizontal { get; set; }
    public bool FlipVertical { get; set; }
    public Dictionary<string, string> Properties { get; set; } = new();
    public List<MaterialConnector> Connectors { get; set; } = new();
    public List<MaterialVariant> Variants { get; set; } = new();
    /// <summary>
    /// Null on a library entry. Snapshots made by CreateVariantSnapshot set it and
    /// SelectedVariantName to the chosen variant.
    /// </summary>
    public Guid? SelectedVariantId { get; set; }
    public string SelectedVariantName { get; set; } = "";

    /// <summary>
    /// Computed for display only and left out of JSON. A blank CategoryName falls back to the
    /// localized name of the Category enum.
    /// </summary>
    [JsonIgnore]
    public string EffectiveCategoryName => string.IsNullOrWhiteSpace(CategoryName)
        ? MaterialDisplayNames.Category(Category)
        : CategoryName;

    /// <summary>
    /// Example: Manufacturer "M" and Name "Pump" give "M Pump". A blank manufacturer gives just
    /// "Pump".
    /// </summary>
    [JsonIgnore]
    public string DisplayTitle => string.IsNullOrWhiteSpace(Manufacturer)
        ? Name
        : $"{Manufacturer} {Name}";

    /// <summary>
    /// Empty when there are no variants; three variants give "3 вар.".
    /// </summary>
    [JsonIgnore]
    public string VariantCountText => Variants.Count == 0
        ? ""
        : $"{Variants.Count} вар.";

    /// <summary>
    /// Returns a new material that keeps this material's Id but contains the variant's data. A
    /// variant's Model, Article and Description replace the base values only when they are not
    /// blank. The variant's properties are added over a copy of the base properties. Connectors are
    /// deep-copied. The variant list is left empty so the snapshot holds no nested variants. A null
    /// variant throws ArgumentNullException. This material is not modified.
    /// </summary>
    public LibraryMaterial CreateVariantSnapshot(MaterialVariant variant)
    {
        if (variant is null)
            throw new ArgumentNullException(nameof(variant));

        // The copy compares keys without regard to case, so a variant key "color" replaces a base
        // key "Color". If the base dictionary holds two keys that differ only in case, this
        // constructor throws ArgumentException.
        var properties = new Dictionary<string, string>(Properties, StringComparer.OrdinalIgnoreCase);
        foreach (var pair in variant.Properties)
            properties[pair.Key] = pair.Value;

        // Example: Name "Valve" with variant "DN20" becomes "Valve — DN20"; a blank variant name
        // keeps "Valve".
        string variantName = variant.DisplayName;
        return new LibraryMaterial
        {
            Id = Id,
            Name = string.IsNullOrWhiteSpace(variantName) ? Name : $"{Name} — {variantName}",
            Category = Category,
            CategoryName = CategoryName,
            Subcategory = Subcategory,
            Manufacturer = Manufacturer,
            Model = string.IsNullOrWhiteSpace(variant.Model) ? Model : variant.Model,
            Article = string.IsNullOrWhiteSpace(variant.Article) ? Article : variant.Article,
            Description = string.IsNullOrWhiteSpace(variant.Description) ? Description : variant.Description,
            ImagePath = ImagePath,
            Model3DPath = Model3DPath,
            WidthMm = WidthMm,
            HeightMm = HeightMm,
            DepthMm = DepthMm,
            RotationDeg = RotationDeg,
            FlipHorizontal = FlipHorizontal,
            FlipVertical = FlipVertical,
            Properties = properties,
            Connectors = Connectors.Select(CloneConnector).ToList(),
            Variants = new List<MaterialVariant>(),
            SelectedVariantId = variant.Id,
            SelectedVariantName = variant.DisplayName
        };
    }

    /// <summary>
    /// Makes a new connector with the same Id and values. Changing a snapshot's connectors then
    /// leaves this material's connectors unchanged.
    /// </summary>
    private static MaterialConnector CloneConnector(MaterialConnector source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        Domain = source.Domain,
        Kind = source.Kind,
        Role = source.Role,
        ElectricalRole = source.ElectricalRole,
        DN = source.DN,
        OutsideDiameterMm = source.OutsideDiameterMm,
        X = source.X,
        Y = source.Y,
        DirectionDeg = source.DirectionDeg
    };
}
