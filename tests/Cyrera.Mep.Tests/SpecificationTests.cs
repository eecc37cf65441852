/*
 * Tests of the specification built from a drawing, the system check messages, the CSV export and
 * the specification PDF. The helpers make pipes whose drawn length comes from EndX and whose
 * outside diameter is DN plus 6, and placed materials that carry a library material snapshot.
 */
using System.Text;
using Cyrera.Mep.Models;
using Cyrera.Mep.Services;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Cyrera.Mep.Tests;

public sealed class SpecificationTests : AppDataFolder
{
    private static ProjectPipeState Pipe(double length, int dn, MepSystemKind kind = MepSystemKind.ColdWater) => new()
    {
        EndX = length,
        SystemKind = kind,
        Manufacturer = "Geberit",
        SystemName = "Mepla",
        MaterialGroup = "MLCP",
        DN = dn,
        OutsideDiameterMm = dn + 6
    };

    private static ProjectPlacedMaterialState Placed(Guid id, string name) => new()
    {
        MaterialId = id,
        MaterialSnapshot = new LibraryMaterial { Id = id, Name = name, CategoryName = "Насоси", Manufacturer = "Wilo" }
    };

    [Fact]
    public void Build_groups_pipes_fittings_wires_and_equipment()
    {
        var pump = Guid.NewGuid();
        // Two cold DN20 pipes, one cold DN25 and one hot DN20 give three pipe rows; the pump Id
        // appears twice and yields one equipment row.
        var state = new DrawingSurfaceState
        {
            Pipes = { Pipe(5, 20), Pipe(10, 20), Pipe(7, 25), Pipe(3, 20, MepSystemKind.HotWater) },
            Fittings =
            {
                new() { Kind = AutoFittingKind.Elbow90, Material = "MLCP", SizeA = 26 },
                new() { Kind = AutoFittingKind.Elbow90, Material = "MLCP", SizeA = 26 },
                new() { Kind = AutoFittingKind.Reducer, Material = "MLCP", SizeA = 32, SizeB = 26 }
            },
            Wires =
            {
                new() { EndX = 4, Kind = ElectricalWireKind.PhaseL, CrossSectionMm2 = 1.5 },
                new() { EndY = 6, Kind = ElectricalWireKind.PhaseL, CrossSectionMm2 = 1.5 },
                new() { EndY = 6, Kind = ElectricalWireKind.PhaseL, CrossSectionMm2 = 2.5 }
            },
            LibraryMaterials = { Placed(pump, "Насос"), Placed(pump, "Насос"), Placed(Guid.NewGuid(), "Бак") }
        };

        var spec = new SpecificationService().Build(state);

        Assert.Equal(3, spec.Pipes.Count);
        var cold20 = spec.Pipes.Single(x => x.SystemKind == MepSystemKind.ColdWater && x.DN == 20);
        // Cold DN20 row: lengths 5 + 10 = 15 over 2 segments, outside diameter 20 + 6 = 26.
        Assert.Equal((15.0, 2, 26.0), (cold20.DrawingLength, cold20.SegmentCount, cold20.OutsideDiameterMm));
        Assert.Equal(MepSystemKind.HotWater, spec.Pipes[^1].SystemKind);

        // Fittings group by kind: the two equal elbows give quantity 2, the reducer 1.
        Assert.Equal(new[] { (AutoFittingKind.Elbow90, 2), (AutoFittingKind.Reducer, 1) },
            spec.Fittings.Select(x => (x.Kind, x.Quantity)));
        // Wires group by cross-section: the 1.5 mm² wires of length 4 and 6 give 10 over 2
        // segments, and the 2.5 mm² wire gives 6.
        Assert.Equal(new[] { (1.5, 2, 10.0), (2.5, 1, 6.0) },
            spec.Wires.Select(x => (x.CrossSectionMm2, x.SegmentCount, x.DrawingLength)));
        Assert.Equal(2, spec.Equipment.Single(x => x.MaterialId == pump).Quantity);
        Assert.Equal(2, spec.Equipment.Count);
    }

    [Fact]
    public void Check_reports_zero_length_open_ends_and_materials_without_connectors()
    {
        var state = new DrawingSurfaceState
        {
            Pipes =
            {
                new() { StartX = 0, EndX = 100 },
                new() { StartX = 105, EndX = 200 },
                new() { StartX = 300, StartY = 300, EndX = 300, EndY = 300 }
            },
            LibraryMaterials = { Placed(Guid.NewGuid(), "Котел") }
        };

        // The 5-unit gap between pipe 1's end and pipe 2's start is not reported, so nearby ends
        // count as joined; only the far ends are open, the zero-length pipe is reported only for
        // its length, and numbering starts at 1.
        var issues = SystemCheckService.Check(state);

        Assert.Equal(new[]
        {
            "Труба 1: відкритий початок.",
            "Труба 2: відкритий кінець.",
            "Труба 3: нульова довжина.",
            "Матеріал «Котел»: не задано точок підключення."
        }, issues);
    }

    [Fact]
    public async Task Csv_export_has_bom_sections_and_quoted_fields()
    {
        var spec = new ProjectSpecification
        {
            Pipes = { new PipeSpecificationRow { SystemKind = MepSystemKind.Gas, Manufacturer = "EN", DN = 15, OutsideDiameterMm = 21.3, SegmentCount = 1, DrawingLength = 12.5 } },
            Equipment = { new EquipmentSpecificationRow { Manufacturer = "Wilo", Name = "Насос \"A\";B", Quantity = 2 } }
        };
        var path = Path.Combine(Root, "spec.csv");

        await new SpecificationExportService().ExportExcelCsvAsync(path, spec);

        var bytes = await File.ReadAllBytesAsync(path);
        // A byte order mark leads the file, and the text after it is split into lines.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var lines = Encoding.UTF8.GetString(bytes[3..]).Split(Environment.NewLine);
        Assert.Equal("ТРУБИ", lines[0]);
        // The first pipe row: fields joined by semicolons, blanks left empty, and 21.3 written
        // with a dot.
        Assert.Equal("Газ;EN;;;15;21.3;1;12.5", lines[2]);
        // The electrical section heading is present even though the specification has no wires.
        Assert.Contains("ЕЛЕКТРИКА", lines);
        // A name holding a quote and a semicolon is wrapped in quotes, with its inner quotes
        // doubled.
        Assert.Contains("Wilo;\"Насос \"\"A\"\";B\";;;2", lines);
    }

    [Fact]
    public void Specification_pdf_opens_and_breaks_long_lists_onto_more_pages()
    {
        // Stand-in for Segoe UI: on Linux the fonts folder is empty, so the resolver reads these
        // names from the working directory.
        File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "segoeui.ttf", overwrite: true);
        File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf", "segoeuib.ttf", overwrite: true);
        var project = new ProjectDocument { ProjectName = "Будинок" };
        var shortSpec = new SpecificationService().Build(new DrawingSurfaceState { Pipes = { Pipe(5, 20) } });
        var longSpec = new ProjectSpecification
        {
            Equipment = Enumerable.Range(1, 60).Select(i => new EquipmentSpecificationRow { Name = $"Кран {i}", Quantity = 1 }).ToList()
        };

        int Pages(ProjectSpecification spec)
        {
            var path = Path.Combine(Root, Guid.NewGuid() + ".pdf");
            // Each export goes to a new file and is opened with the PdfSharp reader, so counting
            // pages also shows that the file reads as a PDF.
            new ProfessionalPdfService().ExportSpecificationPdf(path, spec, new CompanyProfile(), project);
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            return document.PageCount;
        }

        Assert.Equal(1, Pages(shortSpec));
        // One short pipe fits on one page, while 60 equipment rows spill onto a second.
        Assert.True(Pages(longSpec) > 1);
    }
}
