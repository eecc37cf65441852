using System.Windows;
using Cyrera.Mep.Models;

namespace Cyrera.Mep.Controls;

public sealed partial class MepDrawingSurface : FrameworkElement
{
    /// <summary>
    /// The reach of a pipe connection snap in screen pixels; it is divided by the zoom so the
    /// cursor feels the same pull at any scale.
    /// </summary>
    private const double PipeConnectionSnapPixels = 12.0;

    /// <summary>
    /// A run whose ends differ by less than this on one axis counts as horizontal or vertical, so
    /// joins found within the junction tolerance do not break the straight-run rules.
    /// </summary>
    private const double AxisAlignmentTolerance = 0.5;

    /// <summary>
    /// Inverse of the render transform, which draws a world point p at p * zoom + pan.
    /// </summary>
    private Point ScreenToWorld(Point screen)
    {
        return new Point((screen.X - _pan.X) / _zoom, (screen.Y - _pan.Y) / _zoom);
    }

    private static double Distance(Point a, Point b)
    {
        return (a - b).Length;
    }

    /// <summary>
    /// Rotates about the origin in the same sense as a WPF RotateTransform, so connector
    /// positions agree with the rotated images on screen (positive angles turn clockwise because
    /// the y axis points down).
    /// </summary>
    private static Point RotatePoint(Point point, double degrees)
    {
        var radians = degrees * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        return new Point(point.X * cos - point.Y * sin, point.X * sin + point.Y * cos);
    }

    /// <summary>
    /// The result is clamped to the segment, so a point beyond an end projects onto that end; a
    /// zero-length segment gives its start.
    /// </summary>
    private static Point ProjectPointToSegment(Point p, Point a, Point b)
    {
        var ab = b - a;
        var lengthSquared = ab.LengthSquared;
        if (lengthSquared < 1e-12)
        {
            return a;
        }

        var t = Math.Clamp(Vector.Multiply(p - a, ab) / lengthSquared, 0.0, 1.0);
        return a + ab * t;
    }

    private double SnapCoordinate(double value)
    {
        return SnapToGrid && GridSize > 0 ? Math.Round(value / GridSize) * GridSize : value;
    }

    private Point Snap(Point point)
    {
        return new Point(SnapCoordinate(point.X), SnapCoordinate(point.Y));
    }

    /// <summary>
    /// Connections win over the grid, so a run started or ended near a pipe end or a connector
    /// joins it exactly instead of landing on the nearest grid node.
    /// </summary>
    private Point SnapSmart(Point world)
    {
        if (SnapToConnections && TryGetNearestPipeConnection(world, out var connection))
        {
            return connection;
        }

        return Snap(world);
    }

    /// <summary>
    /// Candidates are pipe ends, plumbing connectors of library materials and connection points
    /// of built-in elements. The pipe whose end is being dragged is left out; otherwise the
    /// dragged end would keep snapping back to where it was on the previous frame.
    /// </summary>
    private bool TryGetNearestPipeConnection(Point world, out Point nearest)
    {
        var best = default(Point);
        var bestDistance = PipeConnectionSnapPixels / _zoom;
        var found = false;

        void Consider(Point candidate)
        {
            var distance = Distance(world, candidate);
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = candidate;
                found = true;
            }
        }

        var draggedPipeIndex = _dragMode is DragMode.MoveStart or DragMode.MoveEnd or DragMode.MovePipe
            ? _selectedPipeIndex
            : -1;

        for (var i = 0; i < _pipes.Count; i++)
        {
            if (i == draggedPipeIndex)
            {
                continue;
            }

            Consider(_pipes[i].Start);
            Consider(_pipes[i].End);
        }

        foreach (var placed in _libraryMaterials)
        {
            foreach (var connector in placed.Material.Connectors)
            {
                if (!IsElectricalConnector(connector))
                {
                    Consider(GetLibraryConnectorWorldPosition(placed, connector));
                }
            }
        }

        foreach (var element in _elements)
        {
            foreach (var connection in element.GetConnectionPoints())
            {
                Consider(element.Position + (Vector)RotatePoint(connection.LocalPosition, element.Rotation));
            }
        }

        nearest = best;
        return found;
    }

    /// <summary>
    /// Without a nearby connection the run is held to the nearest of the eight 45-degree
    /// directions from the start. On a diagonal both legs get the same grid-rounded length, so the
    /// angle stays exactly 45 degrees even when the start is off the grid.
    /// </summary>
    private Point GetSmartPipeTarget(Point start, Point world)
    {
        if (SnapToConnections && TryGetNearestPipeConnection(world, out var connection))
        {
            return connection;
        }

        var delta = world - start;
        if (delta.Length < 1e-9)
        {
            return Snap(world);
        }

        var angle = Math.Atan2(delta.Y, delta.X) * 180.0 / Math.PI;
        var octant = (int)Math.Round(angle / 45.0);
        // Octants are counted from +X; -4 and 4 are the same direction (pointing left).
        octant = ((octant % 8) + 8) % 8;

        switch (octant)
        {
            case 0:
            case 4:
                return new Point(SnapCoordinate(world.X), start.Y);
            case 2:
            case 6:
                return new Point(start.X, SnapCoordinate(world.Y));
            default:
                var directionX = octant is 1 or 7 ? 1.0 : -1.0;
                var directionY = octant is 1 or 3 ? 1.0 : -1.0;
                // The cursor is projected onto the diagonal; the leg is how far that lies along
                // each axis.
                var leg = (delta.X * directionX + delta.Y * directionY) / 2.0;
                leg = Math.Max(0, SnapCoordinate(leg));
                return new Point(start.X + directionX * leg, start.Y + directionY * leg);
        }
    }

    /// <summary>
    /// The first click of a wire looks for a connector first and then for a wire to join, using
    /// the same reaches as GetSmartWireTarget so the start and the end of a wire feel alike.
    /// </summary>
    private Point SnapElectricalPoint(Point world)
    {
        if (SnapToConnections)
        {
            if (TryGetNearestElectricalConnector(world, 30.0 / _zoom, out var placed, out var connector, out var connectorPoint)
                && placed is not null
                && connector is not null)
            {
                return connectorPoint;
            }

            if (TryGetNearestWirePoint(world, 28.0 / _zoom, out var wirePoint))
            {
                return wirePoint;
            }
        }

        return Snap(world);
    }

    /// <summary>
    /// Wires are drawn only horizontally or vertically, so the axis with the larger travel wins
    /// and the other coordinate is taken from the start.
    /// </summary>
    private Point SnapWireDirection(Point start, Point point)
    {
        var dx = point.X - start.X;
        var dy = point.Y - start.Y;

        return Math.Abs(dx) >= Math.Abs(dy)
            ? new Point(SnapCoordinate(point.X), start.Y)
            : new Point(start.X, SnapCoordinate(point.Y));
    }

    private static bool IsElectricalConnector(MaterialConnector connector)
    {
        return connector.Domain == ConnectorDomain.Electrical;
    }

    /// <summary>
    /// Spaces are ignored as well as case, so a hand-typed "Cable" or "CA BLE" still means the
    /// generic cable that the quick start from a Cable connector names "CABLE".
    /// </summary>
    private static bool IsGenericCable(string? cableName)
    {
        if (string.IsNullOrWhiteSpace(cableName))
        {
            return false;
        }

        var compact = new string(cableName.Where(c => !char.IsWhiteSpace(c)).ToArray());
        return string.Equals(compact, "CABLE", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsElectricalMaterialConnectionPoint(Point point, double tolerance)
    {
        foreach (var placed in _libraryMaterials)
        {
            foreach (var connector in placed.Material.Connectors)
            {
                if (IsElectricalConnector(connector)
                    && Distance(point, GetLibraryConnectorWorldPosition(placed, connector)) <= tolerance)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Must run before placed.Position changes: the old connector points are read from the
    /// current position. All connectors are moved in one pass, so an end that has just arrived on
    /// the old spot of another connector is not picked up and moved a second time.
    /// </summary>
    private void MoveConnectedEndpointsWithLibraryMaterial(PlacedLibraryMaterial placed, Point newPosition)
    {
        var offset = newPosition - placed.Position;
        if (offset.Length < 1e-9)
        {
            return;
        }

        // 3 screen pixels, but never below 1.5 world units, as for the other joined-end moves.
        var tolerance = Math.Max(3.0 / _zoom, 1.5);
        var pipeMoves = new List<(Point Old, Point New)>();
        var wireMoves = new List<(Point Old, Point New)>();

        foreach (var connector in placed.Material.Connectors)
        {
            var oldPoint = GetLibraryConnectorWorldPosition(placed, connector);
            // The connector's offset from the centre does not depend on the position, so the new
            // point is the old one shifted by the same offset as the material.
            var newPoint = oldPoint + offset;

            if (IsElectricalConnector(connector))
            {
                wireMoves.Add((oldPoint, newPoint));
            }
            else
            {
                pipeMoves.Add((oldPoint, newPoint));
            }
        }

        MovePipeEnds(pipeMoves, tolerance);
        MoveWireEnds(wireMoves, tolerance);
    }

    /// <summary>
    /// Each end follows the first move whose old point it lies on; every pipe is read once, so
    /// the moves cannot chain into each other.
    /// </summary>
    private void MovePipeEnds(IReadOnlyList<(Point Old, Point New)> moves, double tolerance)
    {
        if (moves.Count == 0)
        {
            return;
        }

        for (var i = 0; i < _pipes.Count; i++)
        {
            var pipe = _pipes[i];
            var start = MovedEnd(pipe.Start, moves, tolerance);
            var end = MovedEnd(pipe.End, moves, tolerance);

            if (start != pipe.Start || end != pipe.End)
            {
                _pipes[i] = pipe with { Start = start, End = end };
            }
        }
    }

    private void MoveWireEnds(IReadOnlyList<(Point Old, Point New)> moves, double tolerance)
    {
        if (moves.Count == 0)
        {
            return;
        }

        for (var i = 0; i < _wires.Count; i++)
        {
            var wire = _wires[i];
            var start = MovedEnd(wire.Start, moves, tolerance);
            var end = MovedEnd(wire.End, moves, tolerance);

            if (start != wire.Start || end != wire.End)
            {
                _wires[i] = wire with { Start = start, End = end };
            }
        }
    }

    private static Point MovedEnd(Point end, IReadOnlyList<(Point Old, Point New)> moves, double tolerance)
    {
        foreach (var (oldPoint, newPoint) in moves)
        {
            if (Distance(end, oldPoint) <= tolerance)
            {
                return newPoint;
            }
        }

        return end;
    }

    /// <summary>
    /// A horizontal or vertical pipe keeps its direction when one end is moved: the other end
    /// slides across by the same amount, and whatever is joined there follows in turn. The
    /// updated set stops the walk from coming back through a loop or moving a pipe twice.
    /// </summary>
    private void MovePipeEndpointOrthogonally(int pipeIndex, Point oldPoint, Point newPoint, double tolerance, HashSet<int> updated)
    {
        if (pipeIndex < 0 || pipeIndex >= _pipes.Count)
        {
            return;
        }

        updated.Add(pipeIndex);

        var pipe = _pipes[pipeIndex];
        var startMoves = Distance(pipe.Start, oldPoint) <= tolerance;
        if (!startMoves && Distance(pipe.End, oldPoint) > tolerance)
        {
            return;
        }

        var movingEnd = startMoves ? pipe.Start : pipe.End;
        var otherEnd = startMoves ? pipe.End : pipe.Start;
        var dx = Math.Abs(otherEnd.X - movingEnd.X);
        var dy = Math.Abs(otherEnd.Y - movingEnd.Y);

        var newOtherEnd = otherEnd;
        if (dy <= AxisAlignmentTolerance && dx > AxisAlignmentTolerance)
        {
            newOtherEnd = new Point(otherEnd.X, newPoint.Y);
        }
        else if (dx <= AxisAlignmentTolerance && dy > AxisAlignmentTolerance)
        {
            newOtherEnd = new Point(newPoint.X, otherEnd.Y);
        }

        _pipes[pipeIndex] = startMoves
            ? pipe with { Start = newPoint, End = newOtherEnd }
            : pipe with { Start = newOtherEnd, End = newPoint };

        if (Distance(otherEnd, newOtherEnd) < 1e-9)
        {
            return;
        }

        for (var i = 0; i < _pipes.Count; i++)
        {
            if (updated.Contains(i))
            {
                continue;
            }

            var other = _pipes[i];
            if (Distance(other.Start, otherEnd) <= tolerance || Distance(other.End, otherEnd) <= tolerance)
            {
                MovePipeEndpointOrthogonally(i, otherEnd, newOtherEnd, tolerance, updated);
            }
        }
    }
}
