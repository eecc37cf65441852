/*
 * Scans a drawing state for common modelling mistakes and returns them as user-facing messages
 * with duplicates removed. Pipes are checked for near-zero length and for ends that touch no other
 * pipe end, wires only for zero length, and placed library materials for an empty connector list.
 * Pipe and wire numbers in the messages are one-based list positions.
 */
using Cyrera.Mep.Models;

namespace Cyrera.Mep.Services
{
    /// <summary>
    /// Перевіряє схему на типові помилки перед формуванням специфікації або PDF.
    /// </summary>
    public static class SystemCheckService
    {
        public static List<string> Check(DrawingSurfaceState state)
        {
            var issues = new List<string>();
            var allPoints = state.Pipes
                .SelectMany(p => new[]
                {
                    (p.StartX, p.StartY),
                    (p.EndX, p.EndY)
                })
                .ToList();

            for (var i = 0; i < state.Pipes.Count; i++)
            {
                var pipe = state.Pipes[i];

                // When both coordinate differences are under 0.01, the pipe counts as zero length,
                // e.g. start (10, 10) and end (10.005, 10).
                if (Math.Abs(pipe.StartX - pipe.EndX) < 0.01 &&
                    Math.Abs(pipe.StartY - pipe.EndY) < 0.01)
                {
                    issues.Add($"Труба {i + 1}: нульова довжина.");
                }

                var startConnected = allPoints.Count(q =>
                    Near(pipe.StartX, pipe.StartY, q.Item1, q.Item2));

                var endConnected = allPoints.Count(q =>
                    Near(pipe.EndX, pipe.EndY, q.Item1, q.Item2));

                // Every pipe adds both of its ends to allPoints, so each end matches itself at
                // least once; a count of 1 means no other pipe end lies within the Near tolerance.
                if (startConnected <= 1)
                {
                    issues.Add($"Труба {i + 1}: відкритий початок.");
                }

                if (endConnected <= 1)
                {
                    issues.Add($"Труба {i + 1}: відкритий кінець.");
                }
            }

            for (var i = 0; i < state.Wires.Count; i++)
            {
                var wire = state.Wires[i];

                if (Math.Abs(wire.StartX - wire.EndX) < 0.01 &&
                    Math.Abs(wire.StartY - wire.EndY) < 0.01)
                {
                    issues.Add($"Провід {i + 1}: нульова довжина.");
                }
            }

            foreach (var placed in state.LibraryMaterials)
            {
                if (placed.MaterialSnapshot.Connectors.Count == 0)
                {
                    issues.Add($"Матеріал «{placed.MaterialSnapshot.Name}»: не задано точок підключення.");
                }
            }

            // Distinct matters for materials: two placed items whose snapshots share a name and
            // lack connectors produce one message.
            return issues.Distinct().ToList();
        }

        /// <summary>
        /// Two points within 8 coordinate units of each other, inclusive, count as joined.
        /// </summary>
        internal static bool Near(double ax, double ay, double bx, double by)
        {
            return Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by)) <= 8.0;
        }
    }
}
