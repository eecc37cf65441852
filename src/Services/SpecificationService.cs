/*
 * Turns a drawing's pipes, fittings, wires and placed library materials into a bill of quantities
 * made of four lists of rows. Each list groups identical items on a composite key and counts each
 * group. For pipes and wires it also adds up their straight-line lengths from the private Length
 * helper. Each list is then sorted into a fixed order. The input state is only read, never
 * changed.
 */
using Cyrera.Mep.Models;

namespace Cyrera.Mep.Services
{
    /// <summary>
    /// Holds no fields, so one instance can build specifications for any number of drawings.
    /// </summary>
    public sealed class SpecificationService
    {
        /// <summary>
        /// Throws for a null state; otherwise it returns four lists, each one empty when its source
        /// collection holds no items.
        /// </summary>
        public ProjectSpecification Build(DrawingSurfaceState state)
        {
            if (state is null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            // Anonymous-type keys compare all their members by value, so pipes share a row only
            // when kind, manufacturer, system, material group, DN and outside diameter all match.
            // For example, three matching segments from (0,0) to (3,4) give SegmentCount 3 and
            // DrawingLength 15. Fittings group on kind, material and both sizes, and wires on
            // kind, cross-section and cable name. Equipment groups on MaterialId together with the
            // snapshot's name, manufacturer, model and article, so one material id whose snapshots
            // differ in those fields yields separate rows.
            return new ProjectSpecification
            {
                Pipes = state.Pipes
                    .GroupBy(x => new
                    {
                        x.SystemKind,
                        x.Manufacturer,
                        x.SystemName,
                        x.MaterialGroup,
                        x.DN,
                        x.OutsideDiameterMm
                    })
                    .Select(group => new PipeSpecificationRow
                    {
                        SystemKind = group.Key.SystemKind,
                        Manufacturer = group.Key.Manufacturer,
                        SystemName = group.Key.SystemName,
                        MaterialGroup = group.Key.MaterialGroup,
                        DN = group.Key.DN,
                        OutsideDiameterMm = group.Key.OutsideDiameterMm,
                        SegmentCount = group.Count(),
                        DrawingLength = group.Sum(x => Length(x.StartX, x.StartY, x.EndX, x.EndY))
                    })
                    .OrderBy(x => x.SystemKind)
                    .ThenBy(x => x.Manufacturer)
                    .ThenBy(x => x.SystemName)
                    .ThenBy(x => x.DN)
                    .ToList(),

                Fittings = state.Fittings
                    .GroupBy(x => new { x.Kind, x.Material, x.SizeA, x.SizeB })
                    .Select(group => new FittingSpecificationRow
                    {
                        Kind = group.Key.Kind,
                        Material = group.Key.Material,
                        SizeA = group.Key.SizeA,
                        SizeB = group.Key.SizeB,
                        Quantity = group.Count()
                    })
                    .OrderBy(x => x.Kind)
                    .ThenBy(x => x.Material)
                    .ThenBy(x => x.SizeA)
                    .ThenBy(x => x.SizeB)
                    .ToList(),

                Wires = state.Wires
                    .GroupBy(x => new { x.Kind, x.CrossSectionMm2, x.CableName })
                    .Select(group => new WireSpecificationRow
                    {
                        Kind = group.Key.Kind,
                        CrossSectionMm2 = group.Key.CrossSectionMm2,
                        CableName = group.Key.CableName,
                        SegmentCount = group.Count(),
                        DrawingLength = group.Sum(x => Length(x.StartX, x.StartY, x.EndX, x.EndY))
                    })
                    .OrderBy(x => x.Kind)
                    .ThenBy(x => x.CrossSectionMm2)
                    .ThenBy(x => x.CableName)
                    .ToList(),

                Equipment = state.LibraryMaterials
                    .GroupBy(x => new
                    {
                        x.MaterialId,
                        Name = x.MaterialSnapshot.Name,
                        Manufacturer = x.MaterialSnapshot.Manufacturer,
                        Model = x.MaterialSnapshot.Model,
                        Article = x.MaterialSnapshot.Article
                    })
                    .Select(group => new EquipmentSpecificationRow
                    {
                        MaterialId = group.Key.MaterialId,
                        Name = group.Key.Name,
                        Manufacturer = group.Key.Manufacturer,
                        Model = group.Key.Model,
                        Article = group.Key.Article,
                        Quantity = group.Count()
                    })
                    .OrderBy(x => x.Manufacturer)
                    .ThenBy(x => x.Name)
                    .ThenBy(x => x.Model)
                    .ToList()
            };
        }

        /// <summary>
        /// Returns the Euclidean distance between the segment ends in drawing coordinates, with no
        /// scale applied. For example, (1,1) to (4,5) gives dx 3, dy 4 and a length of 5, and
        /// reversed ends give the same value.
        /// </summary>
        private static double Length(double x1, double y1, double x2, double y2)
        {
            var dx = x2 - x1;
            var dy = y2 - y1;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
