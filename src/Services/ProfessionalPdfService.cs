/*
 * Renders two kinds of PDF with PdfSharp. The first is a single landscape A3 or A2 sheet that
 * places a WPF bitmap of a drawing beside a side panel with a fixed colour legend and a title
 * stamp. The second is a portrait A4 materials specification that runs over as many pages as its
 * rows need. Both export methods create a document, set its metadata, draw through shared static
 * helpers for frames, text, image fitting and clipping, and save to the given path. Company and
 * project data feed headers, stamps and footers, and blank values fall back to placeholder text.
 * The static constructor installs a font resolver before any font is built, so every helper can
 * create Segoe UI fonts by name.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using Cyrera.Mep.Models;

namespace Cyrera.Mep.Services;

/// <summary>
/// Holds no instance state; only the static palette and the global font resolver are shared, so one
/// instance can serve any number of exports.
/// </summary>
public sealed class ProfessionalPdfService
{
    /// <summary>
    /// Shared palette: Dark for frames and main text, Muted for labels and secondary lines, Border
    /// for hairlines, Brand for equipment rows and the fallback logo tile.
    /// </summary>
    private static readonly XColor Dark = XColor.FromArgb(35, 48, 59);
    private static readonly XColor Muted = XColor.FromArgb(105, 117, 128);
    private static readonly XColor Border = XColor.FromArgb(220, 226, 232);
    private static readonly XColor Soft = XColor.FromArgb(247, 249, 251);
    private static readonly XColor Brand = XColor.FromArgb(25, 118, 210);

    /// <summary>
    /// Runs once before the class is first used and installs PdfFontResolver only when no resolver
    /// is set yet, so a resolver configured elsewhere in the process is kept. Every XFont created
    /// below relies on a resolver being in place.
    /// </summary>
    static ProfessionalPdfService()
    {
        if (GlobalFontSettings.FontResolver == null)
        {
            GlobalFontSettings.FontResolver = new PdfFontResolver();
        }
    }

    /// <summary>
    /// Only drawing is checked for null; company and project are read directly. Any pageSize other
    /// than A2 produces an A3 sheet.
    /// </summary>
    public void ExportDrawingPdf(string filePath, BitmapSource drawing, CompanyProfile company, ProjectDocument project, DrawingPdfPageSize pageSize = DrawingPdfPageSize.A3)
    {
        if (drawing == null) throw new ArgumentNullException(nameof(drawing));

        // Save is the last call, so an exception in any drawing step means the file is never
        // written.
        using var document = new PdfDocument();
        // Prefers the drawing name and falls back to the project name; if both are blank the title
        // is an empty string.
        document.Info.Title = FirstNonBlank(project.Info?.DrawingName, project.ProjectName);
        document.Info.Author = FirstNonBlank(company.CompanyName, "CYRERA MEP");
        document.Info.Creator = "CYRERA MEP";

        var page = document.AddPage();
        // Горизонтальний формат. Основна ділянка креслення + вузька легенда справа.
        page.Size = pageSize == DrawingPdfPageSize.A2 ? PageSize.A2 : PageSize.A3;
        page.Orientation = PdfSharp.PageOrientation.Landscape;

        using XGraphics gfx = XGraphics.FromPdfPage(page);
        // The layout below treats these as landscape values, as in the 1191 pt A3 width used in
        // the sizing example.
        double pageW = page.Width.Point;
        double pageH = page.Height.Point;

        // The double frame sits 7 and 9 pt from the edge, so an 11 or 12 pt margin keeps all
        // content just inside the inner line.
        DrawDrawingPageFrame(gfx, pageW, pageH);

        // A2 gets a slightly wider margin and a 150 pt panel instead of 118 pt, and the drawing
        // takes all remaining width.
        double margin = pageSize == DrawingPdfPageSize.A2 ? 12 : 11;
        double legendW = pageSize == DrawingPdfPageSize.A2 ? 150 : 118;
        double contentX = margin;
        double contentY = margin;
        double contentW = pageW - margin * 2;
        double contentH = pageH - margin * 2;

        double drawX = contentX;
        double drawY = contentY;
        // The drawing gets the width left after the legend panel and a 6 pt gap. Example for A3
        // landscape (1191 pt wide): margin 11, contentW 1169, drawW 1169 - 118 - 6 = 1045, panelX
        // 1062, and the panel ends at 1180.
        double drawW = contentW - legendW - 6;
        // drawH is the full content height; DrawImageContained then shrinks the bitmap to
        // whichever of width or height is tighter.
        double drawH = contentH;

        double panelX = drawX + drawW + 6;
        double panelY = contentY;
        double panelW = legendW;
        double panelH = contentH;

        // The 6 pt gap keeps the panel's white fill from covering the edge of the drawing box.
        DrawDrawingArea(gfx, drawing, drawX, drawY, drawW, drawH);
        DrawProfessionalSidePanel(gfx, company, project, panelX, panelY, panelW, panelH);

        document.Save(filePath);
    }

    /// <summary>
    /// Builds all rows first, then paginates them onto A4 portrait pages. Each page gets its own
    /// frame, compact company header, title, table header and footer.
    /// </summary>
    public void ExportSpecificationPdf(string filePath, ProjectSpecification specification, CompanyProfile company, ProjectDocument project)
    {
        using var document = new PdfDocument();
        document.Info.Title = "Специфікація — " + FirstNonBlank(project.ProjectName, "Проєкт");
        document.Info.Author = FirstNonBlank(company.CompanyName, "CYRERA MEP");
        document.Info.Creator = "CYRERA MEP";

        var rows = BuildSpecificationRows(specification);
        int index = 0;
        int pageNumber = 1;
        // The pageNumber == 1 test guarantees at least one page even when there are no rows.
        while (index < rows.Count || pageNumber == 1)
        {
            var page = document.AddPage();
            page.Size = PageSize.A4;
            page.Orientation = PdfSharp.PageOrientation.Portrait;
            using XGraphics gfx = XGraphics.FromPdfPage(page);
            double pageW = page.Width.Point;
            double pageH = page.Height.Point;

            DrawPageFrame(gfx, pageW, pageH);
            DrawCompanyHeader(gfx, company, project, pageW, compact: true);

            // The compact header's divider is at 84, so the title starts 12 pt below it. After the
            // title, subtitle and table header, the first row starts at y = 168.
            double y = 96;
            DrawText(gfx, "СПЕЦИФІКАЦІЯ МАТЕРІАЛІВ", 30, y, 16, bold: true, color: Dark);
            y += 26;
            DrawText(gfx, FirstNonBlank(project.Info?.DrawingName, project.ProjectName), 30, y, 10, color: Muted);
            y += 22;

            DrawTableHeader(gfx, 30, y, pageW - 60);
            y += 24;

            // A row is placed only while its top is above pageH - 120. On A4 (842 pt high) that
            // limit is 722, so the last row ends above the footer line at 772. A row that does not
            // fit starts the next page, where the table header is repeated.
            while (index < rows.Count && y < pageH - 120)
            {
                var row = rows[index];
                if (row.IsSection)
                {
                    DrawSectionRow(gfx, row, 30, y, pageW - 60);
                    // Each step is larger than the drawn box (21 of 23 pt for sections, 23 of 24
                    // pt for items), which leaves a small gap between rows.
                    y += 23;
                }
                else
                {
                    DrawSpecificationRow(gfx, row, index + 1, 30, y, pageW - 60);
                    y += 24;
                }
                // index survives across page iterations, so the next page resumes at the first row
                // not yet drawn.
                index++;
            }

            // Only the running page number is shown; no total page count is computed.
            DrawSpecFooter(gfx, company, project, pageNumber, pageW, pageH);
            pageNumber++;
        }

        document.Save(filePath);
    }

    /// <summary>
    /// Thin double frame for drawing sheets, inset 7 and 9 pt, which leaves most of the page to the
    /// drawing.
    /// </summary>
    private static void DrawDrawingPageFrame(XGraphics gfx, double pageW, double pageH)
    {
        gfx.DrawRectangle(new XPen(Dark, 0.8), 7, 7, pageW - 14, pageH - 14);
        gfx.DrawRectangle(new XPen(Border, 0.35), 9, 9, pageW - 18, pageH - 18);
    }

    /// <summary>
    /// Heavier frame for specification pages, inset 18 and 22 pt; the header and table start at x =
    /// 30, inside the inner line.
    /// </summary>
    private static void DrawPageFrame(XGraphics gfx, double pageW, double pageH)
    {
        gfx.DrawRectangle(new XPen(Dark, 1.15), 18, 18, pageW - 36, pageH - 36);
        gfx.DrawRectangle(new XPen(Border, 0.45), 22, 22, pageW - 44, pageH - 44);
    }

    /// <summary>
    /// compact shrinks the logo box from 105 × 52 to 88 × 42, lowers the company-name size and
    /// moves the divider from 91 to 84. The specification layout depends on that 84 position.
    /// </summary>
    private static void DrawCompanyHeader(XGraphics gfx, CompanyProfile company, ProjectDocument project, double pageW, bool compact = false)
    {
        double headerX = 30;
        double headerY = 30;
        double logoSize = compact ? 88 : 105;

        // Стилізований CYRERA-лого блок без системного логотипу Windows/PdfSharp.
        double logoTextStart;

        // A blank path, a file that does not exist, or any exception while loading or drawing the
        // image all lead to the same fallback logo.
        if (!string.IsNullOrWhiteSpace(company.LogoPath) && File.Exists(company.LogoPath))
        {
            try
            {
                using var image = XImage.FromFile(company.LogoPath);
                DrawImageContained(gfx, image, headerX, headerY, logoSize, compact ? 42 : 52);
            }
            catch
            {
                DrawFallbackLogo(gfx, headerX, headerY, logoSize, compact ? 42 : 52);
            }
        }
        else
        {
            DrawFallbackLogo(gfx, headerX, headerY, logoSize, compact ? 42 : 52);
        }

        // The text column starts 16 pt after the logo box, whatever size the image ended up; in
        // compact mode that is 30 + 88 + 16 = 134.
        logoTextStart = headerX + logoSize + 16;

        DrawText(gfx, FirstNonBlank(company.CompanyName, "Проєктне бюро"), logoTextStart, headerY + 2, compact ? 14 : 16, true, Dark);
        // Phone, email and website are joined with a bullet, skipping blanks, and the line is
        // drawn only if at least one of them is present.
        string contacts = JoinNonEmpty("   •   ", company.Phone, company.Email, company.Website);
        if (!string.IsNullOrWhiteSpace(contacts))
        {
            DrawText(gfx, contacts, logoTextStart, headerY + 23, 8.5, color: Muted);
        }
        if (!string.IsNullOrWhiteSpace(company.Address))
        {
            DrawText(gfx, company.Address, logoTextStart, headerY + 38, 8, color: Muted);
        }

        string projectNumber = project.Info?.ProjectNumber ?? "";
        if (!string.IsNullOrWhiteSpace(projectNumber))
        {
            DrawRightText(gfx, "№ " + projectNumber, pageW - 30, headerY + 3, 11, true, Dark);
        }
        // The header date is always the current day, not the project date shown in the drawing
        // stamp.
        DrawRightText(gfx, DateTime.Today.ToString("dd.MM.yyyy"), pageW - 30, headerY + 23, 8.5, color: Muted);

        gfx.DrawLine(new XPen(Border, 0.7), 30, compact ? 84 : 91, pageW - 30, compact ? 84 : 91);
    }

    /// <summary>
    /// Re-encodes the WPF bitmap as PNG and loads it into an XImage from memory, then fits it
    /// inside a white rounded box with 3 pt padding. The stream and the image are disposed when the
    /// method returns, after the image has been drawn.
    /// </summary>
    private static void DrawDrawingArea(XGraphics gfx, BitmapSource drawing, double x, double y, double width, double height)
    {
        gfx.DrawRoundedRectangle(new XPen(Border, 0.7), new XSolidBrush(XColors.White), x, y, width, height, 4, 4);
        var imageBytes = BitmapToPng(drawing);
        using var ms = new MemoryStream(imageBytes);
        using var image = XImage.FromStream(ms);
        double pad = 3;
        DrawImageContained(gfx, image, x + pad, y + pad, width - pad * 2, height - pad * 2);
    }

    /// <summary>
    /// Splits the panel into two parts. The top part (legend, drawing name, object name, address)
    /// flows downward from y. The stamp is anchored 188 pt above the bottom, so its position does
    /// not depend on how many top lines were drawn.
    /// </summary>
    private static void DrawProfessionalSidePanel(XGraphics gfx, CompanyProfile company, ProjectDocument project, double x, double y, double width, double height)
    {
        // A missing Info is replaced by an empty ProjectInfo, so every field below falls back to
        // its placeholder.
        var info = project.Info ?? new ProjectInfo();

        gfx.DrawRectangle(new XPen(Dark, 0.9), XBrushes.White, x, y, width, height);

        // Легенда вгорі
        double cy = y + 10;
        DrawText(gfx, "ЛЕГЕНДА", x + 10, cy, 9, true, Dark);
        cy += 20;

        (string Name, XColor Color)[] legend =
        {
            ("Опалення — подача", XColor.FromArgb(220, 45, 45)),
            ("Опалення — обратка", XColor.FromArgb(35, 95, 210)),
            ("Змішана вода", XColor.FromArgb(145, 65, 190)),
            ("Холодна вода", XColor.FromArgb(0, 155, 125)),
            ("Гаряча вода", XColor.FromArgb(245, 125, 30)),
            ("Циркуляція", XColor.FromArgb(215, 55, 125)),
            ("Каналізація", XColor.FromArgb(80, 90, 100)),
            ("Газ", XColor.FromArgb(220, 175, 0))
        };

        // The eight legend entries are fixed and use the same colours as SystemColor, whatever
        // systems the drawing contains. Each takes 17 pt, so the list fills 136 pt.
        foreach (var item in legend)
        {
            gfx.DrawLine(new XPen(item.Color, 3), x + 10, cy + 5, x + 10 + 25, cy + 5);
            DrawText(gfx, item.Name, x + 10 + 32, cy, 6.6, color: Dark);
            cy += 17;
        }

        cy += 7;
        gfx.DrawLine(new XPen(Border, 0.7), x, cy, x + width, cy);
        cy += 12;

        // Names are clipped to the panel width minus 10 pt padding on each side, which is 98 pt on
        // A3.
        DrawTextClipped(gfx, FirstNonBlank(info.DrawingName, "Схема інженерних систем"), x + 10, cy, width - 20, 10, true, Dark);
        cy += 27;
        DrawTextClipped(gfx, FirstNonBlank(info.ObjectName, project.ProjectName), x + 10, cy, width - 20, 10, true, Dark);
        cy += 22;

        if (!string.IsNullOrWhiteSpace(info.ObjectAddress))
        {
            DrawTextClipped(gfx, info.ObjectAddress, x + 10, cy, width - 20, 7.5, false, Muted);
            cy += 20;
        }

        // Штамп винесений униз панелі
        double stampY = y + height - 188;
        // Stamp rows advance 34 pt each: project, customer, designer, revision beside sheet, then
        // date. The date text ends about 165 pt below stampY, inside the 188 pt reserved.
        gfx.DrawLine(new XPen(Dark, 0.8), x, stampY, x + width, stampY);
        double sy = stampY + 10;

        DrawText(gfx, "ПРОЄКТ", x + 10, sy, 5.8, color: Muted);
        DrawText(gfx, FirstNonBlank(info.ProjectNumber, "—"), x + 10, sy + 12, 8.5, true, Dark);
        sy += 34;

        DrawText(gfx, "ЗАМОВНИК", x + 10, sy, 5.8, color: Muted);
        DrawTextClipped(gfx, FirstNonBlank(info.Customer, "—"), x + 10, sy + 12, width - 20, 7.0, false, Dark);
        sy += 34;

        DrawText(gfx, "ПРОЄКТАНТ", x + 10, sy, 5.8, color: Muted);
        // Uses the project's own designer first, then the company profile's designer name, then a
        // dash.
        DrawTextClipped(gfx, FirstNonBlank(info.Designer, company.DesignerName, "—"), x + 10, sy + 12, width - 20, 7.0, false, Dark);
        sy += 34;

        double half = width / 2;
        // The vertical divider starts just above the revision row and runs to the panel bottom. It
        // splits both the revision/sheet row and the date row into halves.
        gfx.DrawLine(new XPen(Border, 0.7), x + half, sy - 4, x + half, y + height);

        DrawText(gfx, "РЕВІЗІЯ", x + 10, sy, 5.8, color: Muted);
        DrawText(gfx, FirstNonBlank(info.Revision, "—"), x + 10, sy + 12, 8, true, Dark);

        DrawText(gfx, "АРКУШ", x + half + 8, sy, 5.8, color: Muted);
        // Sheet number and count each default to "1", giving "1 / 1" when both are blank.
        DrawText(gfx, FirstNonBlank(info.SheetNumber, "1") + " / " + FirstNonBlank(info.SheetCount, "1"), x + half + 8, sy + 12, 9, true, Dark);
        sy += 34;

        DrawText(gfx, "ДАТА", x + 10, sy, 5.8, color: Muted);
        // An unset ProjectDate (the DateTime default) is shown as today's date.
        DrawText(gfx, (info.ProjectDate == default ? DateTime.Today : info.ProjectDate).ToString("dd.MM.yyyy"), x + 10, sy + 12, 7, true, Dark);
        DrawRightText(gfx, FirstNonBlank(company.CompanyName, "CYRERA MEP"), x + width - 10, sy + 12, 6.5, true, Dark);
    }

    private static void DrawLegend(XGraphics gfx, double x, double y)
    {
        (string Name, XColor Color)[] items =
        {
            ("Опалення — подача", XColor.FromArgb(220, 45, 45)),
            ("Опалення — обратка", XColor.FromArgb(35, 95, 210)),
            ("Змішана вода", XColor.FromArgb(145, 65, 190)),
            ("Холодна вода", XColor.FromArgb(0, 155, 125)),
            ("Гаряча вода", XColor.FromArgb(245, 125, 30)),
            ("Циркуляція", XColor.FromArgb(215, 55, 125)),
            ("Каналізація", XColor.FromArgb(80, 90, 100)),
            ("Газ", XColor.FromArgb(220, 175, 0))
        };

        double itemW = 108;
        double itemH = 17;

        gfx.DrawRoundedRectangle(new XPen(Border, 0.5), new XSolidBrush(XColor.FromArgb(245, 255, 255, 255)),
            x - 6, y - 7, itemW * 4 + 12, itemH * 2 + 14, 3, 3);

        for (int i = 0; i < items.Length; i++)
        {
            int col = i % 4;
            int row = i / 4;
            double itemX = x + col * itemW;
            double itemY = y + row * itemH;
            gfx.DrawLine(new XPen(items[i].Color, 3), itemX, itemY + 7, itemX + 18, itemY + 7);
            DrawText(gfx, items[i].Name, itemX + 24, itemY + 2, 6.9, color: Dark);
        }
    }

    private static void DrawTitleBlock(XGraphics gfx, CompanyProfile company, ProjectDocument project, double x, double y, double width, double height)
    {
        var info = project.Info ?? new ProjectInfo();

        gfx.DrawRectangle(new XPen(Dark, 0.8), XBrushes.White, x, y, width, height);

        double col1 = width * 0.63;
        double col2 = width * 0.20;
        gfx.DrawLine(new XPen(Border, 0.7), x + col1, y, x + col1, y + height);
        gfx.DrawLine(new XPen(Border, 0.7), x + col1 + col2, y, x + col1 + col2, y + height);
        gfx.DrawLine(new XPen(Border, 0.7), x, y + 34, x + col1, y + 34);

        DrawText(gfx, FirstNonBlank(info.DrawingName, "Схема інженерних систем"), x + 10, y + 9, 12, true, Dark);
        DrawText(gfx, JoinNonEmpty("  •  ", info.ObjectName, info.ObjectAddress), x + 10, y + 44, 8.3, color: Muted);
        DrawText(gfx, "Замовник: " + FirstNonBlank(info.Customer, "—"), x + 10, y + 61, 7.6, color: Dark);
        DrawText(gfx, "Проєктант: " + FirstNonBlank(info.Designer, company.DesignerName, "—"), x + 10, y + 76, 7.6, color: Dark);

        double projectColumnX = x + col1 + 9;
        DrawText(gfx, "ПРОЄКТ", projectColumnX, y + 9, 6.5, color: Muted);
        DrawText(gfx, FirstNonBlank(info.ProjectNumber, "—"), projectColumnX, y + 22, 10, true, Dark);
        DrawText(gfx, "РЕВІЗІЯ", projectColumnX, y + 45, 6.5, color: Muted);
        DrawText(gfx, FirstNonBlank(info.Revision, "—"), projectColumnX, y + 58, 9, true, Dark);

        double sheetColumnX = x + col1 + col2 + 8;
        DrawText(gfx, "АРКУШ", sheetColumnX, y + 9, 6.5, color: Muted);
        DrawText(gfx, FirstNonBlank(info.SheetNumber, "1") + " / " + FirstNonBlank(info.SheetCount, "1"), sheetColumnX, y + 23, 13, true, Dark);
        DrawText(gfx, "ДАТА", sheetColumnX, y + 50, 6.5, color: Muted);
        DrawText(gfx, (info.ProjectDate == default ? DateTime.Today : info.ProjectDate).ToString("dd.MM.yyyy"), sheetColumnX, y + 64, 8.5, true, Dark);
    }

    /// <summary>
    /// Always emits four section rows in the order pipes, fittings, wires, equipment, even when a
    /// list is empty. Item rows follow their section in the order the specification provides them.
    /// </summary>
    private static List<SpecPdfRow> BuildSpecificationRows(ProjectSpecification specification)
    {
        var rows = new List<SpecPdfRow>();

        rows.Add(SpecPdfRow.Section("ТРУБИ"));
        foreach (var p in specification.Pipes)
        {
            // The description joins manufacturer and system name and then trims, so a blank part
            // leaves no stray space. The 0.## format drops trailing zeros, so DN 20 with a 25.0
            // outside diameter reads "DN20 / Ø25".
            rows.Add(new SpecPdfRow(
                SystemDisplayName(p.SystemKind),
                (p.Manufacturer + " " + p.SystemName).Trim(),
                $"DN{p.DN} / Ø{p.OutsideDiameterMm:0.##}",
                p.SegmentCount.ToString(),
                SystemColor(p.SystemKind)));
        }

        rows.Add(SpecPdfRow.Section("ПЕРЕХОДИ / ФІТИНГИ"));
        foreach (var f in specification.Fittings)
        {
            // A second size is shown only when SizeB is positive: sizes 32 and 25 give "32 × 25",
            // while SizeB 0 gives just "32".
            string size = f.SizeB > 0 ? $"{f.SizeA:0.##} × {f.SizeB:0.##}" : $"{f.SizeA:0.##}";
            rows.Add(new SpecPdfRow(
                FittingDisplayName(f.Kind),
                f.Material,
                size,
                f.Quantity.ToString(),
                XColor.FromArgb(90, 105, 118)));
        }

        rows.Add(SpecPdfRow.Section("ЕЛЕКТРИКА"));
        foreach (var w in specification.Wires)
        {
            // Wire labels come from ElectricalWireNames, and the cross-section is printed with at
            // most two decimals followed by the mm² unit.
            rows.Add(new SpecPdfRow(
                ElectricalWireNames.DisplayName(w.Kind),
                w.CableName,
                $"{w.CrossSectionMm2:0.##} мм²",
                w.SegmentCount.ToString(),
                XColor.FromArgb(245, 166, 35)));
        }

        rows.Add(SpecPdfRow.Section("ОБЛАДНАННЯ"));
        foreach (var e in specification.Equipment)
        {
            // Equipment rows put the article in the size column and use the Brand colour for their
            // stripe.
            rows.Add(new SpecPdfRow(
                e.Name,
                JoinNonEmpty(" ", e.Manufacturer, e.Model),
                e.Article,
                e.Quantity.ToString(),
                Brand));
        }

        return rows;
    }

    /// <summary>
    /// The five fractions bound four columns across the table width. DrawSpecificationRow uses the
    /// same array, so both must change together. On A4 the width is 595 - 60 = 535, so the second
    /// column starts 160.5 pt in.
    /// </summary>
    private static void DrawTableHeader(XGraphics gfx, double x, double y, double width)
    {
        gfx.DrawRectangle(new XSolidBrush(Dark), x, y, width, 22);
        double[] cols = { 0, 0.30, 0.64, 0.86, 1.00 };
        string[] names = { "ПОЗИЦІЯ", "ВИРОБНИК / СИСТЕМА", "РОЗМІР / АРТИКУЛ", "К-СТЬ" };
        for (int i = 0; i < names.Length; i++)
        {
            DrawText(gfx, names[i], x + width * cols[i] + 6, y + 7, 6.5, true, XColors.White);
        }
    }

    private static void DrawSectionRow(XGraphics gfx, SpecPdfRow row, double x, double y, double width)
    {
        gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(239, 243, 247)), x, y, width, 21);
        DrawText(gfx, row.Name, x + 7, y + 6, 7.5, true, Dark);
    }

    /// <summary>
    /// The 4 pt left stripe takes the row colour. Each cell is clipped to its column width minus 12
    /// pt (535 × 0.30 - 12 = 148.5 pt for the name column), and only the quantity cell is bold.
    /// </summary>
    private static void DrawSpecificationRow(XGraphics gfx, SpecPdfRow row, int index, double x, double y, double width)
    {
        gfx.DrawRectangle(new XPen(Border, 0.4), XBrushes.White, x, y, width, 23);
        gfx.DrawRectangle(new XSolidBrush(row.Color), x, y, 4, 23);

        double[] cols = { 0, 0.30, 0.64, 0.86, 1.00 };
        string[] values = { row.Name, row.Description, row.Size, row.Quantity };

        for (int i = 0; i < values.Length; i++)
        {
            double cellX = x + width * cols[i] + 7;
            double cellW = width * (cols[i + 1] - cols[i]) - 12;
            DrawTextClipped(gfx, values[i], cellX, y + 7, cellW, 7.3, i == 3, Dark);
        }
    }

    /// <summary>
    /// Sits 70 pt above the page bottom, inside the 18 pt frame. If the company has no contacts,
    /// the contacts line is drawn as an empty string.
    /// </summary>
    private static void DrawSpecFooter(XGraphics gfx, CompanyProfile company, ProjectDocument project, int pageNumber, double pageW, double pageH)
    {
        double y = pageH - 70;
        gfx.DrawLine(new XPen(Border, 0.7), 30, y, pageW - 30, y);
        DrawText(gfx, FirstNonBlank(company.CompanyName, "Проєктне бюро"), 30, y + 12, 8, true, Dark);
        DrawText(gfx, JoinNonEmpty(" • ", company.Phone, company.Email, company.Website), 30, y + 29, 7, color: Muted);
        DrawRightText(gfx, $"Проєкт: {FirstNonBlank(project.Info?.ProjectNumber, "—")}   |   Сторінка {pageNumber}", pageW - 30, y + 18, 7.5, color: Dark);
    }

    /// <summary>
    /// Draws a Brand-coloured square whose side equals height, with a centred letter, and the
    /// CYRERA MEP label 8 pt to its right, vertically centred on the square.
    /// </summary>
    private static void DrawFallbackLogo(XGraphics gfx, double x, double y, double width, double height)
    {
        gfx.DrawRoundedRectangle(new XSolidBrush(Brand), x, y, height, height, 5, 5);
        DrawCenteredText(gfx, "S", x, y + 2, height, height, 22, true, XColors.White);
        DrawText(gfx, "CYRERA MEP", x + height + 8, y + height / 2 - 7, 9, true, Dark);
    }

    /// <summary>
    /// Scales uniformly by the smaller of the two ratios so the whole image fits, then centres it.
    /// A 200 × 100 pt image in a 100 × 100 box gets scale 0.5, is drawn at 100 × 50 and is shifted
    /// 25 pt down.
    /// </summary>
    private static void DrawImageContained(XGraphics gfx, XImage image, double x, double y, double width, double height)
    {
        double scale = Math.Min(width / image.PointWidth, height / image.PointHeight);
        double w = image.PointWidth * scale;
        double h = image.PointHeight * scale;
        gfx.DrawImage(image, x + (width - w) / 2, y + (height - h) / 2, w, h);
    }

    /// <summary>
    /// Encodes the bitmap as a single PNG frame into memory; ToArray copies the buffer, so the
    /// returned bytes outlive the stream.
    /// </summary>
    private static byte[] BitmapToPng(BitmapSource bitmap)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// y is the top of the text. DrawString places text by baseline, so the baseline is set one
    /// font size below y. Null text is drawn as an empty string, and each call builds a new font
    /// and brush.
    /// </summary>
    private static void DrawText(XGraphics gfx, string text, double x, double y, double size, bool bold = false, XColor? color = null)
    {
        var font = new XFont("Segoe UI", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        gfx.DrawString(text ?? "", font, new XSolidBrush(color ?? Dark), new XPoint(x, y + size));
    }

    /// <summary>
    /// Measures the text in the same font and starts it at right minus its width; 40 pt wide text
    /// with right = 565 starts at 525.
    /// </summary>
    private static void DrawRightText(XGraphics gfx, string text, double right, double y, double size, bool bold = false, XColor? color = null)
    {
        var font = new XFont("Segoe UI", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        var textSize = gfx.MeasureString(text ?? "", font);
        DrawText(gfx, text, right - textSize.Width, y, size, bold, color);
    }

    private static void DrawCenteredText(XGraphics gfx, string text, double x, double y, double width, double height, double size, bool bold, XColor color)
    {
        var font = new XFont("Segoe UI", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        gfx.DrawString(text, font, new XSolidBrush(color), new XRect(x, y, width, height), XStringFormats.Center);
    }

    /// <summary>
    /// Shortens the text until it fits. The first pass drops two characters and adds an ellipsis;
    /// later passes drop the previous ellipsis plus one character, so "Abcdefg" becomes "Abcde…",
    /// then "Abcd…". The loop stops at two characters even if that is still too wide, and TrimEnd
    /// keeps a space from sitting before the ellipsis.
    /// </summary>
    private static void DrawTextClipped(XGraphics gfx, string text, double x, double y, double width, double size, bool bold, XColor color)
    {
        string value = text ?? "";
        var font = new XFont("Segoe UI", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        while (value.Length > 2 && gfx.MeasureString(value, font).Width > width)
        {
            value = value[..^2].TrimEnd() + "…";
        }
        DrawText(gfx, value, x, y, size, bold, color);
    }

    /// <summary>
    /// Returns the first argument that is not null, empty or whitespace, trimmed, or an empty
    /// string when none qualifies. Argument order sets the priority.
    /// </summary>
    private static string FirstNonBlank(params string?[] values)
    {
        return values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim() ?? "";
    }

    /// <summary>
    /// Blank values are dropped and the rest trimmed before joining, so no doubled separators
    /// appear; if every value is blank the result is an empty string.
    /// </summary>
    private static string JoinNonEmpty(string separator, params string?[] values)
    {
        return string.Join(separator, values.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()));
    }

    /// <summary>
    /// Uses the same labels as the drawing legend; unknown kinds fall back to the enum member name.
    /// </summary>
    internal static string SystemDisplayName(MepSystemKind kind)
    {
        return kind switch
        {
            MepSystemKind.HeatingSupply => "Опалення — подача",
            MepSystemKind.HeatingReturn => "Опалення — обратка",
            MepSystemKind.MixedWater => "Змішана вода",
            MepSystemKind.ColdWater => "Холодна вода",
            MepSystemKind.HotWater => "Гаряча вода",
            MepSystemKind.Circulation => "Циркуляція",
            MepSystemKind.Drainage => "Каналізація",
            MepSystemKind.Gas => "Газ",
            _ => kind.ToString()
        };
    }

    /// <summary>
    /// Same colours as the legend entries; unknown kinds get a neutral fallback colour.
    /// </summary>
    internal static XColor SystemColor(MepSystemKind kind)
    {
        return kind switch
        {
            MepSystemKind.HeatingSupply => XColor.FromArgb(220, 45, 45),
            MepSystemKind.HeatingReturn => XColor.FromArgb(35, 95, 210),
            MepSystemKind.MixedWater => XColor.FromArgb(145, 65, 190),
            MepSystemKind.ColdWater => XColor.FromArgb(0, 155, 125),
            MepSystemKind.HotWater => XColor.FromArgb(245, 125, 30),
            MepSystemKind.Circulation => XColor.FromArgb(215, 55, 125),
            MepSystemKind.Drainage => XColor.FromArgb(80, 90, 100),
            MepSystemKind.Gas => XColor.FromArgb(220, 175, 0),
            _ => XColor.FromArgb(100, 110, 120)
        };
    }

    /// <summary>
    /// Only three fitting kinds have a label; any other kind shows its enum name.
    /// </summary>
    private static string FittingDisplayName(AutoFittingKind kind)
    {
        return kind switch
        {
            AutoFittingKind.Elbow90 => "Відвід 90°",
            AutoFittingKind.Tee => "Трійник",
            AutoFittingKind.Reducer => "Перехід",
            _ => kind.ToString()
        };
    }

    /// <summary>
    /// One table line. Section rows carry only a name, use Dark as their colour and set IsSection,
    /// so the paging loop draws them as shaded headers without a stripe.
    /// </summary>
    private sealed record SpecPdfRow(string Name, string Description, string Size, string Quantity, XColor Color, bool IsSection = false)
    {
        public static SpecPdfRow Section(string name) => new(name, "", "", "", Dark, true);
    }
}
