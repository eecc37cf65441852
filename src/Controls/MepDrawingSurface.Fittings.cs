using System.Windows;
using Cyrera.Mep.Models;

namespace Cyrera.Mep.Controls;

public sealed partial class MepDrawingSurface : FrameworkElement
{
    /// <summary>
    /// Pipe ends closer than this (world units) count as joined; it absorbs rounding from snapping
    /// and dragging without joining pipes that only pass near each other.
    /// </summary>
    private const double FittingJunctionTolerance = 1.5;

    /// <summary>
    /// Two runs whose directions differ by less than about 3 degrees are treated as one straight
    /// line, so a joint between them is a reducer or nothing rather than an elbow.
    /// </summary>
    private const double CollinearSineTolerance = 0.05;

    /// <summary>
    /// The fittings are derived from the pipe layout alone and rebuilt whenever it changes, so the
    /// drawing, the specification and both PDFs always list what the pipes need. Every junction
    /// point gets one fitting, however many pipe pairs meet there; joints on equipment connectors
    /// get none, because the equipment provides that connection.
    /// </summary>
    private void RebuildAutomaticFittings()
    {
        _autoFittings.Clear();

        var junctions = new List<(Point Position, SortedSet<int> Pipes)>();

        for (var i = 0; i < _pipes.Count; i++)
        {
            for (var j = i + 1; j < _pipes.Count; j++)
            {
                if (!TryGetPipeJunction(_pipes[i], _pipes[j], FittingJunctionTolerance, out var point)
                    || IsFlowBoundary(point))
                {
                    continue;
                }

                var existing = junctions.FindIndex(junction => Distance(junction.Position, point) <= FittingJunctionTolerance);
                if (existing >= 0)
                {
                    junctions[existing].Pipes.Add(i);
                    junctions[existing].Pipes.Add(j);
                }
                else
                {
                    junctions.Add((point, new SortedSet<int> { i, j }));
                }
            }
        }

        foreach (var (position, pipeIndices) in junctions)
        {
            var fitting = CreateFitting(position, pipeIndices);
            if (fitting is not null)
            {
                _autoFittings.Add(fitting);
            }
        }

        FittingCountChanged?.Invoke(_autoFittings.Count);
    }

    /// <summary>
    /// A pipe passing through the junction (not ending there), or three or more ends meeting,
    /// make a tee; two ends make an elbow when they turn and a reducer when they continue straight
    /// with different diameters. The lowest-indexed pipe gives the material, the system and the
    /// rotation (the direction in which it leaves the junction).
    /// </summary>
    private AutoFitting? CreateFitting(Point position, SortedSet<int> pipeIndices)
    {
        var endTolerance = FittingJunctionTolerance * 2;
        var endCount = 0;
        var passesThrough = false;
        var endDirections = new List<Vector>();

        foreach (var index in pipeIndices)
        {
            var pipe = _pipes[index];
            if (Distance(pipe.Start, position) <= endTolerance)
            {
                endCount++;
                endDirections.Add(pipe.End - pipe.Start);
            }
            else if (Distance(pipe.End, position) <= endTolerance)
            {
                endCount++;
                endDirections.Add(pipe.Start - pipe.End);
            }
            else
            {
                passesThrough = true;
            }
        }

        var first = _pipes[pipeIndices.Min];
        var diameters = pipeIndices.Select(index => _pipes[index].Size.OutsideDiameterMm).ToList();
        var largest = diameters.Max();
        var smallest = diameters.Min();
        var differentSizes = largest - smallest > 0.01;

        AutoFittingKind kind;
        if (passesThrough || endCount >= 3)
        {
            kind = AutoFittingKind.Tee;
        }
        else if (endCount == 2)
        {
            var a = endDirections[0];
            var b = endDirections[1];
            if (a.Length < 1e-9 || b.Length < 1e-9)
            {
                return null;
            }

            var sine = Math.Abs(Vector.CrossProduct(a, b)) / (a.Length * b.Length);
            if (sine > CollinearSineTolerance)
            {
                kind = AutoFittingKind.Elbow90;
            }
            else if (differentSizes)
            {
                kind = AutoFittingKind.Reducer;
            }
            else
            {
                return null;
            }
        }
        else
        {
            return null;
        }

        // The first pipe leaves the junction towards its farther end, which also covers a run
        // that passes straight through a tee.
        var leaving = Distance(first.End, position) >= Distance(first.Start, position)
            ? first.End - position
            : first.Start - position;

        return new AutoFitting
        {
            Kind = kind,
            Position = position,
            Material = first.Material,
            SizeA = largest,
            SizeB = differentSizes ? smallest : 0,
            RotationDeg = Math.Atan2(leaving.Y, leaving.X) * 180.0 / Math.PI,
            SystemKind = first.SystemKind
        };
    }
}
