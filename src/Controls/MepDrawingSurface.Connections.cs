/*
 * Handles editing of pipes, wires and placed library materials on the drawing surface: mouse
 * drags, arrow-key nudges, flow reversal, junction and boundary tests, and starting a new pipe or
 * wire from an existing endpoint or connector. Drags rebuild the selected segment from the copy
 * saved at drag start (_dragOriginalPipe/_dragOriginalWire) plus the offset from _dragStartWorld.
 * Because of this, successive mouse moves replace each other rather than adding up. Moving a pipe
 * or wire also moves neighbouring endpoints that lay within a tolerance of its old endpoints, so
 * joints stay attached. The quick-start methods copy settings from their source, switch Tool,
 * reset the selection fields, set the start and preview points, capture the mouse and redraw.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cyrera.Mep.Models;

namespace Cyrera.Mep.Controls;

public sealed partial class MepDrawingSurface : FrameworkElement
{
    /// <summary>
    /// Rebuilds the selected pipe from the drag-start snapshot on every call, so the result depends
    /// only on the current cursor position. It returns unchanged when the index is out of range or
    /// there is no snapshot. A _dragMode other than the three handled cases leaves the pipe as it
    /// is.
    /// </summary>
    private void UpdateSelectedPipeDrag(Point world)
    {
        if (_selectedPipeIndex < 0 || _selectedPipeIndex >= _pipes.Count || _dragOriginalPipe is null)
        {
            return;
        }

        var original = _dragOriginalPipe;

        switch (_dragMode)
        {
            // Moving one endpoint keeps the other at its snapshot value, so the pipe stretches or
            // rotates around the fixed end.
            case DragMode.MoveStart:
                _pipes[_selectedPipeIndex] = original with
                {
                    Start = SnapSmart(world)
                };
                break;

            case DragMode.MoveEnd:
                _pipes[_selectedPipeIndex] = original with
                {
                    End = SnapSmart(world)
                };
                break;

            case DragMode.MovePipe:
                // This offset is measured from the point where the drag began, not from the
                // previous mouse event.
                var delta = world - _dragStartWorld;

                var movedStart = original.Start + delta;
                var movedEnd = original.End + delta;

                // Only the start point is snapped, and the same correction is added to both ends,
                // so the pipe keeps its length and direction. For example, if Snap turns a moved
                // start of (23,47) into (20,50), the correction (-3,3) also shifts the end by
                // (-3,3).
                if (SnapToGrid)
                {
                    var snapCorrection = Snap(movedStart) - movedStart;
                    movedStart += snapCorrection;
                    movedEnd += snapCorrection;
                }

                // actualDelta is the cursor delta plus any snap correction, so the two endpoints
                // below equal movedStart and movedEnd.
                var actualDelta = movedStart - original.Start;

                _pipes[_selectedPipeIndex] = original with
                {
                    Start = original.Start + actualDelta,
                    End = original.End + actualDelta
                };
                break;
        }
    }

    /// <summary>
    /// Moves the whole wire only across its own direction, and rounds each axis of the move to a
    /// multiple of 5 world units. For a horizontal wire the perpendicular is (0,1). A cursor delta
    /// of (12,13) therefore projects to (0,13), and 13/5 = 2.6 rounds to 3, giving (0,15).
    /// </summary>
    private void UpdateSelectedWireDrag(Point world)
    {
        if (_selectedWireIndex < 0 || _selectedWireIndex >= _wires.Count || _dragOriginalWire is null)
        {
            return;
        }

        var original = _dragOriginalWire;
        var delta = world - _dragStartWorld;

        var projectedDelta = ProjectWireMovePerpendicular(original, delta);

        projectedDelta = new Vector(
            Math.Round(projectedDelta.X / 5.0) * 5.0,
            Math.Round(projectedDelta.Y / 5.0) * 5.0);

        // Neighbours are searched around the wire's position from the previous drag step, not the
        // snapshot, because that is where their endpoints were last moved to.
        var oldWire = _wires[_selectedWireIndex];

        var updated = original with
        {
            Start = original.Start + projectedDelta,
            End = original.End + projectedDelta
        };

        // Neighbour endpoints are matched against the old coordinates. The moved wire's own index
        // is skipped inside, and then its entry is replaced.
        UpdateConnectedWireEndpoints(oldWire.Start, oldWire.End, updated.Start, updated.End, _selectedWireIndex);

        _wires[_selectedWireIndex] = updated;
    }

    /// <summary>
    /// Maps an arrow key to a unit step. Up is negative Y because screen Y grows downward. Any
    /// other key gives a zero vector, which the callers treat as a no-op through their length
    /// check.
    /// </summary>
    private static Vector GetArrowDelta(Key key, double step)
    {
        return key switch
        {
            Key.Left => new Vector(-step, 0),
            Key.Right => new Vector(step, 0),
            Key.Up => new Vector(0, -step),
            Key.Down => new Vector(0, step),
            _ => new Vector(0, 0)
        };
    }

    /// <summary>
    /// Translates both ends of the selected pipe, then drags connected pipe endpoints along with
    /// it. Neighbours are found by comparing their ends with the pipe's old start and old end.
    /// </summary>
    private void NudgeSelectedPipe(Key key, double step)
    {
        if (_selectedPipeIndex < 0 || _selectedPipeIndex >= _pipes.Count)
        {
            return;
        }

        var delta = GetArrowDelta(key, step);

        if (delta.Length < 0.001)
        {
            return;
        }

        var movedPipeIndex = _selectedPipeIndex;

        var pipe = _pipes[movedPipeIndex];

        var oldStart = pipe.Start;
        var oldEnd = pipe.End;

        var newStart = oldStart + delta;
        var newEnd = oldEnd + delta;

        _pipes[movedPipeIndex] = pipe with
        {
            Start = newStart,
            End = newEnd
        };

        // The tolerance is 3 screen pixels converted to world units, but never below 1.5. At zoom
        // 1 it is 3; at zoom 4 it would be 0.75, so it is clamped to 1.5.
        var connectionTolerance = Math.Max(3.0 / _zoom, 1.5);
        // The set is seeded with the moved pipe and passed to the helper. The second pass skips
        // every index found in it, so a pipe listed there is not moved again at the end joint.
        var updated = new HashSet<int> { movedPipeIndex };

        // The first pass handles pipes touching the old start. Either of their endpoints may be
        // the one that matches.
        for (var i = 0; i < _pipes.Count; i++)
        {
            if (i == movedPipeIndex)
            {
                continue;
            }

            var other = _pipes[i];

            if (Distance(other.Start, oldStart) <= connectionTolerance || Distance(other.End, oldStart) <= connectionTolerance)
            {
                MovePipeEndpointOrthogonally(i, oldStart, newStart, connectionTolerance, updated);
            }
        }

        // The second pass handles pipes touching the old end, using the same tolerance.
        for (var i = 0; i < _pipes.Count; i++)
        {
            if (i == movedPipeIndex || updated.Contains(i))
            {
                continue;
            }

            var other = _pipes[i];

            if (Distance(other.Start, oldEnd) <= connectionTolerance || Distance(other.End, oldEnd) <= connectionTolerance)
            {
                MovePipeEndpointOrthogonally(i, oldEnd, newEnd, connectionTolerance, updated);
            }
        }
    }

    /// <summary>
    /// Moves a placed library material by one arrow step and carries attached endpoints with it.
    /// </summary>
    private void NudgeSelectedLibraryMaterial(Key key, double step)
    {
        if (_selectedLibraryMaterialIndex < 0 || _selectedLibraryMaterialIndex >= _libraryMaterials.Count)
        {
            return;
        }

        var delta = GetArrowDelta(key, step);

        if (delta.Length < 0.001)
        {
            return;
        }

        var placed = _libraryMaterials[_selectedLibraryMaterialIndex];
        var newPosition = placed.Position + delta;

        // Called while placed.Position still holds the old value. This order lets the helper
        // compare the old and the new position.
        MoveConnectedEndpointsWithLibraryMaterial(placed, newPosition);

        placed.Position = newPosition;
    }

    /// <summary>
    /// Unlike GetArrowDelta's callers, the move is projected onto the wire's normal, so a key along
    /// the wire does nothing. For a horizontal wire, Right gives (step,0)·(0,1) = 0, and the method
    /// returns early. No 5-unit rounding is applied here, unlike in dragging.
    /// </summary>
    private void NudgeSelectedWire(Key key, double step)
    {
        if (_selectedWireIndex < 0 || _selectedWireIndex >= _wires.Count)
        {
            return;
        }

        var wire = _wires[_selectedWireIndex];

        var requestedDelta = key switch
        {
            Key.Left => new Vector(-step, 0),
            Key.Right => new Vector(step, 0),
            Key.Up => new Vector(0, -step),
            Key.Down => new Vector(0, step),
            _ => new Vector(0, 0)
        };

        var delta = ProjectWireMovePerpendicular(wire, requestedDelta);

        if (delta.Length < 0.001)
        {
            return;
        }

        var updated = wire with
        {
            Start = wire.Start + delta,
            End = wire.End + delta
        };

        UpdateConnectedWireEndpoints(wire.Start, wire.End, updated.Start, updated.End, _selectedWireIndex);

        _wires[_selectedWireIndex] = updated;
    }

    /// <summary>
    /// Returns the component of requested that is perpendicular to the wire, using the dot product
    /// with the unit normal (Vector.Multiply on two vectors is the dot product). A wire shorter
    /// than 0.001 has no usable direction, so the request is returned unchanged.
    /// </summary>
    private static Vector ProjectWireMovePerpendicular(ElectricalWireSegment wire, Vector requested)
    {
        var wireDir = wire.End - wire.Start;

        if (wireDir.Length < 0.001)
        {
            return requested;
        }

        wireDir.Normalize();

        var perpendicular = new Vector(-wireDir.Y, wireDir.X);

        var scalar = Vector.Multiply(requested, perpendicular);

        return perpendicular * scalar;
    }

    /// <summary>
    /// Reattaches other wires whose endpoints sat on the moved wire's old endpoints. The fixed
    /// tolerance of 1.0 world unit does not scale with zoom.
    /// </summary>
    private void UpdateConnectedWireEndpoints(
        Point oldStart,
        Point oldEnd,
        Point newStart,
        Point newEnd,
        int movedWireIndex)
    {
        const double connectionTolerance = 1.0;

        for (var i = 0; i < _wires.Count; i++)
        {
            if (i == movedWireIndex)
            {
                continue;
            }

            var wire = _wires[i];

            var start = wire.Start;
            var end = wire.End;

            var changed = false;

            // Each endpoint is tested against the old start before the old end. If a point is
            // within tolerance of both, it follows the new start. Both ends of one neighbour can
            // change when it touched both old endpoints.
            if (Distance(start, oldStart) <= connectionTolerance)
            {
                start = newStart;
                changed = true;
            }
            else if (Distance(start, oldEnd) <= connectionTolerance)
            {
                start = newEnd;
                changed = true;
            }

            if (Distance(end, oldStart) <= connectionTolerance)
            {
                end = newStart;
                changed = true;
            }
            else if (Distance(end, oldEnd) <= connectionTolerance)
            {
                end = newEnd;
                changed = true;
            }

            if (changed)
            {
                _wires[i] = wire with
                {
                    Start = start,
                    End = end
                };
            }
        }
    }

    /// <summary>
    /// Reverses a pipe by swapping Start and End, which is how direction is held in the segment.
    /// RebuildAutomaticFittings is then called so fittings are recomputed against the swapped pipe.
    /// </summary>
    private void ReverseSelectedPipeFlow(int pipeIndex)
    {
        if (pipeIndex < 0 || pipeIndex >= _pipes.Count)
        {
            return;
        }

        var pipe = _pipes[pipeIndex];

        _pipes[pipeIndex] = pipe with
        {
            Start = pipe.End,
            End = pipe.Start
        };

        RebuildAutomaticFittings();
    }

    /// <summary>
    /// Finds where two pipes meet, trying three cases in order and taking the first match, not the
    /// closest. First, two endpoints within tolerance give their midpoint: a end (100,0) and b
    /// start (101,0) with tolerance 2 give (100.5,0). Second, an endpoint of a lying on b gives its
    /// projection onto b. Third, an endpoint of b lying on a gives its projection onto a.
    /// </summary>
    private static bool TryGetPipeJunction(PipeSegment a, PipeSegment b, double tolerance, out Point junction)
    {
        var aPoints = new[] { a.Start, a.End };
        var bPoints = new[] { b.Start, b.End };

        foreach (var ap in aPoints)
        {
            foreach (var bp in bPoints)
            {
                if (Distance(ap, bp) <= tolerance)
                {
                    junction = new Point((ap.X + bp.X) / 2.0, (ap.Y + bp.Y) / 2.0);
                    return true;
                }
            }
        }

        foreach (var ap in aPoints)
        {
            var projected = ProjectPointToSegment(ap, b.Start, b.End);

            if (Distance(ap, projected) <= tolerance)
            {
                junction = projected;
                return true;
            }
        }

        foreach (var bp in bPoints)
        {
            var projected = ProjectPointToSegment(bp, a.Start, a.End);

            if (Distance(bp, projected) <= tolerance)
            {
                junction = projected;
                return true;
            }
        }

        junction = default;
        return false;
    }

    /// <summary>
    /// True when the point is within 12 screen pixels of any element connection point or any
    /// library-material connector.
    /// </summary>
    private bool IsFlowBoundary(Point junction)
    {
        var tolerance = 12.0 / _zoom;

        foreach (var element in _elements)
        {
            foreach (var connector in element.GetConnectionPoints())
            {
                // Element connectors are stored relative to the element. They are rotated by the
                // element's rotation and then offset by its position.
                var rotated = RotatePoint(connector.LocalPosition, element.Rotation);
                var world = element.Position + (Vector)rotated;

                if (Distance(junction, world) <= tolerance)
                {
                    return true;
                }
            }
        }

        foreach (var placed in _libraryMaterials)
        {
            foreach (var connector in placed.Material.Connectors)
            {
                var world = GetLibraryConnectorWorldPosition(placed, connector);

                if (Distance(junction, world) <= tolerance)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Connector X and Y are fractions of the material's width and height, measured from the
    /// top-left of a box centred on Position. With Width 40 and X 0.25, x = -20 + 10 = -10. MirrorX
    /// flips x to 10 before rotation, and Y is never mirrored.
    /// </summary>
    private static Point GetLibraryConnectorWorldPosition(
        PlacedLibraryMaterial placed,
        MaterialConnector connector)
    {
        var x = -placed.Width / 2.0 + connector.X * placed.Width;

        if (placed.MirrorX)
        {
            x = -x;
        }

        var y = -placed.Height / 2.0 + connector.Y * placed.Height;

        var rotated = RotatePoint(new Point(x, y), placed.Rotation);

        return placed.Position + (Vector)rotated;
    }

    /// <summary>
    /// Starts a new pipe from the nearest pipe endpoint within 13 screen pixels. Because the
    /// comparison is &lt;=, later pipes win ties. The source pipe's system, size, material and
    /// animation become the current settings, and that pipe stays selected while the new pipe
    /// starts at the endpoint.
    /// </summary>
    private bool TryQuickStartFromPipeEndpoint(Point world)
    {
        var maxDistance = 13.0 / _zoom;

        var bestIndex = -1;
        var bestEndpoint = default(Point);
        var bestDistance = maxDistance;

        for (var i = 0; i < _pipes.Count; i++)
        {
            var pipe = _pipes[i];

            foreach (var endpoint in new[] { pipe.Start, pipe.End })
            {
                var d = Distance(world, endpoint);

                if (d <= bestDistance)
                {
                    bestDistance = d;
                    bestIndex = i;
                    bestEndpoint = endpoint;
                }
            }
        }

        if (bestIndex < 0)
        {
            return false;
        }

        var sourcePipe = _pipes[bestIndex];

        SystemKind = sourcePipe.SystemKind;
        SelectedPipeSize = sourcePipe.Size;
        Material = sourcePipe.Material;
        AnimateFlow = sourcePipe.AnimateFlow;
        PipeQuickPicked?.Invoke(sourcePipe);

        Tool = EditorTool.Pipe;

        _selectedPipeIndex = bestIndex;
        _selectedWireIndex = -1;
        _selectedElementIndex = -1;
        _selectedLibraryMaterialIndex = -1;

        _wireStartWorld = null;
        _wirePreviewWorld = null;

        _pipeStartWorld = bestEndpoint;
        _pipePreviewWorld = bestEndpoint;

        // Capturing the mouse keeps move and release events coming to this surface while the new
        // segment is being drawn.
        CaptureMouse();
        Cursor = Cursors.Cross;

        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Starts a pipe from the nearest plumbing connector within 16 screen pixels, skipping
    /// electrical connectors and the None role. The strict &lt; keeps the earlier connector on
    /// ties. Only SystemKind is set, so size and material stay as they were.
    /// </summary>
    private bool TryQuickStartFromPlumbingConnector(Point world)
    {
        var maxDistance = 16.0 / _zoom;

        MaterialConnector? bestConnector = null;
        var bestPoint = default(Point);
        var bestDistance = maxDistance;

        foreach (var placed in _libraryMaterials)
        {
            foreach (var connector in placed.Material.Connectors)
            {
                if (IsElectricalConnector(connector) || connector.Role == ConnectorRole.None)
                {
                    continue;
                }

                var p = GetLibraryConnectorWorldPosition(placed, connector);
                var d = Distance(world, p);

                if (d < bestDistance)
                {
                    bestDistance = d;
                    bestConnector = connector;
                    bestPoint = p;
                }
            }
        }

        if (bestConnector is null)
        {
            return false;
        }

        // Pump inlets map to heating return and pump outlets to heating supply, and heat-exchanger
        // connectors follow the same pattern. The nearest connector is chosen before this mapping,
        // so an unmapped nearest role makes the method return false even if another connector
        // could map.
        var system = bestConnector.Role switch
        {
            ConnectorRole.ColdWater => (MepSystemKind?)MepSystemKind.ColdWater,
            ConnectorRole.HotWater => MepSystemKind.HotWater,
            ConnectorRole.Circulation => MepSystemKind.Circulation,

            ConnectorRole.HeatingSupply => MepSystemKind.HeatingSupply,
            ConnectorRole.HeatingReturn => MepSystemKind.HeatingReturn,

            ConnectorRole.MixedWater => MepSystemKind.MixedWater,
            ConnectorRole.Gas => MepSystemKind.Gas,
            ConnectorRole.Drainage => MepSystemKind.Drainage,

            ConnectorRole.PumpInlet => MepSystemKind.HeatingReturn,
            ConnectorRole.PumpOutlet => MepSystemKind.HeatingSupply,

            ConnectorRole.HeatExchangerSupply => MepSystemKind.HeatingSupply,
            ConnectorRole.HeatExchangerReturn => MepSystemKind.HeatingReturn,

            _ => null
        };

        if (!system.HasValue)
        {
            return false;
        }

        SystemKind = system.Value;
        PlumbingConnectorQuickPicked?.Invoke(bestConnector.Role);

        Tool = EditorTool.Pipe;

        _selectedPipeIndex = -1;
        _selectedWireIndex = -1;
        _selectedElementIndex = -1;
        _selectedLibraryMaterialIndex = -1;

        _wireStartWorld = null;
        _wirePreviewWorld = null;

        _pipeStartWorld = bestPoint;
        _pipePreviewWorld = bestPoint;

        CaptureMouse();
        Cursor = Cursors.Cross;

        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Starts a wire from the nearest free wire endpoint within 13 screen pixels. Endpoints shared
    /// with another wire or with an electrical material connector are skipped. Kind, cross-section
    /// and cable name are copied, with a null name becoming an empty string.
    /// </summary>
    private bool TryQuickStartFromWireEndpoint(Point world)
    {
        var maxDistance = 13.0 / _zoom;

        var bestIndex = -1;
        var bestEndpoint = default(Point);
        var bestDistance = maxDistance;

        for (var i = 0; i < _wires.Count; i++)
        {
            var wire = _wires[i];

            foreach (var endpoint in new[] { wire.Start, wire.End })
            {
                if (!IsFreeWireEndpoint(endpoint, i))
                {
                    continue;
                }

                var d = Distance(world, endpoint);

                if (d <= bestDistance)
                {
                    bestDistance = d;
                    bestIndex = i;
                    bestEndpoint = endpoint;
                }
            }
        }

        if (bestIndex < 0)
        {
            return false;
        }

        var sourceWire = _wires[bestIndex];

        WireKind = sourceWire.Kind;
        WireCrossSectionMm2 = sourceWire.CrossSectionMm2;
        WireCableName = sourceWire.CableName ?? "";
        WireQuickPicked?.Invoke(sourceWire);

        Tool = EditorTool.Wire;

        _selectedPipeIndex = -1;
        _selectedWireIndex = bestIndex;
        _selectedElementIndex = -1;
        _selectedLibraryMaterialIndex = -1;

        _wireStartWorld = bestEndpoint;
        _wirePreviewWorld = bestEndpoint;

        CaptureMouse();
        Cursor = Cursors.Cross;

        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// An endpoint is free when no electrical material connection point and no endpoint of another
    /// wire lies within max(2 screen pixels, 1.2) world units of it. The owner wire is skipped, so
    /// its own endpoints never make a point busy.
    /// </summary>
    private bool IsFreeWireEndpoint(Point point, int ownerWireIndex)
    {
        var tolerance = Math.Max(2.0 / _zoom, 1.2);

        if (IsElectricalMaterialConnectionPoint(point, tolerance))
        {
            return false;
        }

        for (var i = 0; i < _wires.Count; i++)
        {
            if (i == ownerWireIndex)
            {
                continue;
            }

            var other = _wires[i];

            if (Distance(other.Start, point) <= tolerance ||
                Distance(other.End, point) <= tolerance)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Starts a wire from the nearest electrical connector of any role within 16 screen pixels. The
    /// whole selection is cleared, and the wire begins exactly at the connector point.
    /// </summary>
    private bool TryQuickStartFromElectricalConnector(Point world)
    {
        const double maxDistancePixels = 16.0;

        PlacedLibraryMaterial? bestPlaced = null;
        MaterialConnector? bestConnector = null;
        var bestPoint = default(Point);
        var bestDistance = maxDistancePixels / _zoom;

        foreach (var placed in _libraryMaterials)
        {
            foreach (var connector in placed.Material.Connectors)
            {
                if (!IsElectricalConnector(connector))
                {
                    continue;
                }

                var point = GetLibraryConnectorWorldPosition(placed, connector);
                var distance = Distance(world, point);

                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    bestPlaced = placed;
                    bestConnector = connector;
                    bestPoint = point;
                }
            }
        }

        if (bestPlaced is null || bestConnector is null)
        {
            return false;
        }

        // The phases L1, L2, L3 and a generic Cable all map to PhaseL. They are told apart only by
        // the cable name set below, which the compatibility checks read later. A role with no
        // mapping, such as None, returns false.
        var kind = bestConnector.ElectricalRole switch
        {
            ElectricalRole.PhaseL => (ElectricalWireKind?)ElectricalWireKind.PhaseL,
            ElectricalRole.PhaseL1 => ElectricalWireKind.PhaseL,
            ElectricalRole.PhaseL2 => ElectricalWireKind.PhaseL,
            ElectricalRole.PhaseL3 => ElectricalWireKind.PhaseL,
            ElectricalRole.NeutralN => ElectricalWireKind.NeutralN,
            ElectricalRole.ProtectiveEarthPE => ElectricalWireKind.ProtectiveEarthPE,
            ElectricalRole.Control => ElectricalWireKind.Control,
            ElectricalRole.Signal => ElectricalWireKind.Signal,
            ElectricalRole.Bus => ElectricalWireKind.Bus,
            ElectricalRole.Cable => ElectricalWireKind.PhaseL, // przewód bez określonej fazy
            _ => null
        };

        if (!kind.HasValue)
        {
            return false;
        }

        WireKind = kind.Value;
        // Other roles get an empty name, so later compatibility checks fall back to comparing
        // WireKind.
        WireCableName = bestConnector.ElectricalRole switch
        {
            ElectricalRole.PhaseL1 => "L1",
            ElectricalRole.PhaseL2 => "L2",
            ElectricalRole.PhaseL3 => "L3",
            ElectricalRole.Cable  => "CABLE",
            _ => ""
        };
        ElectricalConnectorQuickPicked?.Invoke(bestConnector.ElectricalRole);

        Tool = EditorTool.Wire;

        _selectedPipeIndex = -1;
        _selectedWireIndex = -1;
        _selectedElementIndex = -1;
        _selectedLibraryMaterialIndex = -1;

        _wireStartWorld = bestPoint;
        _wirePreviewWorld = bestPoint;

        CaptureMouse();
        Cursor = Cursors.Cross;

        InvalidateVisual();
        return true;
    }
    /// <summary>
    /// Decides whether the wire being drawn may end on a connector. A non-electrical connector
    /// never matches, and role None accepts any wire. A name that IsGenericCable accepts matches
    /// only Cable, and names L1, L2 or L3 (in any letter case) need that exact phase. Otherwise
    /// WireKind is mapped to a role: PhaseL with an empty name matches PhaseL but not PhaseL1.
    /// </summary>
    private bool IsCurrentWireCompatibleWithConnector(MaterialConnector connector)
    {
        if (!IsElectricalConnector(connector))
        {
            return false;
        }

        if (connector.ElectricalRole == ElectricalRole.None)
        {
            return true;
        }

        var cable = WireCableName?.Trim() ?? "";

        if (IsGenericCable(cable))
        {
            return connector.ElectricalRole == ElectricalRole.Cable;
        }

        if (string.Equals(cable, "L1", StringComparison.OrdinalIgnoreCase))
        {
            return connector.ElectricalRole == ElectricalRole.PhaseL1;
        }

        if (string.Equals(cable, "L2", StringComparison.OrdinalIgnoreCase))
        {
            return connector.ElectricalRole == ElectricalRole.PhaseL2;
        }

        if (string.Equals(cable, "L3", StringComparison.OrdinalIgnoreCase))
        {
            return connector.ElectricalRole == ElectricalRole.PhaseL3;
        }

        var expectedRole = WireKind switch
        {
            ElectricalWireKind.PhaseL => ElectricalRole.PhaseL,
            ElectricalWireKind.NeutralN => ElectricalRole.NeutralN,
            ElectricalWireKind.ProtectiveEarthPE => ElectricalRole.ProtectiveEarthPE,
            ElectricalWireKind.Control => ElectricalRole.Control,
            ElectricalWireKind.Signal => ElectricalRole.Signal,
            ElectricalWireKind.Bus => ElectricalRole.Bus,
            _ => ElectricalRole.None
        };

        return connector.ElectricalRole == expectedRole;
    }

    /// <summary>
    /// Uses two passes. The first looks for compatible connectors within max(tolerance, 30 screen
    /// pixels). If none is found, the second takes any electrical connector within 18 screen
    /// pixels, ignoring tolerance. At zoom 2 these radii are 15 and 9 world units. The outputs are
    /// reset first, so a false result leaves them null or default.
    /// </summary>
    private bool TryGetNearestElectricalConnector(
        Point world,
        double tolerance,
        out PlacedLibraryMaterial? placedResult,
        out MaterialConnector? connectorResult,
        out Point connectorPoint)
    {
        placedResult = null;
        connectorResult = null;
        connectorPoint = default;

        // Najpierw szukamy zgodnego końcówki, dlatego tolerancja jest większa.
        var compatibleTolerance = Math.Max(tolerance, 30.0 / _zoom);
        var bestCompatibleDistance = compatibleTolerance;

        foreach (var placed in _libraryMaterials)
        {
            foreach (var connector in placed.Material.Connectors)
            {
                if (!IsCurrentWireCompatibleWithConnector(connector))
                {
                    continue;
                }

                var connectorWorld = GetLibraryConnectorWorldPosition(placed, connector);
                var distance = Distance(world, connectorWorld);

                if (distance <= bestCompatibleDistance)
                {
                    bestCompatibleDistance = distance;
                    placedResult = placed;
                    connectorResult = connector;
                    connectorPoint = connectorWorld;
                }
            }
        }

        if (placedResult is not null && connectorResult is not null)
        {
            return true;
        }

        // Fallback: jeżeli kursor jest przy końcówce, nawet gdy strona biblioteki ma ustawiony zły kabel,
        // nadal wykrywamy połączenie.
        var fallbackTolerance = 18.0 / _zoom;
        var bestFallbackDistance = fallbackTolerance;

        foreach (var placed in _libraryMaterials)
        {
            foreach (var connector in placed.Material.Connectors)
            {
                if (!IsElectricalConnector(connector))
                {
                    continue;
                }

                var connectorWorld = GetLibraryConnectorWorldPosition(placed, connector);
                var distance = Distance(world, connectorWorld);

                if (distance <= bestFallbackDistance)
                {
                    bestFallbackDistance = distance;
                    placedResult = placed;
                    connectorResult = connector;
                    connectorPoint = connectorWorld;
                }
            }
        }

        return placedResult is not null && connectorResult is not null;
    }
    /// <summary>
    /// Picks the end point of the wire being drawn. If a connector is found, the end is
    /// direction-snapped from start. When that moves it off the connector, the library material
    /// itself is shifted by the difference so its connector lands on the wire end, which changes
    /// the model during preview. Without a connector, wire points are tried even when
    /// SnapToConnections is off, and then the raw cursor is direction-snapped.
    /// </summary>
    private Point GetSmartWireTarget(Point start, Point world)
    {
        if (SnapToConnections &&
            TryGetNearestElectricalConnector(
                world,
                30.0 / _zoom,
                out var placed,
                out var connector,
                out var connectorPoint) &&
            placed is not null &&
            connector is not null)
        {
            var directedEnd = SnapWireDirection(start, connectorPoint);

            var delta = directedEnd - connectorPoint;

            if (delta.Length > 0.001)
            {
                var newPosition = placed.Position + delta;

                // Attached endpoints are moved while placed.Position still holds its old value,
                // and Position is updated afterwards.
                MoveConnectedEndpointsWithLibraryMaterial(placed, newPosition);
                placed.Position = newPosition;

                RequestInteractiveRedraw();
            }

            return directedEnd;
        }

        if (TryGetNearestWirePoint(world, 28.0 / _zoom, out var nearestWirePoint))
        {
            return nearestWirePoint;
        }

        return SnapWireDirection(start, world);
    }

    /// <summary>
    /// A generic cable on either side matches only when both are generic. Otherwise, if either name
    /// is non-blank, the names must be equal ignoring case, so "L1" against "" fails. Two blank
    /// names compare WireKind.
    /// </summary>
    private bool IsCurrentWireCompatibleWithSegment(ElectricalWireSegment existing)
    {
        var currentCable = WireCableName?.Trim() ?? "";
        var existingCable = existing.CableName?.Trim() ?? "";

        var currentGeneric = IsGenericCable(currentCable);
        var existingGeneric = IsGenericCable(existingCable);

        if (currentGeneric || existingGeneric)
        {
            return currentGeneric == existingGeneric;
        }

        if (!string.IsNullOrWhiteSpace(currentCable) || !string.IsNullOrWhiteSpace(existingCable))
        {
            return string.Equals(currentCable, existingCable, StringComparison.OrdinalIgnoreCase);
        }

        return existing.Kind == WireKind;
    }
    /// <summary>
    /// Searches four tiers, and each tier returns as soon as it finds anything, so an endpoint
    /// beats a closer point on a wire body. Within a tier the closest candidate wins, and with
    /// &lt;= the later one wins ties. At zoom 1 with tolerance 28, the radii are 28, 14, 28 and 10.
    /// </summary>
    private bool TryGetNearestWirePoint(Point world, double tolerance, out Point nearest)
    {
        nearest = default;

        const double endpointTolerancePx = 28.0;

        var bestDistance = Math.Max(tolerance, endpointTolerancePx / _zoom);
        var found = false;

        // 1. Najwyższy priorytet: końcówki kompatybilnych przewodów.
        foreach (var wire in _wires)
        {
            if (!IsCurrentWireCompatibleWithSegment(wire))
            {
                continue;
            }

            var candidates = new[]
            {
                wire.Start,
                wire.End
            };

            foreach (var candidate in candidates)
            {
                var distance = Distance(world, candidate);

                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    nearest = candidate;
                    found = true;
                }
            }
        }

        if (found)
        {
            return true;
        }

        // 2. Drugi priorytet: końcówki przewodów niezależnie od nazwy.
        // To pomaga, gdy rysujesz przewód z elementu bez nazwy n/CABLE/L1/L2/L3.
        bestDistance = 14.0 / _zoom;

        foreach (var wire in _wires)
        {
            var candidates = new[]
            {
                wire.Start,
                wire.End
            };

            foreach (var candidate in candidates)
            {
                var distance = Distance(world, candidate);

                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    nearest = candidate;
                    found = true;
                }
            }
        }

        if (found)
        {
            return true;
        }

        // 3. Trzeci priorytet: wejście w kompatybilny przewód.
        bestDistance = Math.Max(tolerance, 22.0 / _zoom);

        foreach (var wire in _wires)
        {
            if (!IsCurrentWireCompatibleWithSegment(wire))
            {
                continue;
            }

            var projected = ProjectPointToSegment(world, wire.Start, wire.End);
            var distance = Distance(world, projected);

            if (distance <= bestDistance)
            {
                bestDistance = distance;
                nearest = projected;
                found = true;
            }
        }

        if (found)
        {
            return true;
        }

        // 4. Ostatni fallback: wejście w dowolny przewód.
        bestDistance = 10.0 / _zoom;

        foreach (var wire in _wires)
        {
            var projected = ProjectPointToSegment(world, wire.Start, wire.End);
            var distance = Distance(world, projected);

            if (distance <= bestDistance)
            {
                bestDistance = distance;
                nearest = projected;
                found = true;
            }
        }

        return found;
    }
}
