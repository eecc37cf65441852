/*
 * Enumerations shared by the plan model: pipe system kinds, fitting, wire and connector kinds,
 * material categories, editor tools, built-in symbols and PDF options.
 */
namespace Cyrera.Mep.Models;

public enum MepSystemKind
{
    HeatingSupply,
    HeatingReturn,
    MixedWater,
    ColdWater,
    HotWater,
    Circulation,
    Drainage,
    Gas
}

public enum AutoFittingKind
{
    Elbow90,
    Tee,
    Reducer
}

/// <summary>
/// The same six kinds that ElectricalWireNames labels.
/// </summary>
public enum ElectricalWireKind
{
    PhaseL,
    NeutralN,
    ProtectiveEarthPE,
    Control,
    Signal,
    Bus
}

public enum MaterialCategory
{
    Pipe,
    Fitting,
    Valve,
    Filter,
    Pump,
    Boiler,
    HeatingBoiler,
    HeatPump,
    ExpansionVessel,
    Collector,
    Radiator,
    UnderfloorHeating,
    SanitaryFixture,
    Drainage,
    Meter,
    Separator,
    HydraulicSeparator,
    MixingGroup,
    Other
}

public enum ConnectorKind
{
    Thread,
    Press,
    Solder,
    Weld,
    Compression,
    Flange,
    Socket,
    PushFit,
    Glue,
    SMLClamp,
    Other
}

/// <summary>
/// None marks a connector that cannot start a pipe run.
/// </summary>
public enum ConnectorRole
{
    None,
    Generic,
    ColdWater,
    HotWater,
    Circulation,
    HeatingSupply,
    HeatingReturn,
    MixedWater,
    Gas,
    Drainage,
    Condensate,
    PumpInlet,
    PumpOutlet,
    HeatExchangerSupply,
    HeatExchangerReturn
}

public enum ConnectorDomain
{
    Plumbing,
    Electrical
}

/// <summary>
/// Follows the wire kinds and adds None, the phases L1 to L3 and Cable, the same phase names that
/// ElectricalWireSegment.CableName carries as text.
/// </summary>
public enum ElectricalRole
{
    None,
    PhaseL,
    PhaseL1,
    PhaseL2,
    PhaseL3,
    NeutralN,
    ProtectiveEarthPE,
    Control,
    Signal,
    Bus,
    Cable
}

public enum EditorTool
{
    Select,
    Pan,
    Pipe,
    Wire,
    PlaceElement
}

/// <summary>
/// Built-in symbols that can be placed without a library material.
/// </summary>
public enum MepElementKind
{
    Boiler,
    Pump,
    Radiator,
    Valve,
    ExpansionTank
}

/// <summary>
/// What the pipe labels on the drawing show.
/// </summary>
public enum PipeSizeDisplayMode
{
    /// <summary>
    /// DN labels by nominal size, OutsideDiameter by the outside diameter in mm that PipeSizeSpec
    /// holds.
    /// </summary>
    DN,
    OutsideDiameter
}

public enum DrawingPdfPageSize
{
    A3,
    A2
}
