/*
 * Describes a manufacturer's pipe system, its material group and available sizes, plus a display
 * name.
 */
namespace Cyrera.Mep.Models;

public sealed record PipeSystemDefinition(
    string Manufacturer,
    string SystemName,
    string MaterialGroup,
    string Description,
    IReadOnlyList<PipeSizeSpec> Sizes)
{
    public string FullSystemName => $"{Manufacturer} {SystemName} — {Description}";
}
