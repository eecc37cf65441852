/*
 * Holds a project's specification as four row lists, one each for pipes, fittings, wires and
 * equipment. Each list starts empty rather than null, so callers can add rows or enumerate
 * straight away. Pipe and wire rows carry a drawing length and a segment count. Fitting and
 * equipment rows carry a quantity instead.
 */
namespace Cyrera.Mep.Models;

public sealed class ProjectSpecification
{
    public List<PipeSpecificationRow> Pipes { get; set; } = [];
    public List<FittingSpecificationRow> Fittings { get; set; } = [];
    public List<WireSpecificationRow> Wires { get; set; } = [];
    public List<EquipmentSpecificationRow> Equipment { get; set; } = [];
}

/// <summary>
/// A pipe row records the system's manufacturer, name and material group together with one DN and
/// its outside diameter.
/// </summary>
public sealed class PipeSpecificationRow
{
    public MepSystemKind SystemKind { get; set; }
    public string Manufacturer { get; set; } = "";
    public string SystemName { get; set; } = "";
    public string MaterialGroup { get; set; } = "";
    public int DN { get; set; }
    public double OutsideDiameterMm { get; set; }
    /// <summary>
    /// A length in drawing units, not a count of pieces; SegmentCount is kept separately.
    /// </summary>
    public double DrawingLength { get; set; }
    public int SegmentCount { get; set; }
}

public sealed class FittingSpecificationRow
{
    /// <summary>
    /// Kind says what sort of fitting it is. SizeA and SizeB give the fitting two numeric
    /// dimensions.
    /// </summary>
    public AutoFittingKind Kind { get; set; }
    public double SizeA { get; set; }
    public double SizeB { get; set; }
    public string Material { get; set; } = "";
    public int Quantity { get; set; }
}

public sealed class WireSpecificationRow
{
    public ElectricalWireKind Kind { get; set; }
    public string CableName { get; set; } = "";
    public double CrossSectionMm2 { get; set; }
    public double DrawingLength { get; set; }
    public int SegmentCount { get; set; }
}

public sealed class EquipmentSpecificationRow
{
    /// <summary>
    /// Refers to a material by identifier and also stores its name, manufacturer, model and article
    /// as plain text.
    /// </summary>
    public Guid MaterialId { get; set; }
    public string Name { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    public string Article { get; set; } = "";
    public int Quantity { get; set; }
}
