/*
 * Holds the saved state of a project: identity, format version, timestamps, title-block details,
 * an optional attached plan kept as raw bytes with its file name, and the drawing surface state.
 * Every property has a default, so a freshly constructed document has a new random identifier, no
 * plan data and a non-null ProjectInfo and DrawingSurfaceState.
 */
namespace Cyrera.Mep.Models;

public sealed class ProjectDocument
{
    public int FormatVersion { get; set; } = 1;
    public Guid ProjectId { get; set; } = Guid.NewGuid();
    public string ProjectName { get; set; } = "Новий проєкт";
    /// <summary>
    /// The two timestamps each read the UTC clock on construction, so they can differ by a few
    /// ticks.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedAtUtc { get; set; } = DateTime.UtcNow;
    public ProjectInfo Info { get; set; } = new();
    public string PlanFileName { get; set; } = "";
    public byte[]? PlanData { get; set; }
    public DrawingSurfaceState Drawing { get; set; } = new();
}

public sealed class ProjectInfo
{
    public string ObjectName { get; set; } = "";
    public string ObjectAddress { get; set; } = "";
    public string Customer { get; set; } = "";
    public string ProjectNumber { get; set; } = "";
    public string DrawingName { get; set; } = "";
    public string Designer { get; set; } = "";
    public DateTime ProjectDate { get; set; } = DateTime.Today;
    /// <summary>
    /// Sheet number and count are stored as text, not integers.
    /// </summary>
    public string SheetNumber { get; set; } = "1";
    public string SheetCount { get; set; } = "1";
    public string Revision { get; set; } = "";
    public string Note { get; set; } = "";
}
