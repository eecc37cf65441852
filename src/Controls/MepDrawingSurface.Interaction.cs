/*
 * Drives the editing interaction of the drawing surface. It shares the pipe, wire, element,
 * library-material and text lists with the rest of the class. Mouse-down starts panning, drags,
 * quick-started runs or click-by-click pipe and wire runs. Mouse-move updates the active drag or
 * the dashed preview, and mouse-up ends panning, marquee or drag and rebuilds the automatic
 * fittings. OnRender draws the committed items under a pan-then-zoom transform, with previews and
 * the marquee on top. Undo and Redo keep a single redo slot per kind of item. Placing a library
 * material loads its images and derives its size from them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cyrera.Mep.Models;
using Cyrera.Mep.Services;

namespace Cyrera.Mep.Controls;

public sealed partial class MepDrawingSurface : FrameworkElement
{
    /// <summary>
    /// Looks up a saved pipe size in four stages and returns the first hit. First it tries the
    /// named system by DN and outside diameter, then that system by DN alone. Next it tries every
    /// system by DN and diameter, then every system by DN alone. Finally it falls back to the
    /// default system's first size, so the result is never null. That fallback requires the default
    /// system to have at least one size.
    /// </summary>
    private static PipeSizeSpec ResolvePipeSize(ProjectPipeState saved)
    {
        // A null manufacturer or system name is passed as an empty string, so the lookup always
        // gets two strings.
        PipeSystemDefinition? system = PipeCatalog.FindSystem(saved.Manufacturer ?? "", saved.SystemName ?? "");
        // The outside diameter counts as equal within 0.01 mm, so a stored 25.0 matches a catalog
        // 25.004.
        PipeSizeSpec? size = system?.Sizes.FirstOrDefault(x =>
            x.DN == saved.DN && Math.Abs(x.OutsideDiameterMm - saved.OutsideDiameterMm) < 0.01);
        if (size is null)
        {
            size = system?.Sizes.FirstOrDefault(x => x.DN == saved.DN);
        }

        if (size is null)
        {
            size = PipeCatalog.Systems.SelectMany(x => x.Sizes).FirstOrDefault(x =>
                x.DN == saved.DN && Math.Abs(x.OutsideDiameterMm - saved.OutsideDiameterMm) < 0.01);
        }

        if (size is null)
        {
            size = PipeCatalog.Systems.SelectMany(x => x.Sizes).FirstOrDefault(x => x.DN == saved.DN);
        }

        // Reached with a null size only when no system in the catalog has the saved DN.
        return size ?? PipeCatalog.DefaultSystem.Sizes[0];
    }

    /// <summary>
    /// Returns an empty BitmapImage rather than null for a blank or missing path. Exceptions raised
    /// while decoding an existing file reach the caller.
    /// </summary>
    private static BitmapImage LoadProjectMaterialBitmap(string imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            return new BitmapImage();
        }

        BitmapImage bitmap = new();
        bitmap.BeginInit();
        // OnLoad decodes the whole file during EndInit, so the file is not held open afterwards
        // and the bitmap can be frozen.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        // UriKind.Absolute needs a rooted path; a relative path makes the Uri constructor throw.
        bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
        bitmap.EndInit();
        if (bitmap.CanFreeze)
        {
            // A frozen bitmap is immutable and can be used from threads other than the one that
            // created it.
            bitmap.Freeze();
        }

        return bitmap;
    }

    /// <summary>
    /// Publishes all three counts, redraws, and returns keyboard focus to the surface after a
    /// change made from elsewhere.
    /// </summary>
    private void NotifyStateChanged()
    {
        PipeCountChanged?.Invoke(_pipes.Count);
        ElementCountChanged?.Invoke(ElementCount);
        FittingCountChanged?.Invoke(_autoFittings.Count);
        InvalidateVisual();
        Focus();
    }

    /// <summary>
    /// Empties every committed collection and all three redo slots, so Redo cannot bring back an
    /// item from the cleared drawing. It then resets selections and any unfinished run or drag.
    /// Unlike NotifyStateChanged, it does not take focus.
    /// </summary>
    public void ClearAll()
    {
        _pipes.Clear();
        _wires.Clear();
        _autoFittings.Clear();
        _elements.Clear();
        _libraryMaterials.Clear();
        _texts.Clear();
        _libraryMaterialToPlace = null;
        _redoPipe = null;
        _redoWire = null;
        _redoText = null;
        ClearAllSelections();
        CancelCurrentAction();
        PipeCountChanged?.Invoke(_pipes.Count);
        ElementCountChanged?.Invoke(ElementCount);
        FittingCountChanged?.Invoke(_autoFittings.Count);
        InvalidateVisual();
    }

    /// <summary>
    /// Undo works in priority order. An unfinished run is cancelled first. Otherwise the selected
    /// text is removed; otherwise, in the Wire tool, the last wire. Failing those, the last pipe
    /// goes, or the last wire if there are no pipes.
    /// </summary>
    public void Undo()
    {
        // An unfinished pipe or wire run counts as the step to undo; nothing committed is removed.
        if (_pipeStartWorld.HasValue || _wireStartWorld.HasValue)
        {
            CancelCurrentAction();
            return;
        }

        // All redo slots are cleared first, so at most one slot holds the item this call removes.
        _redoPipe = null;
        _redoWire = null;
        _redoText = null;
        if (_selectedTextIndex >= 0 && _selectedTextIndex < _texts.Count)
        {
            // A copy is kept in the redo slot; Redo then adds another copy of that.
            _redoText = CloneText(_texts[_selectedTextIndex]);
            _texts.RemoveAt(_selectedTextIndex);
            ClearAllSelections();
            ElementCountChanged?.Invoke(ElementCount);
            InvalidateVisual();
            return;
        }

        // In the Wire tool the newest wire is removed even when pipes exist.
        if (Tool == EditorTool.Wire && _wires.Count > 0)
        {
            _redoWire = _wires[^1];
            _wires.RemoveAt(_wires.Count - 1);
            _selectedWireIndex = -1;
            InvalidateVisual();
            return;
        }

        if (_pipes.Count > 0)
        {
            _redoPipe = _pipes[^1];
            _pipes.RemoveAt(_pipes.Count - 1);
            _selectedPipeIndex = -1;
            // Fittings are derived from pipe geometry, so they are rebuilt after the pipe is gone.
            RebuildAutomaticFittings();
            PipeCountChanged?.Invoke(_pipes.Count);
            InvalidateVisual();
        }
        else if (_wires.Count > 0)
        {
            _redoWire = _wires[^1];
            _wires.RemoveAt(_wires.Count - 1);
            _selectedWireIndex = -1;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Restores whichever redo slot is filled, checking text, then pipe, then wire. Because Undo
    /// fills at most one slot, only one branch applies.
    /// </summary>
    public void Redo()
    {
        if (_redoText is not null)
        {
            _texts.Add(CloneText(_redoText));
            _selectedTextIndex = _texts.Count - 1;
            // The restored text becomes selected. Indices already in the multi-selection set are
            // left in place.
            _selectedTextIndices.Add(_selectedTextIndex);
            _redoText = null;
            ElementCountChanged?.Invoke(ElementCount);
            TextSelectionChanged?.Invoke();
            InvalidateVisual();
        }
        else if (_redoPipe is not null)
        {
            _pipes.Add(_redoPipe);
            _redoPipe = null;
            RebuildAutomaticFittings();
            PipeCountChanged?.Invoke(_pipes.Count);
            InvalidateVisual();
        }
        else if (_redoWire is not null)
        {
            _wires.Add(_redoWire);
            _redoWire = null;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Clamps to 0.25–4.0; for example, 5 becomes 4. Pan is left unchanged.
    /// </summary>
    public void SetZoom(double zoom)
    {
        _zoom = Math.Clamp(zoom, 0.25, 4.0);
        ZoomChanged?.Invoke(_zoom);
        InvalidateVisual();
    }

    public void FitHome()
    {
        // With zoom 1 and pan 0, the render transform maps world coordinates one-to-one onto
        // screen pixels.
        _zoom = 1.0;
        _pan = new Vector(0, 0);
        ZoomChanged?.Invoke(_zoom);
        InvalidateVisual();
    }

    /// <summary>
    /// Drops all transient state, including run starts and previews, text placement, a pending
    /// library material, drags, the marquee and the group-drag snapshot. It then releases mouse
    /// capture. Committed items and selections are untouched.
    /// </summary>
    public void CancelCurrentAction()
    {
        _pipeStartWorld = null;
        _pipePreviewWorld = null;
        _wireStartWorld = null;
        _wirePreviewWorld = null;
        _textPlacementMode = false;
        _libraryMaterialToPlace = null;
        _dragMode = DragMode.None;
        _dragOriginalPipe = null;
        _dragOriginalWire = null;
        _isMarqueeSelecting = false;
        ClearGroupDragSnapshot();
        ReleaseMouseCapture();
        Cursor = Cursors.Arrow;
        InvalidateVisual();
    }

    /// <summary>
    /// The background and grid are drawn in screen space before the transforms. Translate is pushed
    /// before scale, so a world point p lands at p × zoom + pan on screen. The draw calls are
    /// ordered as layers: plan at the bottom, then materials, elements, pipes, wires, fittings,
    /// connector glows and texts. The previews and marquee go on top.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(Background, null, new Rect(RenderSize));
        if (ShowGrid)
        {
            DrawGrid(dc);
        }

        dc.PushTransform(new TranslateTransform(_pan.X, _pan.Y));
        dc.PushTransform(new ScaleTransform(_zoom, _zoom));
        DrawPlan(dc);
        DrawLibraryMaterials(dc);
        DrawElements(dc);
        DrawPipes(dc);
        DrawWires(dc);
        DrawAutomaticFittings(dc);
        DrawLibraryConnectorGlows(dc);
        DrawTexts(dc, true);

        // The dashed preview segment appears only while a pipe run has both a start and a preview
        // end.
        if (_pipeStartWorld is { } pipeStart && _pipePreviewWorld is { } pipeEnd)
        {
            Pen previewPen = new(GetSystemBrush(SystemKind), GetZoomAwarePipeWorldSize(2.0, 0.9))
            {
                DashStyle = DashStyles.Dash
            };
            dc.DrawLine(previewPen, pipeStart, pipeEnd);
            DrawEndpoint(dc, pipeStart, GetSystemBrush(SystemKind), false);
            DrawEndpoint(dc, pipeEnd, GetSystemBrush(SystemKind), false);
        }

        if (_wireStartWorld is { } wireStart && _wirePreviewWorld is { } wireEnd)
        {
            Brush previewBrush = GetWireBrush(WireKind, WireCableName);
            Pen previewPen = new(previewBrush, GetFixedWireWorldSize(3.0))
            {
                DashStyle = DashStyles.Dash,
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            dc.DrawLine(previewPen, wireStart, wireEnd);
            DrawWireEndpoint(dc, wireStart, previewBrush);
            DrawWireEndpoint(dc, wireEnd, previewBrush);
        }

        if (_isMarqueeSelecting)
        {
            DrawSelectionMarquee(dc);
        }

        // These two Pops match the two PushTransform calls above.
        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// Publishes the cursor's world position, then takes the first matching branch. The order is:
    /// marquee, group move, panning, text move, material move, element move, wire drag, pipe drag.
    /// Only when none applies does it update a drawing preview.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Point screen = e.GetPosition(this);
        Point world = ScreenToWorld(screen);
        CursorWorldChanged?.Invoke(world);

        if (_isMarqueeSelecting)
        {
            _marqueeCurrentWorld = world;
            RequestInteractiveRedraw();
            e.Handled = true;
            return;
        }

        if (_dragMode == DragMode.MoveSelection)
        {
            // 2 / zoom world units equals two screen pixels; at zoom 0.5 that is 4 world units.
            // Crossing it marks the drag as a real move rather than a click.
            if (Distance(world, _dragStartWorld) > 2 / _zoom)
            {
                _selectionDragMoved = true;
            }

            UpdateGroupSelectionDrag(world);
            RequestInteractiveRedraw();
            e.Handled = true;
            return;
        }

        if (_dragMode != DragMode.None && Distance(world, _dragStartWorld) > 2 / _zoom)
        {
            _selectionDragMoved = true;
        }

        if (_isPanning)
        {
            // Pan is stored in screen pixels, applied before scaling, so the raw screen delta is
            // added without dividing by zoom.
            Vector delta = screen - _lastPanScreen;
            _pan += delta;
            _lastPanScreen = screen;
            RequestInteractiveRedraw();
            return;
        }

        if (_dragMode == DragMode.MoveText && _selectedTextIndex >= 0 && _selectedTextIndex < _texts.Count)
        {
            // The new position is the original plus the total delta since the drag began, not an
            // incremental step, so repeated moves do not accumulate error.
            Vector worldDelta = world - _dragStartWorld;
            _texts[_selectedTextIndex].Position = _dragOriginalTextPosition + worldDelta;
            RequestInteractiveRedraw();
            e.Handled = true;
            return;
        }

        if (_dragMode == DragMode.MoveLibraryMaterial
            && _selectedLibraryMaterialIndex >= 0
            && _selectedLibraryMaterialIndex < _libraryMaterials.Count)
        {
            Vector worldDelta = world - _dragStartWorld;
            Point newPosition = _dragOriginalLibraryMaterialPosition + worldDelta;
            // A library material snaps only when SnapToGrid is on, whereas a dragged element below
            // is always snapped.
            if (SnapToGrid)
            {
                newPosition = Snap(newPosition);
            }

            PlacedLibraryMaterial placed = _libraryMaterials[_selectedLibraryMaterialIndex];
            // Called while placed.Position still holds the old position, before the new one is
            // assigned.
            MoveConnectedEndpointsWithLibraryMaterial(placed, newPosition);
            placed.Position = newPosition;
            RequestInteractiveRedraw();
            e.Handled = true;
            return;
        }

        if (_dragMode == DragMode.MoveElement
            && _selectedElementIndex >= 0
            && _selectedElementIndex < _elements.Count)
        {
            Vector worldDelta = world - _dragStartWorld;
            Point newPosition = _dragOriginalElementPosition + worldDelta;
            _elements[_selectedElementIndex].Position = Snap(newPosition);
            RequestInteractiveRedraw();
            return;
        }

        if (_dragMode == DragMode.MoveWire
            && _selectedWireIndex >= 0
            && _selectedWireIndex < _wires.Count
            && _dragOriginalWire is not null)
        {
            UpdateSelectedWireDrag(world);
            RequestInteractiveRedraw();
            e.Handled = true;
            return;
        }

        if ((_dragMode == DragMode.MovePipe
            || _dragMode == DragMode.MoveStart
            || _dragMode == DragMode.MoveEnd)
            && _selectedPipeIndex >= 0
            && _selectedPipeIndex < _pipes.Count
            && _dragOriginalPipe is not null)
        {
            UpdateSelectedPipeDrag(world);
            RequestInteractiveRedraw();
            return;
        }

        // With no drag active, the preview end of an unfinished run follows the cursor through the
        // smart target.
        if (Tool == EditorTool.Pipe && _pipeStartWorld.HasValue)
        {
            _pipePreviewWorld = GetSmartPipeTarget(_pipeStartWorld.Value, world);
            RequestInteractiveRedraw();
        }
        else if (Tool == EditorTool.Wire && _wireStartWorld.HasValue)
        {
            _wirePreviewWorld = GetSmartWireTarget(_wireStartWorld.Value, world);
            RequestInteractiveRedraw();
        }
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        Point screen = e.GetPosition(this);
        // The right button in any tool, or the left button in the Pan tool, starts panning. The
        // mouse is captured so panning continues outside the control.
        if (e.ChangedButton == MouseButton.Right || (Tool == EditorTool.Pan && e.ChangedButton == MouseButton.Left))
        {
            _isPanning = true;
            _lastPanScreen = screen;
            CaptureMouse();
            Cursor = Cursors.Hand;
            e.Handled = true;
            return;
        }

        if (e.ChangedButton == MouseButton.Middle)
        {
            CancelCurrentAction();
            e.Handled = true;
            return;
        }

        // Only the left button goes on to the editing logic below.
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        // The order of checks decides precedence: text placement, then element placement, then
        // text hit, then double-click on material, then dragging an end of the selected pipe, then
        // quick-starting a run from a connector or endpoint, then select, wire and pipe drawing.
        _escapeCanceledCurrentDrawing = false;
        Point world = ScreenToWorld(screen);
        if (_textPlacementMode)
        {
            PlaceText(world);
            e.Handled = true;
            return;
        }

        if (Tool == EditorTool.PlaceElement)
        {
            if (_libraryMaterialToPlace is not null)
            {
                PlaceLibraryMaterial(_libraryMaterialToPlace, Snap(world));
                _libraryMaterialToPlace = null;
                Tool = EditorTool.Select;
                Cursor = Cursors.Arrow;
            }
            else
            {
                PlaceElement(Snap(world));
            }
            e.Handled = true;
            return;
        }

        if (Tool == EditorTool.Select && HitTestText(world) >= 0)
        {
            BeginSelectionDrag(world);
            e.Handled = true;
            return;
        }

        // ClickCount of 2 or more marks a double-click. A single click on a material falls through
        // to the selection drag below.
        if (Tool == EditorTool.Select && e.ClickCount >= 2 && HitTestLibraryMaterial(world) is var materialHit && materialHit >= 0)
        {
            ToggleLibraryMaterialInnerView(materialHit);
            e.Handled = true;
            return;
        }

        // A press on an end of the selected pipe drags that end; any other pipe end quick-starts
        // a new run below.
        if (Tool == EditorTool.Select && HitTestPipeEnd(world, out _) >= 0)
        {
            BeginSelectionDrag(world);
            e.Handled = true;
            return;
        }

        // Quick-start runs only when no run is already in progress. The || chain stops at the
        // first starter that succeeds, so electrical connectors win over wire ends, pipe ends and
        // plumbing connectors.
        if (_pipeStartWorld is null
            && _wireStartWorld is null
            && (TryQuickStartFromElectricalConnector(world)
                || TryQuickStartFromWireEndpoint(world)
                || TryQuickStartFromPipeEndpoint(world)
                || TryQuickStartFromPlumbingConnector(world)))
        {
            e.Handled = true;
            return;
        }

        if (Tool == EditorTool.Select)
        {
            BeginSelectionDrag(world);
            e.Handled = true;
            return;
        }

        if (Tool == EditorTool.Wire)
        {
            // The first click of a wire run snaps with SnapElectricalPoint; later clicks are aimed
            // relative to the run start.
            Point target = _wireStartWorld is { } wireStart ? GetSmartWireTarget(wireStart, world) : SnapElectricalPoint(world);
            if (_wireStartWorld is null)
            {
                _selectedPipeIndex = -1;
                _selectedWireIndex = -1;
                _selectedElementIndex = -1;
                _selectedLibraryMaterialIndex = -1;
                _wireStartWorld = target;
                _wirePreviewWorld = target;
                CaptureMouse();
            }
            else
            {
                Point start = _wireStartWorld.Value;
                // Segments of 0.5 world units or less are not added. The start still moves to the
                // target, so each click ends one segment and begins the next. For example, clicks
                // at (0,0), (100,0) and (100,50) give two wires.
                if (Distance(start, target) > 0.5)
                {
                    // A null cable name is stored as an empty string.
                    _wires.Add(new ElectricalWireSegment(start, target, WireKind, WireCrossSectionMm2, WireCableName ?? ""));
                    _selectedWireIndex = _wires.Count - 1;
                }
                _wireStartWorld = target;
                _wirePreviewWorld = target;
                RebuildAutomaticFittings();
            }

            InvalidateVisual();
            e.Handled = true;
            return;
        }

        if (Tool != EditorTool.Pipe)
        {
            return;
        }

        // Pipe runs follow the same click-to-chain scheme, with SnapSmart for the first point.
        Point pipeTarget = _pipeStartWorld is { } pipeStart ? GetSmartPipeTarget(pipeStart, world) : SnapSmart(world);
        if (_pipeStartWorld is null)
        {
            _selectedPipeIndex = -1;
            _selectedElementIndex = -1;
            _pipeStartWorld = pipeTarget;
            _pipePreviewWorld = pipeTarget;
            CaptureMouse();
        }
        else
        {
            Point start = _pipeStartWorld.Value;
            if (Distance(start, pipeTarget) > 0.5)
            {
                // The new pipe takes the system, size, material and flow-animation settings
                // current at the moment of the click.
                _pipes.Add(new PipeSegment(start, pipeTarget, SystemKind, SelectedPipeSize, Material, AnimateFlow));
                PipeCountChanged?.Invoke(_pipes.Count);
                RebuildAutomaticFittings();
            }
            _pipeStartWorld = pipeTarget;
            _pipePreviewWorld = pipeTarget;
        }

        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Ends panning, a marquee, or a drag. Fittings are rebuilt once here, since the move handlers
    /// only request a redraw. Capture taken by a drawing run is not released here.
    /// </summary>
    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (_isPanning && (e.ChangedButton == MouseButton.Right || (Tool == EditorTool.Pan && e.ChangedButton == MouseButton.Left)))
        {
            _isPanning = false;
            ReleaseMouseCapture();
            Cursor = Cursors.Arrow;
            e.Handled = true;
            return;
        }

        if (_isMarqueeSelecting && e.ChangedButton == MouseButton.Left)
        {
            FinishMarqueeSelection();
            _isMarqueeSelecting = false;
            ReleaseMouseCapture();
            Cursor = Cursors.Arrow;
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        if (_dragMode != DragMode.None && e.ChangedButton == MouseButton.Left)
        {
            _dragMode = DragMode.None;
            _dragOriginalPipe = null;
            _dragOriginalWire = null;
            ClearGroupDragSnapshot();
            _selectionDragMoved = false;
            ReleaseMouseCapture();
            Cursor = Cursors.Arrow;
            // Dragged pipes or wires may now meet other items at new points, so fittings are
            // derived again.
            RebuildAutomaticFittings();
            InvalidateVisual();
            e.Handled = true;
        }
    }

    /// <summary>
    /// With Ctrl held, the wheel resizes the selected text, or if there is none, the selected
    /// material; text takes priority. Otherwise it zooms about the cursor. Only the sign of Delta
    /// is used, so each event is one step.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        if (ctrl && _selectedTextIndex >= 0 && _selectedTextIndex < _texts.Count)
        {
            PlacedTextAnnotation text = _texts[_selectedTextIndex];
            double factor = e.Delta > 0 ? 1.10 : 1.0 / 1.10;
            // Each step multiplies by 1.1 within 6–240; for example, 12 becomes 13.2.
            text.FontSize = Math.Clamp(text.FontSize * factor, 6, 240);
            TextSelectionChanged?.Invoke();
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        if (ctrl && _selectedLibraryMaterialIndex >= 0 && _selectedLibraryMaterialIndex < _libraryMaterials.Count)
        {
            PlacedLibraryMaterial selectedMaterial = _libraryMaterials[_selectedLibraryMaterialIndex];
            double factor = e.Delta > 0 ? 1.10 : 1.0 / 1.10;
            // Width changes by 1.1 per step within 20–1000, and height keeps the old ratio; for
            // example, 120×90 becomes 132×99.
            double newWidth = Math.Clamp(selectedMaterial.Width * factor, 20, 1000);
            // A zero width falls back to a 1:1 ratio instead of dividing by zero.
            double aspectRatio = selectedMaterial.Width > 0 ? selectedMaterial.Height / selectedMaterial.Width : 1;
            selectedMaterial.Width = newWidth;
            selectedMaterial.Height = newWidth * aspectRatio;
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        Point screen = e.GetPosition(this);
        Point worldBefore = ScreenToWorld(screen);
        double zoomFactor = e.Delta > 0 ? 1.12 : 1 / 1.12;
        _zoom = Math.Clamp(_zoom * zoomFactor, 0.25, 4.0);
        // Keeps the world point under the cursor fixed, using screen = world × zoom + pan. For
        // example, at zoom 1 and pan 0 with the cursor at (100,100), zooming to 1.12 gives pan
        // (−12,−12).
        _pan = new Vector(
            screen.X - worldBefore.X * _zoom,
            screen.Y - worldBefore.Y * _zoom);
        ZoomChanged?.Invoke(_zoom);
        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Records each connector's world position, flips MirrorX, and recomputes the positions.
    /// Connectors that moved by 0.001 or more have their attached pipe or wire ends moved, split by
    /// connector type.
    /// </summary>
    private void MirrorSelectedLibraryMaterial()
    {
        if (_selectedLibraryMaterialIndex < 0 || _selectedLibraryMaterialIndex >= _libraryMaterials.Count)
        {
            return;
        }

        PlacedLibraryMaterial placed = _libraryMaterials[_selectedLibraryMaterialIndex];
        // The match radius is 3 screen pixels, but never below 1.5 world units; at zoom 1 that is
        // 3, and at zoom 4 it is 1.5.
        double tolerance = Math.Max(3.0 / _zoom, 1.5);
        List<(MaterialConnector Connector, Point Position)> before = placed.Material.Connectors
            .Select(connector => (connector, GetLibraryConnectorWorldPosition(placed, connector)))
            .ToList();

        placed.MirrorX = !placed.MirrorX;

        // The moves are applied in one pass: mirroring swaps connectors that face each other, and
        // moving them one at a time would carry the first connector's ends back with the second.
        List<(Point Old, Point New)> pipeMoves = new();
        List<(Point Old, Point New)> wireMoves = new();
        foreach ((MaterialConnector connector, Point oldWorldPoint) in before)
        {
            Point newWorldPoint = GetLibraryConnectorWorldPosition(placed, connector);
            if (Distance(oldWorldPoint, newWorldPoint) < 0.001)
            {
                continue;
            }

            if (IsElectricalConnector(connector))
            {
                wireMoves.Add((oldWorldPoint, newWorldPoint));
            }
            else
            {
                pipeMoves.Add((oldWorldPoint, newWorldPoint));
            }
        }

        MovePipeEnds(pipeMoves, tolerance);
        MoveWireEnds(wireMoves, tolerance);

        RebuildAutomaticFittings();
        InvalidateVisual();
        Focus();
    }

    /// <summary>
    /// Loads the inner image on first use and toggles the inner view only if such an image exists.
    /// A failed load is retried on each call.
    /// </summary>
    private void ToggleLibraryMaterialInnerView(int index)
    {
        if (index < 0 || index >= _libraryMaterials.Count)
        {
            return;
        }

        PlacedLibraryMaterial placed = _libraryMaterials[index];
        if (placed.InnerImage is null)
        {
            placed.InnerImage = TryLoadOptionalBitmap(placed.Material.GetInnerImagePath());
            if (placed.InnerImage is not null)
            {
                placed.InnerOpaqueBoundsNormalized = GetOpaqueBoundsNormalized(placed.InnerImage);
            }
        }

        if (placed.InnerImage is null)
        {
            return;
        }

        placed.ShowsInnerView = !placed.ShowsInnerView;
        InvalidateVisual();
        Focus();
    }

    /// <summary>
    /// Returns null for a blank or missing path and for any exception thrown while loading.
    /// </summary>
    private static BitmapImage? TryLoadOptionalBitmap(string imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            return null;
        }

        try
        {
            BitmapImage bitmap = new();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
            bitmap.EndInit();
            if (bitmap.CanFreeze)
            {
                bitmap.Freeze();
            }

            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fits the image to a width of 120 and caps its height at 180. For example, a 400×800-pixel
    /// image gives height 240, which is capped to 180 with width 90.
    /// </summary>
    private void PlaceLibraryMaterial(LibraryMaterial material, Point position)
    {
        // A missing, unreadable or undecodable image file gives null here, so it cannot throw in the
        // mouse handler.
        BitmapImage? image = TryLoadOptionalBitmap(material.ImagePath);
        if (image == null)
        {
            // With no image, a warning is shown and nothing is placed.
            MessageBox.Show("Не знайдено зображення цього матеріалу.", "CYRERA MEP", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        double width = 120;
        double aspectRatio = image.PixelWidth > 0 ? (double)image.PixelHeight / image.PixelWidth : 1.0;
        double height = width * aspectRatio;
        if (height > 180)
        {
            height = 180;
            width = image.PixelHeight > 0 ? height * image.PixelWidth / image.PixelHeight : 120;
        }

        PlacedLibraryMaterial placed = new()
        {
            Material = material,
            Image = image,
            Position = position,
            Width = width,
            Height = height,
            Rotation = 0,
            MirrorX = false,
            OpaqueBoundsNormalized = GetOpaqueBoundsNormalized(image),
            InnerImage = TryLoadOptionalBitmap(material.GetInnerImagePath()),
            ShowsInnerView = false
        };
        if (placed.InnerImage is not null)
        {
            placed.InnerOpaqueBoundsNormalized = GetOpaqueBoundsNormalized(placed.InnerImage);
        }

        // The new material is added without being selected.
        _libraryMaterials.Add(placed);
        ElementCountChanged?.Invoke(ElementCount);
        InvalidateVisual();
    }

    /// <summary>
    /// Uses the default size for the current ElementToPlace. It selects the new element and clears
    /// the pipe selection; other selections are kept.
    /// </summary>
    private void PlaceElement(Point position)
    {
        Size size = GetDefaultSize(ElementToPlace);
        MepElement element = new()
        {
            Kind = ElementToPlace,
            Position = position,
            Width = size.Width,
            Height = size.Height
        };
        _elements.Add(element);
        _selectedElementIndex = _elements.Count - 1;
        _selectedPipeIndex = -1;
        ElementCountChanged?.Invoke(ElementCount);
        InvalidateVisual();
    }
}
