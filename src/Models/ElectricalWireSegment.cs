using System.Windows;

namespace Cyrera.Mep.Models;

/// <summary>
/// One straight wire run between two plan points; CableName carries a phase ("L1"…"L3") or "CABLE".
/// </summary>
public sealed record ElectricalWireSegment(Point Start, Point End, ElectricalWireKind Kind, double CrossSectionMm2, string CableName);
