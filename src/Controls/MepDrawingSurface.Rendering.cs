using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cyrera.Mep.Models;
using Cyrera.Mep.Services;

namespace Cyrera.Mep.Controls;

public sealed partial class MepDrawingSurface : FrameworkElement
{
    /// <summary>
    /// Pipe widths follow the outside diameter at one world unit per 5 mm, so a Ø16 pipe is 3.2
    /// units and a Ø110 pipe 22 units wide, next to symbols 60–120 units across.
    /// </summary>
    private const double PipeWorldUnitsPerMm = 0.2;

    /// <summary>
    /// Below this on-screen spacing the grid would turn into a grey wash, so it is not drawn.
    /// </summary>
    private const double MinGridScreenSpacing = 6.0;

    /// <summary>
    /// The flow dashes travel at a fixed world speed, so they move with the drawing when zoomed.
    /// </summary>
    private const double FlowWorldUnitsPerSecond = 30.0;

    /// <summary>
    /// About 30 redraws per second are enough for the flow dashes and keep an idle drawing cheap.
    /// </summary>
    private const long FlowFrameIntervalMs = 33;

    /// <summary>
    /// One 60 Hz frame, with a little slack so frame-timing jitter does not skip a frame.
    /// </summary>
    private const long InteractiveFrameIntervalMs = 15;

    private const double RunLabelFontSize = 10.0;

    private static readonly Color DefaultTextColor = Color.FromRgb(17, 24, 39);
    private static readonly Color SelectionColor = Color.FromRgb(37, 99, 235);
    private static readonly Typeface LabelTypeface = new("Segoe UI");

    private static readonly Dictionary<MepSystemKind, Brush> SystemBrushes = CreateSystemBrushes(1.0);
    private static readonly Dictionary<MepSystemKind, Brush> SystemDarkBrushes = CreateSystemBrushes(0.6);
    private static readonly Dictionary<MepSystemKind, Brush> SystemGlowBrushes = CreateSystemGlowBrushes();
    private static readonly Dictionary<Color, Brush> TextBrushes = new();

    private static readonly Brush SelectionBrush = Frozen(new SolidColorBrush(SelectionColor));
    private static readonly Brush SelectionHaloBrush = Frozen(new SolidColorBrush(Color.FromArgb(90, 37, 99, 235)));
    private static readonly Brush MarqueeFillBrush = Frozen(new SolidColorBrush(Color.FromArgb(40, 37, 99, 235)));
    private static readonly Pen GridPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(38, 15, 23, 42))), 1.0));
    private static readonly Brush SymbolStrokeBrush = Frozen(new SolidColorBrush(Color.FromRgb(31, 41, 55)));
    private static readonly Brush SymbolFillBrush = Frozen(new SolidColorBrush(Color.FromRgb(249, 250, 251)));
    private static readonly Brush MissingImageBrush = Frozen(new SolidColorBrush(Color.FromRgb(100, 110, 120)));
    private static readonly Brush LabelBackgroundBrush = Frozen(new SolidColorBrush(Color.FromArgb(225, 255, 255, 255)));
    private static readonly Brush LabelTextBrush = Frozen(new SolidColorBrush(Color.FromRgb(31, 41, 55)));
    private static readonly Brush PipeHighlightBrush = Frozen(new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)));
    private static readonly Brush FlowDashBrush = Frozen(new SolidColorBrush(Color.FromArgb(170, 255, 255, 255)));
    private static readonly Brush FittingCollarBrush = Frozen(new SolidColorBrush(Color.FromArgb(160, 255, 255, 255)));
    private static readonly Brush WireGlowBrush = CreateGlowBrush(Color.FromRgb(245, 166, 35));

    private static readonly Brush WirePhaseBrush = Frozen(new SolidColorBrush(Color.FromRgb(139, 69, 19)));
    private static readonly Brush WirePhaseL2Brush = Frozen(new SolidColorBrush(Color.FromRgb(25, 25, 25)));
    private static readonly Brush WirePhaseL3Brush = Frozen(new SolidColorBrush(Color.FromRgb(115, 115, 115)));
    private static readonly Brush WireCableBrush = Frozen(new SolidColorBrush(Color.FromRgb(71, 85, 105)));
    private static readonly Brush WireNeutralBrush = Frozen(new SolidColorBrush(Color.FromRgb(30, 100, 220)));
    private static readonly Brush WireEarthBrush = CreateEarthBrush();
    private static readonly Brush WireControlBrush = Frozen(new SolidColorBrush(Color.FromRgb(245, 130, 32)));
    private static readonly Brush WireSignalBrush = Frozen(new SolidColorBrush(Color.FromRgb(140, 150, 160)));
    private static readonly Brush WireBusBrush = Frozen(new SolidColorBrush(Color.FromRgb(139, 92, 246)));

    /// <summary>
    /// Labels repeat the same few strings ("DN20", "Фаза L · 1,5 мм²"), so their layout is kept
    /// instead of being measured again on every frame.
    /// </summary>
    private readonly Dictionary<string, FormattedText> _runLabelCache = new();

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        if (freezable.CanFreeze)
            freezable.Freeze();

        return freezable;
    }

    /// <summary>
    /// The colours are the ones of the PDF export, so the drawing and the specification agree.
    /// </summary>
    private static Color GetSystemColor(MepSystemKind kind)
    {
        var color = ProfessionalPdfService.SystemColor(kind);
        return Color.FromRgb(color.R, color.G, color.B);
    }

    private static Dictionary<MepSystemKind, Brush> CreateSystemBrushes(double brightness)
    {
        var result = new Dictionary<MepSystemKind, Brush>();
        foreach (var kind in Enum.GetValues<MepSystemKind>())
        {
            var color = GetSystemColor(kind);
            var scaled = Color.FromRgb(
                (byte)(color.R * brightness),
                (byte)(color.G * brightness),
                (byte)(color.B * brightness));
            result[kind] = Frozen(new SolidColorBrush(scaled));
        }

        return result;
    }

    private static Dictionary<MepSystemKind, Brush> CreateSystemGlowBrushes()
    {
        var result = new Dictionary<MepSystemKind, Brush>();
        foreach (var kind in Enum.GetValues<MepSystemKind>())
            result[kind] = CreateGlowBrush(GetSystemColor(kind));

        return result;
    }

    /// <summary>
    /// A soft halo that fades to transparent, so a lit connector stands out without hiding the
    /// material under it.
    /// </summary>
    private static Brush CreateGlowBrush(Color color)
    {
        var brush = new RadialGradientBrush();
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(200, color.R, color.G, color.B), 0.0));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(110, color.R, color.G, color.B), 0.45));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1.0));
        return Frozen(brush);
    }

    /// <summary>
    /// A protective earth conductor is green with yellow stripes. The stripes repeat in absolute
    /// world units, so they keep the same pitch on wires of any length and direction.
    /// </summary>
    private static Brush CreateEarthBrush()
    {
        var green = Color.FromRgb(0, 150, 60);
        var yellow = Color.FromRgb(240, 200, 0);
        var brush = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            SpreadMethod = GradientSpreadMethod.Repeat,
            StartPoint = new Point(0, 0),
            EndPoint = new Point(6, 6)
        };
        brush.GradientStops.Add(new GradientStop(green, 0.0));
        brush.GradientStops.Add(new GradientStop(green, 0.5));
        brush.GradientStops.Add(new GradientStop(yellow, 0.5));
        brush.GradientStops.Add(new GradientStop(yellow, 1.0));
        return Frozen(brush);
    }

    private static Brush GetSystemBrush(MepSystemKind kind)
    {
        return SystemBrushes.TryGetValue(kind, out var brush) ? brush : SystemBrushes[MepSystemKind.Drainage];
    }

    private static Brush GetSystemDarkBrush(MepSystemKind kind)
    {
        return SystemDarkBrushes.TryGetValue(kind, out var brush) ? brush : SystemDarkBrushes[MepSystemKind.Drainage];
    }

    /// <summary>
    /// The cable name wins over the kind, because a quick start from an L1/L2/L3 or cable
    /// connector stores the phase in the name while the kind stays PhaseL.
    /// </summary>
    private static Brush GetWireBrush(ElectricalWireKind kind, string? cableName)
    {
        var cable = cableName?.Trim() ?? "";

        if (string.Equals(cable, "L1", StringComparison.OrdinalIgnoreCase))
            return WirePhaseBrush;

        if (string.Equals(cable, "L2", StringComparison.OrdinalIgnoreCase))
            return WirePhaseL2Brush;

        if (string.Equals(cable, "L3", StringComparison.OrdinalIgnoreCase))
            return WirePhaseL3Brush;

        if (IsGenericCable(cable))
            return WireCableBrush;

        return kind switch
        {
            ElectricalWireKind.PhaseL => WirePhaseBrush,
            ElectricalWireKind.NeutralN => WireNeutralBrush,
            ElectricalWireKind.ProtectiveEarthPE => WireEarthBrush,
            ElectricalWireKind.Control => WireControlBrush,
            ElectricalWireKind.Signal => WireSignalBrush,
            ElectricalWireKind.Bus => WireBusBrush,
            _ => WireCableBrush
        };
    }

    /// <summary>
    /// Content is drawn under the zoom, so a width of minScreenPixels / zoom world units is exactly
    /// minScreenPixels on screen. Example: a 2-unit pipe at zoom 0.25 would be 0.5 px, so with a
    /// minimum of 1.5 px it is drawn 6 units wide.
    /// </summary>
    private double GetZoomAwarePipeWorldSize(double worldSize, double minScreenPixels)
    {
        return Math.Max(worldSize, minScreenPixels / RenderZoom);
    }

    /// <summary>
    /// A wire has no physical width on a plan, so it keeps the same thickness on screen at any
    /// zoom. Example: 3 px at zoom 2 is 1.5 world units.
    /// </summary>
    private double GetFixedWireWorldSize(double screenPixels)
    {
        return screenPixels / RenderZoom;
    }

    private static double GetPipeWorldWidth(double outsideDiameterMm)
    {
        return outsideDiameterMm * PipeWorldUnitsPerMm;
    }

    /// <summary>
    /// Converts a screen length to world units for outlines and handles that should look the same
    /// at every zoom.
    /// </summary>
    private double WorldLengthForScreenPixels(double screenPixels)
    {
        return screenPixels / RenderZoom;
    }

    /// <summary>
    /// The PDF and PNG snapshots draw at zoom 1, so the same drawing exports the same way whatever
    /// the screen zoom is.
    /// </summary>
    private double RenderZoom => _exportMode ? 1.0 : _zoom;

    private Pen CreateSelectionPen()
    {
        return new Pen(SelectionBrush, WorldLengthForScreenPixels(1.5))
        {
            DashStyle = DashStyles.Dash
        };
    }

    /// <summary>
    /// Runs on every composited frame. Pointer moves only mark a redraw, and it is done here, so a
    /// fast drag repaints once per frame rather than once per mouse event.
    /// </summary>
    private void OnRendering(object? sender, EventArgs e)
    {
        var now = _animationClock.ElapsedMilliseconds;
        var redraw = false;

        // The Rendering event can be raised more than once for the same frame, and on fast displays
        // far more often than a redraw of a large drawing takes; a pending request simply waits for
        // the next call.
        if (_interactiveRedrawPending && now - _lastInteractiveRenderTimestamp >= InteractiveFrameIntervalMs)
        {
            _interactiveRedrawPending = false;
            _lastInteractiveRenderTimestamp = now;
            // This redraw already shows the current flow phase, so the flow timer restarts too.
            _lastFlowRenderTimestamp = now;
            redraw = true;
        }

        if (AnimateFlow
            && now - _lastFlowRenderTimestamp >= FlowFrameIntervalMs
            && _pipes.Exists(pipe => pipe.AnimateFlow))
        {
            _lastFlowRenderTimestamp = now;
            redraw = true;
        }

        if (redraw)
            InvalidateVisual();
    }

    /// <summary>
    /// Only marks the request; OnRendering carries it out, so the many mouse events of one frame
    /// cost a single repaint.
    /// </summary>
    private void RequestInteractiveRedraw()
    {
        _interactiveRedrawPending = true;
    }

    /// <summary>
    /// The grid is drawn in screen space before the pan and zoom are pushed, so that its lines stay
    /// one pixel thin at every zoom. A world line x = k·GridSize appears at k·GridSize·zoom + pan.
    /// </summary>
    private void DrawGrid(DrawingContext dc)
    {
        var spacing = GridSize * _zoom;
        if (GridSize <= 0 || spacing < MinGridScreenSpacing)
            return;

        var width = RenderSize.Width;
        var height = RenderSize.Height;
        if (width <= 0 || height <= 0)
            return;

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // The first visible index comes from the world coordinate at the left/top edge.
            var firstX = Math.Ceiling(-_pan.X / spacing);
            for (var x = firstX * spacing + _pan.X; x <= width; x += spacing)
            {
                // Half-pixel positions keep a 1 px line on a single pixel column instead of
                // blurring it over two.
                var sx = Math.Round(x) + 0.5;
                ctx.BeginFigure(new Point(sx, 0), false, false);
                ctx.LineTo(new Point(sx, height), true, false);
            }

            var firstY = Math.Ceiling(-_pan.Y / spacing);
            for (var y = firstY * spacing + _pan.Y; y <= height; y += spacing)
            {
                var sy = Math.Round(y) + 0.5;
                ctx.BeginFigure(new Point(0, sy), false, false);
                ctx.LineTo(new Point(width, sy), true, false);
            }
        }

        geometry.Freeze();
        dc.DrawGeometry(null, GridPen, geometry);
    }

    /// <summary>
    /// One plan pixel is one world unit, which is what FitPlanToView and the export bounds assume.
    /// </summary>
    private void DrawPlan(DrawingContext dc)
    {
        if (_planImage == null || _planImage.PixelWidth <= 0 || _planImage.PixelHeight <= 0)
            return;

        dc.DrawImage(_planImage, new Rect(0, 0, _planImage.PixelWidth, _planImage.PixelHeight));
    }

    /// <summary>
    /// ImportState hands in an empty, never-initialised BitmapImage when a material's file is
    /// missing. Such an image has no source, and asking it for pixels or drawing it would throw, so
    /// it is recognised by the missing source before anything else is read.
    /// </summary>
    private static bool IsDrawableBitmap(BitmapSource? image)
    {
        if (image == null)
            return false;

        if (image is BitmapImage { UriSource: null, StreamSource: null })
            return false;

        return image.PixelWidth > 0 && image.PixelHeight > 0;
    }

    /// <summary>
    /// The transforms are pushed as translate, rotate, mirror, so a local point is mirrored first,
    /// then rotated, then moved to Position — the same order GetLibraryConnectorWorldPosition uses,
    /// which keeps the drawn connectors where pipes snap to them.
    /// </summary>
    private void DrawLibraryMaterials(DrawingContext dc)
    {
        Pen? selectionPen = null;
        Pen? missingPen = null;

        for (var i = 0; i < _libraryMaterials.Count; i++)
        {
            var placed = _libraryMaterials[i];
            var useInner = placed.ShowsInnerView && placed.InnerImage != null;
            var image = useInner ? placed.InnerImage : placed.Image;
            var opaque = useInner ? placed.InnerOpaqueBoundsNormalized : placed.OpaqueBoundsNormalized;
            var frame = new Rect(-placed.Width / 2.0, -placed.Height / 2.0, placed.Width, placed.Height);

            dc.PushTransform(new TranslateTransform(placed.Position.X, placed.Position.Y));
            dc.PushTransform(new RotateTransform(placed.Rotation));
            if (placed.MirrorX)
                dc.PushTransform(new ScaleTransform(-1, 1));

            if (IsDrawableBitmap(image))
            {
                dc.DrawImage(image, frame);
            }
            else
            {
                missingPen ??= new Pen(MissingImageBrush, WorldLengthForScreenPixels(1.2));
                dc.DrawRectangle(null, missingPen, frame);
                opaque = new Rect(0, 0, 1, 1);
            }

            if (IsShownSelected(i, _selectedLibraryMaterialIndex, _selectedLibraryMaterialIndices))
            {
                // The outline follows the visible pixels, not the transparent margin of the file.
                selectionPen ??= CreateSelectionPen();
                var outline = new Rect(
                    frame.X + opaque.X * frame.Width,
                    frame.Y + opaque.Y * frame.Height,
                    opaque.Width * frame.Width,
                    opaque.Height * frame.Height);
                var gap = WorldLengthForScreenPixels(3);
                outline.Inflate(gap, gap);
                dc.DrawRectangle(null, selectionPen, outline);
            }

            if (placed.MirrorX)
                dc.Pop();
            dc.Pop();
            dc.Pop();
        }
    }

    private static Size GetDefaultSize(MepElementKind kind)
    {
        return kind switch
        {
            MepElementKind.Boiler => new Size(80, 100),
            MepElementKind.Pump => new Size(60, 60),
            MepElementKind.Radiator => new Size(90, 50),
            MepElementKind.Valve => new Size(60, 36),
            MepElementKind.ExpansionTank => new Size(60, 80),
            _ => new Size(80, 60)
        };
    }

    /// <summary>
    /// Every symbol is drawn about its centre and joins its pipes at the middle of the left and
    /// right sides, which is where MepElement.GetConnectionPoints puts the connection points.
    /// </summary>
    private void DrawElements(DrawingContext dc)
    {
        if (_elements.Count == 0)
            return;

        var strokePen = new Pen(SymbolStrokeBrush, GetZoomAwarePipeWorldSize(2.0, 1.0))
        {
            LineJoin = PenLineJoin.Round
        };
        Pen? selectionPen = null;

        for (var i = 0; i < _elements.Count; i++)
        {
            var element = _elements[i];
            var w = element.Width;
            var h = element.Height;

            dc.PushTransform(new TranslateTransform(element.Position.X, element.Position.Y));
            dc.PushTransform(new RotateTransform(element.Rotation));

            switch (element.Kind)
            {
                case MepElementKind.Boiler:
                    DrawBoilerSymbol(dc, strokePen, w, h);
                    break;
                case MepElementKind.Pump:
                    DrawPumpSymbol(dc, strokePen, w, h);
                    break;
                case MepElementKind.Radiator:
                    DrawRadiatorSymbol(dc, strokePen, w, h);
                    break;
                case MepElementKind.Valve:
                    DrawValveSymbol(dc, strokePen, w, h);
                    break;
                case MepElementKind.ExpansionTank:
                    DrawExpansionTankSymbol(dc, strokePen, w, h);
                    break;
                default:
                    dc.DrawRectangle(SymbolFillBrush, strokePen, new Rect(-w / 2, -h / 2, w, h));
                    break;
            }

            if (IsShownSelected(i, _selectedElementIndex, _selectedElementIndices))
            {
                selectionPen ??= CreateSelectionPen();
                var outline = new Rect(-w / 2, -h / 2, w, h);
                var gap = WorldLengthForScreenPixels(4);
                outline.Inflate(gap, gap);
                dc.DrawRectangle(null, selectionPen, outline);
            }

            dc.Pop();
            dc.Pop();
        }
    }

    /// <summary>
    /// Short pipe stubs from the body to the two connection points, so a pipe ending there visibly
    /// meets the symbol.
    /// </summary>
    private static void DrawConnectionStubs(DrawingContext dc, Pen pen, double halfWidth, double bodyHalfWidth)
    {
        if (bodyHalfWidth >= halfWidth)
            return;

        dc.DrawLine(pen, new Point(-halfWidth, 0), new Point(-bodyHalfWidth, 0));
        dc.DrawLine(pen, new Point(bodyHalfWidth, 0), new Point(halfWidth, 0));
    }

    private static void DrawBoilerSymbol(DrawingContext dc, Pen pen, double w, double h)
    {
        var bodyHalf = w / 2 * 0.8;
        DrawConnectionStubs(dc, pen, w / 2, bodyHalf);
        var body = new Rect(-bodyHalf, -h / 2, bodyHalf * 2, h);
        var corner = Math.Min(body.Width, body.Height) * 0.08;
        dc.DrawRoundedRectangle(SymbolFillBrush, pen, body, corner, corner);

        // A flame marks the heat source.
        var fw = Math.Min(body.Width, h) * 0.24;
        var fh = h * 0.28;
        var flame = new StreamGeometry();
        using (var ctx = flame.Open())
        {
            ctx.BeginFigure(new Point(0, -fh), true, true);
            ctx.BezierTo(new Point(fw, -fh * 0.1), new Point(fw, fh), new Point(0, fh), true, true);
            ctx.BezierTo(new Point(-fw, fh), new Point(-fw, -fh * 0.1), new Point(0, -fh), true, true);
        }

        flame.Freeze();
        dc.DrawGeometry(GetSystemBrush(MepSystemKind.HeatingSupply), null, flame);
    }

    private static void DrawPumpSymbol(DrawingContext dc, Pen pen, double w, double h)
    {
        var r = Math.Min(w, h) / 2 * 0.9;
        DrawConnectionStubs(dc, pen, w / 2, r);
        dc.DrawEllipse(SymbolFillBrush, pen, new Point(0, 0), r, r);

        // The inscribed triangle points along +X, the pumping direction of the standard symbol.
        var triangle = new StreamGeometry();
        using (var ctx = triangle.Open())
        {
            ctx.BeginFigure(new Point(r, 0), false, true);
            ctx.LineTo(new Point(-r / 2, r * 0.866), true, true);
            ctx.LineTo(new Point(-r / 2, -r * 0.866), true, true);
        }

        triangle.Freeze();
        dc.DrawGeometry(null, pen, triangle);
    }

    private static void DrawRadiatorSymbol(DrawingContext dc, Pen pen, double w, double h)
    {
        var bodyHalf = w / 2 * 0.85;
        DrawConnectionStubs(dc, pen, w / 2, bodyHalf);
        var body = new Rect(-bodyHalf, -h / 2, bodyHalf * 2, h);
        dc.DrawRectangle(SymbolFillBrush, pen, body);

        // Vertical sections, roughly one per 10 units of width.
        var sections = Math.Max(3, (int)Math.Round(body.Width / 10));
        var step = body.Width / sections;
        for (var s = 1; s < sections; s++)
        {
            var x = body.X + s * step;
            dc.DrawLine(pen, new Point(x, body.Y + h * 0.12), new Point(x, body.Bottom - h * 0.12));
        }
    }

    private static void DrawValveSymbol(DrawingContext dc, Pen pen, double w, double h)
    {
        var a = w / 2 * 0.75;
        var b = Math.Min(h / 2, a * 0.6);
        DrawConnectionStubs(dc, pen, w / 2, a);

        // Two triangles meeting at the centre: the usual straight-through valve.
        var bowTie = new StreamGeometry();
        using (var ctx = bowTie.Open())
        {
            ctx.BeginFigure(new Point(-a, -b), true, true);
            ctx.LineTo(new Point(-a, b), true, true);
            ctx.LineTo(new Point(0, 0), true, true);
            ctx.BeginFigure(new Point(a, -b), true, true);
            ctx.LineTo(new Point(a, b), true, true);
            ctx.LineTo(new Point(0, 0), true, true);
        }

        bowTie.Freeze();
        dc.DrawGeometry(SymbolFillBrush, pen, bowTie);

        // The stem and handwheel sit above the body.
        var stemTop = -Math.Min(h / 2, b * 1.6);
        dc.DrawLine(pen, new Point(0, 0), new Point(0, stemTop));
        dc.DrawLine(pen, new Point(-a * 0.4, stemTop), new Point(a * 0.4, stemTop));
    }

    private static void DrawExpansionTankSymbol(DrawingContext dc, Pen pen, double w, double h)
    {
        var bodyHalf = w / 2 * 0.6;
        DrawConnectionStubs(dc, pen, w / 2, bodyHalf);
        var body = new Rect(-bodyHalf, -h / 2, bodyHalf * 2, h);
        dc.DrawRoundedRectangle(SymbolFillBrush, pen, body, bodyHalf, bodyHalf);

        // The membrane splits the gas side from the water side.
        dc.DrawLine(pen, new Point(-bodyHalf, 0), new Point(bodyHalf, 0));
    }

    /// <summary>
    /// Bodies are drawn in one pass and labels and handles in a second, so a later pipe never
    /// covers the label or handle of an earlier one.
    /// </summary>
    private void DrawPipes(DrawingContext dc)
    {
        if (_pipes.Count == 0)
            return;

        // The flow dashes are an on-screen animation and stay off the snapshots.
        var flowOn = AnimateFlow && !_exportMode;
        var flowTravel = _animationClock.Elapsed.TotalSeconds * FlowWorldUnitsPerSecond;

        for (var i = 0; i < _pipes.Count; i++)
        {
            var pipe = _pipes[i];
            var brush = GetSystemBrush(pipe.SystemKind);
            var width = GetZoomAwarePipeWorldSize(GetPipeWorldWidth(pipe.Size.OutsideDiameterMm), 1.5);

            if (IsShownSelected(i, _selectedPipeIndex, _selectedPipeIndices))
            {
                var halo = new Pen(SelectionHaloBrush, width + WorldLengthForScreenPixels(8))
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round
                };
                dc.DrawLine(halo, pipe.Start, pipe.End);
            }

            if (RealisticPipeRendering)
                DrawRealisticPipe(dc, pipe, width);
            else
                dc.DrawLine(CreateRoundPen(brush, width), pipe.Start, pipe.End);

            if (flowOn && pipe.AnimateFlow)
            {
                var dashThickness = Math.Max(width * 0.35, WorldLengthForScreenPixels(1));
                // The dash offset is counted in pen thicknesses. Lowering it slides the pattern
                // forward along the line, so the dashes run from Start to End.
                const double period = 4.0;
                var offset = -(flowTravel / dashThickness % period);
                var flowPen = new Pen(FlowDashBrush, dashThickness)
                {
                    DashStyle = new DashStyle(new[] { 2.0, 2.0 }, offset),
                    DashCap = PenLineCap.Flat
                };
                dc.DrawLine(flowPen, pipe.Start, pipe.End);
            }
        }

        for (var i = 0; i < _pipes.Count; i++)
        {
            var pipe = _pipes[i];
            var brush = GetSystemBrush(pipe.SystemKind);

            if (ShowPipeLabels)
            {
                var label = PipeSizeDisplayMode == PipeSizeDisplayMode.OutsideDiameter
                    ? $"Ø{pipe.Size.OutsideDiameterMm:0.##}"
                    : $"DN{pipe.Size.DN}";
                var width = GetZoomAwarePipeWorldSize(GetPipeWorldWidth(pipe.Size.OutsideDiameterMm), 1.5);
                DrawRunLabel(dc, label, pipe.Start, pipe.End, width / 2, brush);
            }

            if (IsShownSelected(i, _selectedPipeIndex, _selectedPipeIndices))
            {
                DrawEndpoint(dc, pipe.Start, brush, true);
                DrawEndpoint(dc, pipe.End, brush, true);
            }
        }
    }

    private static Pen CreateRoundPen(Brush brush, double thickness)
    {
        return new Pen(brush, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
    }

    /// <summary>
    /// A tube look from three strokes: a darker full-width edge, the base colour inside it, and a
    /// thin light stripe moved towards the top, as if lit from above.
    /// </summary>
    private static void DrawRealisticPipe(DrawingContext dc, PipeSegment pipe, double width)
    {
        dc.DrawLine(CreateRoundPen(GetSystemDarkBrush(pipe.SystemKind), width), pipe.Start, pipe.End);
        dc.DrawLine(CreateRoundPen(GetSystemBrush(pipe.SystemKind), width * 0.7), pipe.Start, pipe.End);

        var direction = pipe.End - pipe.Start;
        var shift = new Vector(0, 0);
        if (direction.Length > 0.001)
        {
            direction.Normalize();
            var normal = new Vector(-direction.Y, direction.X);
            // The normal that points up on screen (negative Y) is the lit side.
            if (normal.Y > 0)
                normal = -normal;
            shift = normal * (width * 0.17);
        }

        dc.DrawLine(CreateRoundPen(PipeHighlightBrush, width * 0.22), pipe.Start + shift, pipe.End + shift);
    }

    private FormattedText GetRunLabelText(string label)
    {
        if (!_runLabelCache.TryGetValue(label, out var text))
        {
            text = new FormattedText(
                label,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                LabelTypeface,
                RunLabelFontSize,
                LabelTextBrush,
                1.0);
            _runLabelCache[label] = text;
        }

        return text;
    }

    /// <summary>
    /// The label sits on a small white plate above the run's middle, turned along the run but never
    /// upside down. Runs shorter than the label get none, since it would cover their ends.
    /// </summary>
    private void DrawRunLabel(DrawingContext dc, string label, Point start, Point end, double clearance, Brush accent)
    {
        var text = GetRunLabelText(label);
        var run = end - start;
        if (run.Length < text.Width + 8)
            return;

        var angle = Math.Atan2(run.Y, run.X) * 180.0 / Math.PI;
        if (angle > 90)
            angle -= 180;
        else if (angle <= -90)
            angle += 180;

        var middle = start + run / 2;
        const double padding = 2.0;
        var plate = new Rect(
            -text.Width / 2 - padding,
            -clearance - WorldLengthForScreenPixels(2) - text.Height - padding * 2,
            text.Width + padding * 2,
            text.Height + padding * 2);

        dc.PushTransform(new TranslateTransform(middle.X, middle.Y));
        dc.PushTransform(new RotateTransform(angle));
        dc.DrawRoundedRectangle(LabelBackgroundBrush, new Pen(accent, WorldLengthForScreenPixels(0.8)), plate, 2, 2);
        dc.DrawText(text, new Point(plate.X + padding, plate.Y + padding));
        dc.Pop();
        dc.Pop();
    }

    private void DrawWires(DrawingContext dc)
    {
        if (_wires.Count == 0)
            return;

        var width = GetFixedWireWorldSize(2.5);

        for (var i = 0; i < _wires.Count; i++)
        {
            var wire = _wires[i];
            if (IsShownSelected(i, _selectedWireIndex, _selectedWireIndices))
                dc.DrawLine(CreateRoundPen(SelectionHaloBrush, width + WorldLengthForScreenPixels(7)), wire.Start, wire.End);

            dc.DrawLine(CreateRoundPen(GetWireBrush(wire.Kind, wire.CableName), width), wire.Start, wire.End);
        }

        for (var i = 0; i < _wires.Count; i++)
        {
            var wire = _wires[i];
            var brush = GetWireBrush(wire.Kind, wire.CableName);

            if (ShowWireLabels)
            {
                var label = $"{ElectricalWireNames.DisplayName(wire.Kind)} · {wire.CrossSectionMm2:0.##} мм²";
                if (!string.IsNullOrWhiteSpace(wire.CableName))
                    label += $" · {wire.CableName.Trim()}";

                DrawRunLabel(dc, label, wire.Start, wire.End, width / 2, brush);
            }

            if (IsShownSelected(i, _selectedWireIndex, _selectedWireIndices))
            {
                DrawWireEndpoint(dc, wire.Start, brush);
                DrawWireEndpoint(dc, wire.End, brush);
            }
        }
    }

    /// <summary>
    /// Fittings are drawn in their own frame, turned by RotationDeg (clockwise on screen, as WPF
    /// rotates): an elbow has its legs along local +X and +Y, a tee its run along the X axis and
    /// its branch along +Y, and a reducer runs along X from SizeA on the −X side to SizeB on +X.
    /// </summary>
    private void DrawAutomaticFittings(DrawingContext dc)
    {
        if (_autoFittings.Count == 0)
            return;

        var collarPen = new Pen(FittingCollarBrush, WorldLengthForScreenPixels(1));

        foreach (var fitting in _autoFittings)
        {
            var brush = GetSystemDarkBrush(fitting.SystemKind);
            // A fitting is a little wider than the pipe it joins, so it reads as a separate part.
            var bodyA = GetZoomAwarePipeWorldSize(GetPipeWorldWidth(fitting.SizeA), 1.5) * 1.45;
            var leg = Math.Max(bodyA * 1.2, WorldLengthForScreenPixels(6));
            var bodyPen = new Pen(brush, bodyA)
            {
                StartLineCap = PenLineCap.Flat,
                EndLineCap = PenLineCap.Flat,
                LineJoin = PenLineJoin.Round
            };

            dc.PushTransform(new TranslateTransform(fitting.Position.X, fitting.Position.Y));
            dc.PushTransform(new RotateTransform(fitting.RotationDeg));

            switch (fitting.Kind)
            {
                case AutoFittingKind.Elbow90:
                {
                    var elbow = new StreamGeometry();
                    using (var ctx = elbow.Open())
                    {
                        ctx.BeginFigure(new Point(leg, 0), false, false);
                        ctx.LineTo(new Point(0, 0), true, true);
                        ctx.LineTo(new Point(0, leg), true, true);
                    }

                    elbow.Freeze();
                    dc.DrawGeometry(null, bodyPen, elbow);
                    dc.DrawLine(collarPen, new Point(leg, -bodyA / 2), new Point(leg, bodyA / 2));
                    dc.DrawLine(collarPen, new Point(-bodyA / 2, leg), new Point(bodyA / 2, leg));
                    break;
                }

                case AutoFittingKind.Tee:
                    dc.DrawLine(bodyPen, new Point(-leg, 0), new Point(leg, 0));
                    dc.DrawLine(bodyPen, new Point(0, 0), new Point(0, leg));
                    dc.DrawLine(collarPen, new Point(-leg, -bodyA / 2), new Point(-leg, bodyA / 2));
                    dc.DrawLine(collarPen, new Point(leg, -bodyA / 2), new Point(leg, bodyA / 2));
                    dc.DrawLine(collarPen, new Point(-bodyA / 2, leg), new Point(bodyA / 2, leg));
                    break;

                case AutoFittingKind.Reducer:
                {
                    var sizeB = fitting.SizeB > 0 ? fitting.SizeB : fitting.SizeA;
                    var bodyB = GetZoomAwarePipeWorldSize(GetPipeWorldWidth(sizeB), 1.5) * 1.45;
                    var cone = new StreamGeometry();
                    using (var ctx = cone.Open())
                    {
                        ctx.BeginFigure(new Point(-leg, -bodyA / 2), true, true);
                        ctx.LineTo(new Point(leg, -bodyB / 2), true, true);
                        ctx.LineTo(new Point(leg, bodyB / 2), true, true);
                        ctx.LineTo(new Point(-leg, bodyA / 2), true, true);
                    }

                    cone.Freeze();
                    dc.DrawGeometry(brush, collarPen, cone);
                    break;
                }
            }

            dc.Pop();
            dc.Pop();
        }
    }

    /// <summary>
    /// While a run is being drawn, the connectors it may end on light up: plumbing connectors for a
    /// pipe, and for a wire only those whose role matches the wire being drawn.
    /// </summary>
    private void DrawLibraryConnectorGlows(DrawingContext dc)
    {
        var drawingPipe = _pipeStartWorld.HasValue;
        var drawingWire = _wireStartWorld.HasValue;
        if (!drawingPipe && !drawingWire)
            return;

        var glowBrush = WireGlowBrush;
        if (drawingPipe && SystemGlowBrushes.TryGetValue(SystemKind, out var systemGlow))
            glowBrush = systemGlow;
        var coreBrush = drawingPipe ? GetSystemBrush(SystemKind) : GetWireBrush(WireKind, WireCableName);
        var glowRadius = WorldLengthForScreenPixels(11);
        var coreRadius = WorldLengthForScreenPixels(3.5);
        var corePen = new Pen(Brushes.White, WorldLengthForScreenPixels(1.2));

        foreach (var placed in _libraryMaterials)
        {
            foreach (var connector in placed.Material.Connectors)
            {
                var fits = drawingPipe
                    ? !IsElectricalConnector(connector)
                    : IsCurrentWireCompatibleWithConnector(connector);
                if (!fits)
                    continue;

                var point = GetLibraryConnectorWorldPosition(placed, connector);
                dc.DrawEllipse(glowBrush, null, point, glowRadius, glowRadius);
                dc.DrawEllipse(coreBrush, corePen, point, coreRadius, coreRadius);
            }
        }
    }

    private static Brush GetTextBrush(Color color)
    {
        if (!TextBrushes.TryGetValue(color, out var brush))
        {
            brush = Frozen(new SolidColorBrush(color));
            TextBrushes[color] = brush;
        }

        return brush;
    }

    /// <summary>
    /// The one layout used for drawing, hit testing, the marquee and the export bounds, so a text
    /// is selected exactly where it is seen.
    /// </summary>
    private static FormattedText CreateFormattedText(PlacedTextAnnotation text)
    {
        var typeface = new Typeface(
            new FontFamily(text.FontFamily),
            text.Italic ? FontStyles.Italic : FontStyles.Normal,
            text.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);

        var formatted = new FormattedText(
            text.Text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            text.FontSize,
            GetTextBrush(text.Color),
            1.0);

        if (text.Underline)
            formatted.SetTextDecorations(TextDecorations.Underline);

        return formatted;
    }

    private static Rect GetTextBounds(PlacedTextAnnotation text)
    {
        var formatted = CreateFormattedText(text);
        return new Rect(text.Position, new Size(formatted.WidthIncludingTrailingWhitespace, formatted.Height));
    }

    /// <summary>
    /// The selection box is drawn only on screen, so an exported drawing never shows it.
    /// </summary>
    private void DrawTexts(DrawingContext dc, bool inPreview)
    {
        Pen? selectionPen = null;

        for (var i = 0; i < _texts.Count; i++)
        {
            var text = _texts[i];
            var formatted = CreateFormattedText(text);
            dc.DrawText(formatted, text.Position);

            if (inPreview && (i == _selectedTextIndex || _selectedTextIndices.Contains(i)))
            {
                selectionPen ??= CreateSelectionPen();
                var box = new Rect(text.Position, new Size(formatted.WidthIncludingTrailingWhitespace, formatted.Height));
                var gap = WorldLengthForScreenPixels(3);
                box.Inflate(gap, gap);
                dc.DrawRectangle(null, selectionPen, box);
            }
        }
    }

    /// <summary>
    /// A selected pipe shows hollow handles that can be dragged; a run being drawn shows solid
    /// dots. Both keep their size on screen at any zoom.
    /// </summary>
    private void DrawEndpoint(DrawingContext dc, Point point, Brush brush, bool selected)
    {
        if (selected)
        {
            var radius = WorldLengthForScreenPixels(5.5);
            dc.DrawEllipse(Brushes.White, new Pen(brush, WorldLengthForScreenPixels(2)), point, radius, radius);
        }
        else
        {
            var radius = WorldLengthForScreenPixels(4);
            dc.DrawEllipse(brush, new Pen(Brushes.White, WorldLengthForScreenPixels(1.2)), point, radius, radius);
        }
    }

    private void DrawWireEndpoint(DrawingContext dc, Point point, Brush brush)
    {
        var radius = WorldLengthForScreenPixels(3.2);
        dc.DrawEllipse(brush, new Pen(Brushes.White, WorldLengthForScreenPixels(1)), point, radius, radius);
    }

    private void DrawSelectionMarquee(DrawingContext dc)
    {
        var rect = new Rect(_marqueeStartWorld, _marqueeCurrentWorld);
        dc.DrawRectangle(MarqueeFillBrush, CreateSelectionPen(), rect);
    }

    /// <summary>
    /// Finds the part of the image that holds visible pixels (alpha above 12), as fractions of the
    /// frame, the same way the inner-view alignment measures it. A fully transparent, empty or
    /// unreadable image — such as the uninitialised placeholder for a missing file — gives the
    /// whole frame, so hit testing still has an area.
    /// </summary>
    private static Rect GetOpaqueBoundsNormalized(BitmapSource? image)
    {
        var whole = new Rect(0, 0, 1, 1);
        if (image == null)
            return whole;

        try
        {
            var width = image.PixelWidth;
            var height = image.PixelHeight;
            if (width <= 0 || height <= 0)
                return whole;

            BitmapSource source = image.Format == PixelFormats.Bgra32
                ? image
                : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            var bounds = ImagePairNormalizationService.GetVisibleBounds(source);
            if (bounds.IsEmpty)
                return whole;

            return new Rect(
                (double)bounds.X / width,
                (double)bounds.Y / height,
                (double)bounds.Width / width,
                (double)bounds.Height / height);
        }
        catch
        {
            // An uninitialised BitmapImage throws when its size or pixels are read.
            return whole;
        }
    }

    /// <summary>
    /// Saved colours are "#AARRGGBB" (as Color.ToString writes them) or "#RRGGBB"; anything else
    /// falls back to the default text colour rather than failing the project load.
    /// </summary>
    private static Color ParseTextColor(string? value)
    {
        var s = value?.Trim() ?? "";
        if (s.Length is 7 or 9
            && s[0] == '#'
            && uint.TryParse(s.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var argb))
        {
            if (s.Length == 7)
                argb |= 0xFF000000;

            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }

        return DefaultTextColor;
    }

    /// <summary>
    /// Selection marks are for the screen only; the PDF and PNG snapshots draw with _exportMode set.
    /// </summary>
    private bool IsShownSelected(int index, int single, HashSet<int> multi)
    {
        return !_exportMode && (index == single || multi.Contains(index));
    }
}
