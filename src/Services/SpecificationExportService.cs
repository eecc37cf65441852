/*
 * Turns a ProjectSpecification into two outputs: a semicolon-separated UTF-8 text file with titled
 * pipe, wiring and equipment sections, and a WPF FlowDocument sent to the system print dialog.
 * Both paths label pipe systems through SystemKindName and wire kinds through
 * ElectricalWireNames.DisplayName. Text fields in the file pass through Csv for quoting. Print
 * tables are built by CreateTable and then filled by one AddRow call per item. Printing builds the
 * document only after the user confirms the dialog.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Cyrera.Mep.Models;

namespace Cyrera.Mep.Services;

public sealed class SpecificationExportService
{
    public async Task ExportExcelCsvAsync(string filePath, ProjectSpecification specification)
    {
        // Both arguments are checked before anything is built, so a bad call never creates or
        // truncates a file.
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Не вказано шлях для експорту.", nameof(filePath));
        if (specification == null) throw new ArgumentNullException(nameof(specification));
        var sb = new StringBuilder();
        sb.AppendLine("ТРУБИ");
        sb.AppendLine("Система;Виробник;Система труб;Матеріал;DN;Зовнішній діаметр, мм;Кількість ділянок;Довжина на кресленні");
        // Numbers use the invariant culture, so the decimal separator is always '.'. The "0.##"
        // format keeps at most two decimals: 20.456 becomes "20.46" and 20 becomes "20".
        foreach (var p in specification.Pipes)
            sb.AppendLine(string.Join(";", Csv(SystemKindName(p.SystemKind)), Csv(p.Manufacturer), Csv(p.SystemName), Csv(p.MaterialGroup), p.DN.ToString(CultureInfo.InvariantCulture), p.OutsideDiameterMm.ToString("0.##", CultureInfo.InvariantCulture), p.SegmentCount.ToString(CultureInfo.InvariantCulture), p.DrawingLength.ToString("0.##", CultureInfo.InvariantCulture)));
        sb.AppendLine();
        sb.AppendLine("ЕЛЕКТРИКА");
        sb.AppendLine("Тип;Переріз, мм²;Кабель;Кількість ділянок;Довжина на кресленні");
        foreach (var w in specification.Wires)
            sb.AppendLine(string.Join(";", Csv(ElectricalWireNames.DisplayName(w.Kind)), w.CrossSectionMm2.ToString("0.##", CultureInfo.InvariantCulture), Csv(w.CableName), w.SegmentCount.ToString(CultureInfo.InvariantCulture), w.DrawingLength.ToString("0.##", CultureInfo.InvariantCulture)));
        sb.AppendLine();
        sb.AppendLine("ОБЛАДНАННЯ");
        sb.AppendLine("Виробник;Назва;Модель;Артикул;Кількість");
        foreach (var e in specification.Equipment)
            sb.AppendLine(string.Join(";", Csv(e.Manufacturer), Csv(e.Name), Csv(e.Model), Csv(e.Article), e.Quantity.ToString(CultureInfo.InvariantCulture)));
        // UTF8Encoding(true) writes a byte order mark, which lets readers detect that the Cyrillic
        // text is UTF-8. WriteAllTextAsync replaces any existing file at this path.
        await File.WriteAllTextAsync(filePath, sb.ToString(), new UTF8Encoding(true));
    }

    public void PrintOrSavePdf(Window owner, ProjectSpecification specification, string projectName)
    {
        var dialog = new PrintDialog();
        var result = dialog.ShowDialog();
        // A cancelled or closed dialog returns false or null, and in that case nothing is built or
        // printed.
        if (result != true) return;
        var document = BuildPrintDocument(specification, projectName);
        // The page takes the printer's printable area so the content lays out to the selected
        // paper.
        document.PageWidth = dialog.PrintableAreaWidth;
        document.PageHeight = dialog.PrintableAreaHeight;
        document.PagePadding = new Thickness(38);
        // An infinite column width keeps the FlowDocument in a single column. Without it, WPF
        // splits a wide page into several narrow columns.
        document.ColumnWidth = double.PositiveInfinity;
        // The cast is required because FlowDocument implements DocumentPaginator explicitly.
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "CYRERA MEP - " + projectName);
    }

    private static FlowDocument BuildPrintDocument(ProjectSpecification specification, string projectName)
    {
        var doc = new FlowDocument { FontFamily = new FontFamily("Segoe UI"), FontSize = 10 };
        doc.Blocks.Add(new Paragraph(new Run("CYRERA MEP - СПЕЦИФІКАЦІЯ")) { FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0,0,0,4) });
        // A blank or whitespace project name falls back to a default title.
        doc.Blocks.Add(new Paragraph(new Run(string.IsNullOrWhiteSpace(projectName) ? "Новий проєкт" : projectName)) { FontSize = 12, Foreground = Brushes.DimGray, Margin = new Thickness(0,0,0,18) });
        doc.Blocks.Add(Heading("Труби"));
        doc.Blocks.Add(BuildPipeTable(specification.Pipes));
        doc.Blocks.Add(Heading("Електрика"));
        doc.Blocks.Add(BuildWireTable(specification.Wires));
        doc.Blocks.Add(Heading("Обладнання"));
        doc.Blocks.Add(BuildEquipmentTable(specification.Equipment));
        return doc;
    }

    private static Paragraph Heading(string text) => new(new Run(text)) { FontSize = 13, FontWeight = FontWeights.Bold, Margin = new Thickness(0,14,0,6) };
    private static Table BuildPipeTable(IEnumerable<PipeSpecificationRow> rows)
    {
        var table = CreateTable("Система", "Труба", "DN", "Ø, мм", "Ділянок");
        // Unlike the file export, these numbers use the current culture. Trim drops the leading
        // space when Manufacturer is empty.
        foreach (var r in rows) AddRow(table, false, SystemKindName(r.SystemKind), (r.Manufacturer + " " + r.SystemName).Trim(), $"DN{r.DN}", r.OutsideDiameterMm.ToString("0.##"), r.SegmentCount.ToString());
        return table;
    }
    private static Table BuildWireTable(IEnumerable<WireSpecificationRow> rows)
    {
        var table = CreateTable("Тип", "Переріз", "Кабель", "Ділянок");
        foreach (var r in rows) AddRow(table, false, ElectricalWireNames.DisplayName(r.Kind), $"{r.CrossSectionMm2:0.##} мм²", r.CableName, r.SegmentCount.ToString());
        return table;
    }
    private static Table BuildEquipmentTable(IEnumerable<EquipmentSpecificationRow> rows)
    {
        var table = CreateTable("Виробник", "Назва", "Модель", "Артикул", "К-сть");
        foreach (var r in rows) AddRow(table, false, r.Manufacturer, r.Name, r.Model, r.Article, r.Quantity.ToString());
        return table;
    }
    private static Table CreateTable(params string[] headers)
    {
        var table = new Table { CellSpacing = 0 };
        // The table gets one column per header, so the width of each table comes from its header
        // list.
        foreach (var _ in headers) table.Columns.Add(new TableColumn());
        table.RowGroups.Add(new TableRowGroup());
        // The header row goes into the single row group first, so data rows added later appear
        // below it.
        AddRow(table, true, headers);
        return table;
    }
    private static void AddRow(Table table, bool header, params string[] values)
    {
        // Every row goes into group 0, which only exists because CreateTable adds it. Tables
        // passed here must therefore come from CreateTable.
        var group = table.RowGroups[0];
        var row = new TableRow();
        foreach (var v in values)
        {
            // A null value renders as an empty cell instead of failing.
            var cell = new TableCell(new Paragraph(new Run(v ?? ""))) { Padding = new Thickness(4), BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(.5) };
            if (header) { cell.Background = Brushes.Gainsboro; cell.FontWeight = FontWeights.Bold; }
            row.Cells.Add(cell);
        }
        group.Rows.Add(row);
    }
    /// <summary>
    /// A field containing ';', '"', CR or LF is wrapped in quotes, and inner quotes are doubled:
    /// a;b becomes "a;b", and 5"x becomes "5""x". Null becomes an empty field.
    /// </summary>
    private static string Csv(string value) { var s = value ?? ""; return s.Contains(';') || s.Contains('"') || s.Contains('\n') || s.Contains('\r') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s; }
    /// <summary>
    /// Kinds without a listed label fall back to the enum member name.
    /// </summary>
    private static string SystemKindName(MepSystemKind kind) => kind switch
    {
        MepSystemKind.HeatingSupply => "Опалення - подача",
        MepSystemKind.HeatingReturn => "Опалення - обратка",
        MepSystemKind.MixedWater => "Змішана вода",
        MepSystemKind.ColdWater => "Холодна вода",
        MepSystemKind.HotWater => "Гаряча вода",
        MepSystemKind.Circulation => "Циркуляція",
        MepSystemKind.Drainage => "Каналізація",
        MepSystemKind.Gas => "Газ",
        _ => kind.ToString()
    };
}
