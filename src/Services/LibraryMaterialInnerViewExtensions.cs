/*
 * Stores and reads the path of a material's inner (cut-away) image as a reserved entry in the
 * material's Properties dictionary. Reading never throws and returns an empty string when nothing
 * is set. Writing a blank path removes the entry. HasInnerView counts a view only when the path is
 * set and the file exists.
 */
#nullable enable
using System.Collections.Generic;
using System.IO;
using Cyrera.Mep.Models;

namespace Cyrera.Mep.Services;

public static class LibraryMaterialInnerViewExtensions
{
    /// <summary>
    /// The prefixed key keeps this entry apart from ordinary user-visible properties in the same
    /// dictionary.
    /// </summary>
    public const string InnerImagePathProperty = "__CYRERA_MEP_INNER_IMAGE_PATH";

    public static string GetInnerImagePath(this LibraryMaterial material)
    {
        // A null material also lands here, because an extension method can be called on a null
        // reference.
        if (material?.Properties is null)
        {
            return "";
        }

        return material.Properties.TryGetValue(InnerImagePathProperty, out var value)
            ? value ?? ""
            : "";
    }

    public static void SetInnerImagePath(this LibraryMaterial material, string? path)
    {
        ArgumentNullException.ThrowIfNull(material);

        // The dictionary is created on first write, so materials without properties can still
        // receive a path.
        material.Properties ??= new Dictionary<string, string>();
        var normalized = path?.Trim() ?? "";

        if (string.IsNullOrWhiteSpace(normalized))
        {
            material.Properties.Remove(InnerImagePathProperty);
            return;
        }

        material.Properties[InnerImagePathProperty] = normalized;
    }

    public static bool HasInnerView(this LibraryMaterial material)
    {
        var path = GetInnerImagePath(material);
        // A stored path to a deleted or moved file reports no inner view, even though
        // GetInnerImagePath still returns the path.
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
    }
}
