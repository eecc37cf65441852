/*
 * Describes an exportable material library package: format number, name, publisher, description, a
 * UTC creation time set when the object is built, category names and materials.
 */
namespace Cyrera.Mep.Models;

public sealed class LibraryPackageManifest
{
    public int FormatVersion { get; set; } = 1;
    public string PackageName { get; set; } = "CYRERA MEP Library";
    public string Publisher { get; set; } = "CYRERA";
    public string Description { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public List<string> Categories { get; set; } = new();
    public List<LibraryMaterial> Materials { get; set; } = new();
}
