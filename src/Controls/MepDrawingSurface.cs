/*
 * Holds an MEP drawing in world coordinates (pipes, electrical wires, automatic fittings, symbol
 * elements, placed library materials and text annotations) and shows it on screen through `_zoom`
 * and `_pan`. This part of the class configures the text tool, loads and fits a background plan
 * image, and renders PNG/PDF snapshots. Snapshots call the same `Draw*` routines as normal
 * rendering while `_exportMode` is set. It also converts the whole drawing to and from
 * `DrawingSurfaceState`. Import first empties the surface, then refills every list, then rebuilds
 * fittings from the new pipes before raising the change notifications.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cyrera.Mep.Models;
using Cyrera.Mep.Services;

namespace Cyrera.Mep.Controls;

public sealed partial class MepDrawingSurface : FrameworkElement
{
    /// <summary>
    /// Each list holds world-coordinate items. Selection fields below are plain integer positions
    /// into these lists, so they stay valid only while the lists keep their order.
    /// </summary>
    private readonly List<PipeSegment> _pipes = new();
    private readonly List<ElectricalWireSegment> _wires = new();
    private readonly List<AutoFitting> _autoFittings = new();
    private readonly List<MepElement> _elements = new();
    private readonly List<PlacedLibraryMaterial> _libraryMaterials = new();
    private readonly List<PlacedTextAnnotation> _texts = new();

    /// <summary>
    /// Set by `StartPlacingLibraryMaterial` together with the `PlaceElement` tool. It is the
    /// material that the next placement will add.
    /// </summary>
    private LibraryMaterial? _libraryMaterialToPlace;
    private bool _textPlacementMode;
    /// <summary>
    /// These defaults reappear as fallbacks in `ConfigureTextTool`, `ApplyTextPropertiesToSelected`
    /// and `ImportState`, so blank input always yields this text, the Segoe UI font and size 22.
    /// </summary>
    private string _textToPlace = "Текст";
    private string _textFontFamily = "Segoe UI";
    private double _textFontSize = 22;
    private Color _textColor = DefaultTextColor;
    private bool _textBold;
    private bool _textItalic;
    private bool _textUnderline;
    private bool _interactiveRedrawPending;
    private long _lastInteractiveRenderTimestamp;
    private long _lastFlowRenderTimestamp;

    private readonly Stopwatch _animationClock = Stopwatch.StartNew();

    /// <summary>
    /// -1 means nothing is singly selected. Readers such as `GetSelectedTextState` also check the
    /// index against the list count, so an out-of-range index behaves like no selection.
    /// </summary>
    private int _selectedPipeIndex = -1;
    private int _selectedWireIndex = -1;
    private int _selectedElementIndex = -1;
    private int _selectedLibraryMaterialIndex = -1;
    private int _selectedTextIndex = -1;

    /// <summary>
    /// Multi-selection sets hold list positions and are kept separately from the single-selection
    /// indices above.
    /// </summary>
    private readonly HashSet<int> _selectedPipeIndices = new();
    private readonly HashSet<int> _selectedWireIndices = new();
    private readonly HashSet<int> _selectedElementIndices = new();
    private readonly HashSet<int> _selectedLibraryMaterialIndices = new();
    private readonly HashSet<int> _selectedTextIndices = new();

    /// <summary>
    /// A null start point means no pipe or wire is being drawn. `StartPlacingElement` and
    /// `StartPlacingLibraryMaterial` clear only the pipe pair.
    /// </summary>
    private Point? _pipeStartWorld;
    private Point? _pipePreviewWorld;
    private Point? _wireStartWorld;
    private Point? _wirePreviewWorld;

    private bool _escapeCanceledCurrentDrawing;
    private bool _isPanning;
    private Point _lastPanScreen;
    private bool _isMarqueeSelecting;
    private bool _marqueeAdditive;
    private Point _marqueeStartWorld;
    private Point _marqueeCurrentWorld;
    private readonly Dictionary<int, Point> _groupOriginalElementPositions = new();
    private readonly Dictionary<int, Point> _groupOriginalLibraryMaterialPositions = new();
    private readonly Dictionary<int, Point> _groupOriginalTextPositions = new();
    private List<PipeSegment>? _groupOriginalPipes;
    private List<ElectricalWireSegment>? _groupOriginalWires;

    private DragMode _dragMode;
    private Point _dragStartWorld;
    private bool _selectionDragMoved;
    private PipeSegment? _dragOriginalPipe;
    private ElectricalWireSegment? _dragOriginalWire;
    private Point _dragOriginalElementPosition;
    private Point _dragOriginalLibraryMaterialPosition;
    private Point _dragOriginalTextPosition;

    /// <summary>
    /// Screen position equals world position times `_zoom` plus `_pan`. `FitPlanToView` centres the
    /// plan by setting `_pan` to the screen offset of the world origin.
    /// </summary>
    private double _zoom = 1.0;
    private Vector _pan = new(0, 0);
    private BitmapImage? _planImage;
    /// <summary>
    /// True only while a snapshot is being drawn, so the shared `Draw*` routines can leave
    /// selection marks out.
    /// </summary>
    private bool _exportMode;

    /// <summary>
    /// Each redo slot holds at most one item of its kind.
    /// </summary>
    private PipeSegment? _redoPipe;
    private ElectricalWireSegment? _redoWire;
    private PlacedTextAnnotation? _redoText;

    public event Action<Point>? CursorWorldChanged;
    public event Action<double>? ZoomChanged;
    public event Action<int>? PipeCountChanged;
    public event Action<int>? ElementCountChanged;
    public event Action<int>? FittingCountChanged;
    public event Action? TextSelectionChanged;
    public event Action? TextPlacementCompleted;

    public EditorTool Tool { get; set; }
    public MepSystemKind SystemKind { get; set; }
    /// <summary>
    /// Starts with the first size of the catalog's default system.
    /// </summary>
    public PipeSizeSpec SelectedPipeSize { get; set; } = PipeCatalog.DefaultSystem.Sizes[0];
    public MepElementKind ElementToPlace { get; set; }
    public string Material { get; set; } = "MLCP";
    public PipeSizeDisplayMode PipeSizeDisplayMode { get; set; }
    public bool RealisticPipeRendering { get; set; }
    public bool AnimateFlow { get; set; } = true;
    public bool ShowPipeLabels { get; set; } = true;
    public ElectricalWireKind WireKind { get; set; }
    public string WireCableName { get; set; } = "";
    public double WireCrossSectionMm2 { get; set; } = 1.5;
    public bool ShowWireLabels { get; set; } = true;
    public double GridSize { get; set; } = 20;
    public bool SnapToGrid { get; set; } = true;
    public bool SnapToConnections { get; set; } = true;
    public bool ShowGrid { get; set; } = true;

    /// <summary>
    /// Kept alongside the frozen brush so `CanvasBackgroundColor` can report the colour without
    /// reading the brush.
    /// </summary>
    private Color _canvasBackgroundColor = Color.FromRgb(184,192,200);

    public new Brush Background { get; private set; } = Brushes.Transparent;

    /// <summary>
    /// `Focusable` lets the surface receive keyboard input, and `ClipToBounds` keeps drawing inside
    /// the control. The per-frame `Rendering` handler is attached on `Loaded` and removed on
    /// `Unloaded`. This matters because `CompositionTarget.Rendering` is a static event and would
    /// otherwise keep calling an unloaded surface.
    /// </summary>
    public MepDrawingSurface()
    {
        Focusable = true;
        ClipToBounds = true;
        SetCanvasBackground(_canvasBackgroundColor);

        Loaded += (_, _) => CompositionTarget.Rendering += OnRendering;
        Unloaded += (_, _) => CompositionTarget.Rendering -= OnRendering;
    }

    public Color CanvasBackgroundColor => _canvasBackgroundColor;

    /// <summary>
    /// Freezing makes the brush immutable, so WPF can skip change tracking on it. Every call
    /// replaces `Background` with a new brush and requests a redraw.
    /// </summary>
    public void SetCanvasBackground(Color color)
    {
        _canvasBackgroundColor = color;
        var brush = new SolidColorBrush(color);
        if (brush.CanFreeze)
            brush.Freeze();

        Background = brush;
        InvalidateVisual();
    }

    public int PipeCount => _pipes.Count;
    public int WireCount => _wires.Count;
    /// <summary>
    /// Library materials and texts are counted as elements here, so `ElementCount` is the sum of
    /// three lists.
    /// </summary>
    public int ElementCount => _elements.Count + _libraryMaterials.Count + _texts.Count;
    public int FittingCount => _autoFittings.Count;
    public double Zoom => _zoom;
    public bool IsTextPlacementMode => _textPlacementMode;

    /// <summary>
    /// Only stores the settings for future placements and never touches an already placed text.
    /// Blank text or font fall back to the defaults, and the size is clamped to 6–240, so 300
    /// becomes 240 and 2 becomes 6.
    /// </summary>
    public void ConfigureTextTool(string text, string fontFamily, double fontSize, Color color, bool bold, bool italic, bool underline)
    {
        _textToPlace = string.IsNullOrWhiteSpace(text) ? "Текст" : text;
        _textFontFamily = string.IsNullOrWhiteSpace(fontFamily) ? "Segoe UI" : fontFamily;
        _textFontSize = Math.Clamp(fontSize, 6, 240);
        _textColor = color;
        _textBold = bold;
        _textItalic = italic;
        _textUnderline = underline;
    }

    public void StartPlacingText(string text, string fontFamily, double fontSize, Color color, bool bold, bool italic, bool underline)
    {
        // Cancelling first ends any pipe, wire or drag in progress before the tool switches. Text
        // placement then runs under the `Select` tool with `_textPlacementMode` set, and
        // selections are cleared.
        CancelCurrentAction();
        ConfigureTextTool(text, fontFamily, fontSize, color, bold, italic, underline);
        Tool = EditorTool.Select;
        _textPlacementMode = true;
        ClearAllSelections();
        Cursor = Cursors.IBeam;
        Focus();
        InvalidateVisual();
    }

    /// <summary>
    /// The cursor is reset only if it is still the I-beam set by `StartPlacingText`, so a cursor
    /// chosen by another tool is left alone.
    /// </summary>
    public void StopTextPlacement()
    {
        _textPlacementMode = false;
        if (Equals(Cursor, Cursors.IBeam))
            Cursor = Cursors.Arrow;
    }

    /// <summary>
    /// Returns null when no text is singly selected. Otherwise it returns the selected annotation
    /// converted to its saved form.
    /// </summary>
    public ProjectTextState? GetSelectedTextState()
    {
        if (_selectedTextIndex < 0 || _selectedTextIndex >= _texts.Count)
            return null;

        return ToProjectTextState(_texts[_selectedTextIndex]);
    }

    /// <summary>
    /// Edits the selected annotation in place, using the same blank-value fallbacks and 6–240 size
    /// clamp as `ConfigureTextTool`. It returns false without changes when the index is out of
    /// range.
    /// </summary>
    public bool ApplyTextPropertiesToSelected(string text, string fontFamily, double fontSize, Color color, bool bold, bool italic, bool underline)
    {
        if (_selectedTextIndex < 0 || _selectedTextIndex >= _texts.Count)
            return false;

        var placed = _texts[_selectedTextIndex];
        placed.Text = string.IsNullOrWhiteSpace(text) ? "Текст" : text;
        placed.FontFamily = string.IsNullOrWhiteSpace(fontFamily) ? "Segoe UI" : fontFamily;
        placed.FontSize = Math.Clamp(fontSize, 6, 240);
        placed.Color = color;
        placed.Bold = bold;
        placed.Italic = italic;
        placed.Underline = underline;

        InvalidateVisual();
        return true;
    }

    public event Action<PipeSegment>? PipeQuickPicked;
    public event Action<ElectricalWireSegment>? WireQuickPicked;
    public event Action<ElectricalRole>? ElectricalConnectorQuickPicked;
    public event Action<ConnectorRole>? PlumbingConnectorQuickPicked;

    public bool HasPlanImage => _planImage != null;

    /// <summary>
    /// A null or empty array removes the plan but keeps the current zoom and pan. Otherwise the
    /// bytes are decoded with `OnLoad` caching, so the image is fully read before the stream is
    /// disposed at the end of the method.
    /// </summary>
    public void SetPlanImage(byte[]? imageData)
    {
        if (imageData == null || imageData.Length == 0)
        {
            _planImage = null;
            InvalidateVisual();
            return;
        }

        using var ms = new MemoryStream(imageData, false);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = ms;
        // If decoding fails, the exception leaves `EndInit` before `_planImage` is assigned, so
        // the previous plan stays shown.
        image.EndInit();
        if (image.CanFreeze)
            image.Freeze();

        _planImage = image;
        // A newly loaded plan always refits the view. Clearing the plan does not.
        FitPlanToView();
        InvalidateVisual();
    }

    public void ClearPlanImage()
    {
        _planImage = null;
        InvalidateVisual();
    }

    /// <summary>
    /// Falls back to `FitHome` when there is no usable image or the control has not been laid out
    /// yet (size of 1 or less).
    /// </summary>
    public void FitPlanToView()
    {
        if (_planImage == null || _planImage.PixelWidth <= 0 || _planImage.PixelHeight <= 0 || ActualWidth <= 1 || ActualHeight <= 1)
        {
            FitHome();
            return;
        }

        // Uses pixel size, so one plan pixel is one world unit, matching the plan rectangle in
        // `GetExportWorldBounds`. Example: a 1000×800 view and a 2000×1000 image give min(0.5,
        // 0.8) × 0.94 = 0.47. The image then spans 940×470, so the pan becomes (30, 165).
        var zoomX = ActualWidth / _planImage.PixelWidth;
        var zoomY = ActualHeight / _planImage.PixelHeight;
        _zoom = Math.Clamp(Math.Min(zoomX, zoomY) * 0.94, 0.05, 10.0);
        var imageWidth = _planImage.PixelWidth * _zoom;
        var imageHeight = _planImage.PixelHeight * _zoom;
        _pan = new Vector((ActualWidth - imageWidth) / 2, (ActualHeight - imageHeight) / 2);
        ZoomChanged?.Invoke(_zoom);
        InvalidateVisual();
    }

    /// <summary>
    /// Renders the whole drawing, not the visible view, at roughly 4000 px on the long side.
    /// Padding is max(15, 1.2% of the long side) in world units. Example: 2000×1000 gains 24 on
    /// each side, giving 2048×1048. The scale is then 4000/2048 ≈ 1.953, so the bitmap is 4000×2047
    /// px.
    /// </summary>
    public BitmapSource CreateProfessionalPdfSnapshot()
    {
        var worldRect = GetExportWorldBounds();
        if (worldRect.IsEmpty || worldRect.Width <= 1 || worldRect.Height <= 1)
            worldRect = new Rect(0, 0, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight));

        var worldPadding = Math.Max(15, Math.Max(worldRect.Width, worldRect.Height) * 0.012);
        worldRect.Inflate(worldPadding, worldPadding);

        const double targetLongSide = 4000.0;
        var scale = targetLongSide / Math.Max(worldRect.Width, worldRect.Height);
        // The clamp limits very small drawings to 3× enlargement and very large ones to 0.15×, so
        // the pixel size is not always the target.
        scale = Math.Clamp(scale, 0.15, 3.0);

        var width = Math.Max(1, (int)Math.Ceiling(worldRect.Width * scale));
        var height = Math.Max(1, (int)Math.Ceiling(worldRect.Height * scale));

        // A DPI of 96 × scale lets the visual be drawn in world units (DIPs) while still filling
        // `width`×`height` pixels.
        var rtb = new RenderTargetBitmap(
            width,
            height,
            96 * scale,
            96 * scale,
            PixelFormats.Pbgra32);

        var visual = new DrawingVisual();

        // Selection marks stay off the snapshot.
        _exportMode = true;
        using (var dc = visual.RenderOpen())
        {
            // The white page is drawn before the translation, in output coordinates. The
            // translation then shifts the world rectangle's corner to the origin.
            dc.DrawRectangle(
                Brushes.White,
                null,
                new Rect(0, 0, worldRect.Width, worldRect.Height));

            dc.PushTransform(new TranslateTransform(-worldRect.X, -worldRect.Y));

            // The call order is the layer order: plan at the bottom, then pipes, wires, fittings,
            // library materials, elements, and texts on top.
            DrawPlan(dc);
            DrawPipes(dc);
            DrawWires(dc);
            DrawAutomaticFittings(dc);
            DrawLibraryMaterials(dc);
            DrawElements(dc);
            DrawTexts(dc, inPreview: false);

            dc.Pop();
        }
        _exportMode = false;

        rtb.Render(visual);
        rtb.Freeze();

        return rtb;
    }

    /// <summary>
    /// Works like the PDF snapshot with a caller-chosen long side, clamped to 2000–8000, with 0.6%
    /// padding (at least 10) and scale limits of 0.25–8. Example: 500×300 world becomes 520×320.
    /// The scale 6000/520 ≈ 11.5 is clamped to 8, so the bitmap is 4160×2560.
    /// </summary>
    public BitmapSource CreateHighQualityImageSnapshot(int targetLongSide = 6000)
    {
        var worldRect = GetExportWorldBounds();

        if (worldRect.IsEmpty || worldRect.Width <= 1 || worldRect.Height <= 1)
            worldRect = new Rect(0, 0, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight));

        var worldPadding = Math.Max(10, Math.Max(worldRect.Width, worldRect.Height) * 0.006);
        worldRect.Inflate(worldPadding, worldPadding);

        targetLongSide = Math.Clamp(targetLongSide, 2000, 8000);

        var scale = targetLongSide / Math.Max(worldRect.Width, worldRect.Height);
        scale = Math.Clamp(scale, 0.25, 8.0);

        var width = Math.Max(1, (int)Math.Ceiling(worldRect.Width * scale));
        var height = Math.Max(1, (int)Math.Ceiling(worldRect.Height * scale));

        var rtb = new RenderTargetBitmap(
            width,
            height,
            96 * scale,
            96 * scale,
            PixelFormats.Pbgra32);

        var visual = new DrawingVisual();

        // Selection marks stay off the snapshot.
        _exportMode = true;
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(
                Brushes.White,
                null,
                new Rect(0, 0, worldRect.Width, worldRect.Height));

            dc.PushTransform(new TranslateTransform(-worldRect.X, -worldRect.Y));

            DrawPlan(dc);
            DrawPipes(dc);
            DrawWires(dc);
            DrawAutomaticFittings(dc);
            DrawLibraryMaterials(dc);
            DrawElements(dc);
            DrawTexts(dc, inPreview: false);

            dc.Pop();
        }
        _exportMode = false;

        rtb.Render(visual);
        rtb.Freeze();

        return rtb;
    }

    /// <summary>
    /// Unions the extents of everything drawn, so snapshots frame the content rather than the
    /// current view.
    /// </summary>
    private Rect GetExportWorldBounds()
    {
        Rect? bounds = null;

        void Add(Rect r)
        {
            // Only the X coordinate is checked for NaN or infinity before a rectangle joins the
            // union.
            if (r.IsEmpty || double.IsNaN(r.X) || double.IsInfinity(r.X))
                return;

            bounds = bounds == null ? r : Rect.Union(bounds.Value, r);
        }

        // Pipe and wire ends count as 2×2 squares so a single point still has area. Stroke widths
        // are not added here.
        void AddPoint(Point p)
        {
            Add(new Rect(p.X - 1, p.Y - 1, 2, 2));
        }

        if (_planImage != null && _planImage.PixelWidth > 0 && _planImage.PixelHeight > 0)
            Add(new Rect(0, 0, _planImage.PixelWidth, _planImage.PixelHeight));

        foreach (var pipe in _pipes)
        {
            AddPoint(pipe.Start);
            AddPoint(pipe.End);
        }

        foreach (var wire in _wires)
        {
            AddPoint(wire.Start);
            AddPoint(wire.End);
        }

        foreach (var element in _elements)
        {
            // The square reaches 0.75 × the longer side each way, which exceeds the half-diagonal
            // (at most about 0.707 × the longer side). It therefore holds the element's rectangle
            // at any rotation about `Position`.
            var r = Math.Max(element.Width, element.Height) * 0.75;
            Add(new Rect(element.Position.X - r, element.Position.Y - r, r * 2, r * 2));
        }

        foreach (var material in _libraryMaterials)
        {
            // Library materials use their exact half-diagonal, which covers every rotation about
            // `Position`.
            var r = Math.Sqrt(material.Width * material.Width + material.Height * material.Height) / 2.0;
            Add(new Rect(material.Position.X - r, material.Position.Y - r, r * 2, r * 2));
        }

        foreach (var text in _texts)
        {
            Add(GetTextBounds(text));
        }

        // An empty drawing falls back to the control's size. The final padding is max(8, 0.8% of
        // the long side), on top of the padding each snapshot adds.
        var result = bounds ?? new Rect(0, 0, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight));
        var pad = Math.Max(8, Math.Max(result.Width, result.Height) * 0.008);
        result.Inflate(pad, pad);

        return result;
    }

    /// <summary>
    /// Switches to element placement and drops any pipe being drawn. Pipe placement must restart
    /// afterwards.
    /// </summary>
    public void StartPlacingElement(MepElementKind kind)
    {
        ElementToPlace = kind;
        Tool = EditorTool.PlaceElement;
        _pipeStartWorld = null;
        _pipePreviewWorld = null;
        ClearAllSelections();
        InvalidateVisual();
        Focus();
    }

    /// <summary>
    /// Replaces the material on every placed copy whose Id matches. A null material or an empty Id
    /// does nothing.
    /// </summary>
    public void RefreshPlacedLibraryMaterial(LibraryMaterial? updatedMaterial)
    {
        if (updatedMaterial == null || updatedMaterial.Id == Guid.Empty)
            return;

        var changed = false;

        foreach (var placed in _libraryMaterials)
        {
            if (placed.Material.Id != updatedMaterial.Id)
                continue;

            // A placed variant keeps the base Id, so it takes a fresh snapshot of its own variant.
            var variant = updatedMaterial.Variants.FirstOrDefault(v => v.Id == placed.Material.SelectedVariantId);
            // When the placed copy's variant is no longer among the material's variants, it falls
            // back to the base material.
            placed.Material = variant is null ? updatedMaterial : updatedMaterial.CreateVariantSnapshot(variant);

            // The outer image is reloaded only when the path exists. Otherwise the copy keeps its
            // old image and size.
            if (!string.IsNullOrWhiteSpace(updatedMaterial.ImagePath) &&
                File.Exists(updatedMaterial.ImagePath))
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                // `UriKind.Absolute` requires `ImagePath` to be an absolute path, or the
                // constructor throws.
                image.UriSource = new Uri(updatedMaterial.ImagePath, UriKind.Absolute);
                image.EndInit();

                if (image.CanFreeze)
                    image.Freeze();

                placed.Image = image;
                placed.OpaqueBoundsNormalized = GetOpaqueBoundsNormalized(image);

                if (image.PixelWidth > 0 && image.PixelHeight > 0)
                {
                    // Width is kept and height follows the image's proportions. Example: width 120
                    // and a 400×300 image give height 90.
                    var aspect = (double)image.PixelHeight / image.PixelWidth;
                    placed.Height = placed.Width * aspect;
                }
            }

            // Without an inner image the bounds reset to the full unit rectangle and the inner
            // view is switched off, so nothing tries to draw a missing bitmap.
            placed.InnerImage = TryLoadOptionalBitmap(updatedMaterial.GetInnerImagePath());
            placed.InnerOpaqueBoundsNormalized = placed.InnerImage != null
                ? GetOpaqueBoundsNormalized(placed.InnerImage)
                : new Rect(0, 0, 1, 1);

            if (placed.InnerImage == null)
                placed.ShowsInnerView = false;

            changed = true;
        }

        // Fittings are rebuilt only if some copy changed, since new heights can change where pipes
        // meet materials.
        if (changed)
        {
            RebuildAutomaticFittings();
            InvalidateVisual();
        }
    }

    public void StartPlacingLibraryMaterial(LibraryMaterial material)
    {
        _libraryMaterialToPlace = material;
        Tool = EditorTool.PlaceElement;
        _pipeStartWorld = null;
        _pipePreviewWorld = null;
        ClearAllSelections();
        Cursor = Cursors.Cross;
        InvalidateVisual();
        Focus();
    }

    /// <summary>
    /// Builds a serializable snapshot of every list. Selections, view zoom and pan, and the plan
    /// image are not part of it.
    /// </summary>
    public DrawingSurfaceState ExportState()
    {
        var state = new DrawingSurfaceState();

        foreach (var pipe in _pipes)
        {
            // Manufacturer and system name come from the first catalog system whose sizes contain
            // this pipe's size. Without a match, the manufacturer is empty and the size's own
            // system name is used.
            var systemDefinition = PipeCatalog.Systems.FirstOrDefault(system => system.Sizes.Contains(pipe.Size));
            state.Pipes.Add(new ProjectPipeState
            {
                StartX = pipe.Start.X,
                StartY = pipe.Start.Y,
                EndX = pipe.End.X,
                EndY = pipe.End.Y,
                SystemKind = pipe.SystemKind,
                Manufacturer = systemDefinition?.Manufacturer ?? "",
                SystemName = systemDefinition?.SystemName ?? pipe.Size.FullSystemName,
                MaterialGroup = pipe.Size.MaterialGroup,
                DN = pipe.Size.DN,
                OutsideDiameterMm = pipe.Size.OutsideDiameterMm,
                WallThicknessMm = pipe.Size.WallThicknessMm,
                AnimateFlow = pipe.AnimateFlow
            });
        }

        // Fittings are saved without positions. `ImportState` ignores them and rebuilds fittings
        // from the pipes.
        foreach (var fitting in _autoFittings)
        {
            state.Fittings.Add(new ProjectAutoFittingState
            {
                Kind = fitting.Kind,
                Material = fitting.Material,
                SizeA = fitting.SizeA,
                SizeB = fitting.SizeB,
                RotationDeg = fitting.RotationDeg
            });
        }

        foreach (var wire in _wires)
        {
            state.Wires.Add(new ProjectWireState
            {
                StartX = wire.Start.X,
                StartY = wire.Start.Y,
                EndX = wire.End.X,
                EndY = wire.End.Y,
                Kind = wire.Kind,
                CrossSectionMm2 = wire.CrossSectionMm2,
                CableName = wire.CableName
            });
        }

        foreach (var element in _elements)
        {
            state.Elements.Add(new ProjectElementState
            {
                Id = element.Id,
                Kind = element.Kind,
                X = element.Position.X,
                Y = element.Position.Y,
                Rotation = element.Rotation,
                Width = element.Width,
                Height = element.Height
            });
        }

        foreach (var placedMaterial in _libraryMaterials)
        {
            // The material object itself goes into the state. `ImportState` prefers this snapshot
            // and falls back to an Id-only material.
            state.LibraryMaterials.Add(new ProjectPlacedMaterialState
            {
                MaterialId = placedMaterial.Material.Id,
                MaterialSnapshot = placedMaterial.Material,
                X = placedMaterial.Position.X,
                Y = placedMaterial.Position.Y,
                Width = placedMaterial.Width,
                Height = placedMaterial.Height,
                Rotation = placedMaterial.Rotation,
                ShowsInnerView = placedMaterial.ShowsInnerView
            });
        }

        foreach (var text in _texts)
            state.Texts.Add(ToProjectTextState(text));

        return state;
    }

    public void ImportState(DrawingSurfaceState? state)
    {
        // The old drawing goes whole: its lists, selections, redo slots and any drawing in progress.
        ClearAll();

        // A null state still raises the notifications, so listeners see the emptied surface.
        if (state == null)
        {
            NotifyStateChanged();
            return;
        }

        foreach (var item in state.Pipes)
        {
            // Stored dimensions are turned back into a catalog size by `ResolvePipeSize`. A blank
            // material group takes the size's own group.
            var size = ResolvePipeSize(item);
            _pipes.Add(new PipeSegment(
                new Point(item.StartX, item.StartY),
                new Point(item.EndX, item.EndY),
                item.SystemKind,
                size,
                string.IsNullOrWhiteSpace(item.MaterialGroup) ? size.MaterialGroup : item.MaterialGroup,
                item.AnimateFlow));
        }

        foreach (var item in state.Wires)
        {
            _wires.Add(new ElectricalWireSegment(
                new Point(item.StartX, item.StartY),
                new Point(item.EndX, item.EndY),
                item.Kind,
                item.CrossSectionMm2,
                item.CableName ?? ""));
        }

        foreach (var item in state.Elements)
        {
            // A missing Id gets a new one, and non-positive sizes default to 80×60 so the element
            // stays visible and selectable.
            _elements.Add(new MepElement
            {
                Id = item.Id == Guid.Empty ? Guid.NewGuid() : item.Id,
                Kind = item.Kind,
                Position = new Point(item.X, item.Y),
                Rotation = item.Rotation,
                Width = item.Width > 0 ? item.Width : 80,
                Height = item.Height > 0 ? item.Height : 60
            });
        }

        foreach (var item in state.LibraryMaterials)
        {
            // Without a snapshot, only the Id survives. An empty Id is replaced by the stored
            // `MaterialId` or, failing that, a new one.
            var material = item.MaterialSnapshot ?? new LibraryMaterial { Id = item.MaterialId };
            if (material.Id == Guid.Empty)
                material.Id = item.MaterialId != Guid.Empty ? item.MaterialId : Guid.NewGuid();

            var image = LoadProjectMaterialBitmap(material.ImagePath);
            _libraryMaterials.Add(new PlacedLibraryMaterial
            {
                Material = material,
                Image = image,
                Position = new Point(item.X, item.Y),
                Width = item.Width > 0 ? item.Width : 120,
                Height = item.Height > 0 ? item.Height : 90,
                Rotation = item.Rotation,
                OpaqueBoundsNormalized = GetOpaqueBoundsNormalized(image),
                InnerImage = TryLoadOptionalBitmap(material.GetInnerImagePath()),
                ShowsInnerView = item.ShowsInnerView
            });

            // `[^1]` is the material just added. Inner bounds are computed only when an inner
            // image loaded, otherwise the inner view is forced off.
            var placedMaterial = _libraryMaterials[^1];
            if (placedMaterial.InnerImage != null)
                placedMaterial.InnerOpaqueBoundsNormalized = GetOpaqueBoundsNormalized(placedMaterial.InnerImage);
            else
                placedMaterial.ShowsInnerView = false;
        }

        // A null `Texts` list is treated as empty. A size of 0 or less becomes 22, then all sizes
        // are clamped to 6–240.
        foreach (var item in state.Texts ?? new List<ProjectTextState>())
        {
            _texts.Add(new PlacedTextAnnotation
            {
                Id = item.Id == Guid.Empty ? Guid.NewGuid() : item.Id,
                Text = string.IsNullOrWhiteSpace(item.Text) ? "Текст" : item.Text,
                Position = new Point(item.X, item.Y),
                FontFamily = string.IsNullOrWhiteSpace(item.FontFamily) ? "Segoe UI" : item.FontFamily,
                FontSize = Math.Clamp(item.FontSize > 0 ? item.FontSize : 22, 6, 240),
                Color = ParseTextColor(item.Color),
                Bold = item.Bold,
                Italic = item.Italic,
                Underline = item.Underline
            });
        }

        // Fittings must be rebuilt after all pipes and materials exist, because they are derived
        // from the finished geometry rather than read from the state.
        RebuildAutomaticFittings();
        NotifyStateChanged();
    }
}
