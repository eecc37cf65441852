namespace Cyrera.Mep.Models;

/// <summary>
/// One catalogue size of a pipe system: nominal size, outside diameter and wall thickness in mm.
/// Series holds a pressure series such as "SDR 11" where the system has one.
/// </summary>
public sealed record PipeSizeSpec(
    string Manufacturer,
    string SystemName,
    string MaterialGroup,
    int DN,
    double OutsideDiameterMm,
    double WallThicknessMm,
    string Series = "",
    string StandardReference = "")
{
    /// <summary>
    /// Example: Manufacturer "A", SystemName "B", MaterialGroup "C" gives "A B — C".
    /// </summary>
    public string FullSystemName => $"{Manufacturer} {SystemName} — {MaterialGroup}";
}
