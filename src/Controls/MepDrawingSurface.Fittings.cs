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
    /// line, so a joint between them is a reducer or nothing rather than an elbow. The same margin
    /// decides whether a turn is a right angle.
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
    /// with different diameters. The lowest-indexed pipe gives the material and the system.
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
                // Only a right-angle turn is an Elbow90; other bends get no fitting.
                if (Math.Abs(a * b) / (a.Length * b.Length) > CollinearSineTolerance)
                {
                    return null;
                }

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

        // The drawing puts an elbow's legs at local +X and +Y, a tee's branch at +Y and a reducer's
        // small end at +X, so the rotation turns those onto the pipes. An elbow's +X leg goes on
        // the run from which the other lies a positive quarter turn away; a tee's branch is the
        // end with no run straight opposite it. A tee with no such end (a cross) follows the
        // first pipe, leaving the junction towards its farther end.
        static bool Opposite(Vector a, Vector b) =>
            a * b < 0 && Math.Abs(Vector.CrossProduct(a, b)) / (a.Length * b.Length) <= CollinearSineTolerance;
        var branch = endDirections.FirstOrDefault(d => !endDirections.Any(o => Opposite(d, o)));
        var leaving = kind switch
        {
            AutoFittingKind.Elbow90 => Vector.CrossProduct(endDirections[0], endDirections[1]) > 0
                ? endDirections[0]
                : endDirections[1],
            AutoFittingKind.Reducer => diameters[0] < diameters[1] ? endDirections[0] : endDirections[1],
            _ when branch.Length > 0 => new Vector(branch.Y, -branch.X),
            _ => Distance(first.End, position) >= Distance(first.Start, position)
                ? first.End - position
                : first.Start - position
        };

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
