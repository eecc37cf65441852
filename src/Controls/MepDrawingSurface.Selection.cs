using System.Windows;
using System.Windows.Input;
using Cyrera.Mep.Models;

namespace Cyrera.Mep.Controls;

public sealed partial class MepDrawingSurface : FrameworkElement
{
    /// <summary>
    /// Grab reaches in screen pixels, divided by the zoom so thin lines stay easy to pick at any
    /// scale.
    /// </summary>
    private const double PipeEndHitPixels = 8.0;
    private const double LineHitPixels = 6.0;

    private void ClearAllSelections()
    {
        _selectedPipeIndex = -1;
        _selectedWireIndex = -1;
        _selectedElementIndex = -1;
        _selectedLibraryMaterialIndex = -1;
        _selectedTextIndex = -1;

        _selectedPipeIndices.Clear();
        _selectedWireIndices.Clear();
        _selectedElementIndices.Clear();
        _selectedLibraryMaterialIndices.Clear();
        _selectedTextIndices.Clear();
    }

    /// <summary>
    /// Some paths (placing an element, quick starts, undo) set a single index without touching
    /// the sets or leave a removed index behind. Before the sets are read, stale indices are
    /// dropped and the single indices are added, so the sets really hold the whole selection.
    /// </summary>
    private void NormalizeSelectionSets()
    {
        static void Normalize(HashSet<int> set, int single, int count)
        {
            set.RemoveWhere(index => index < 0 || index >= count);
            if (single >= 0 && single < count)
            {
                set.Add(single);
            }
        }

        Normalize(_selectedPipeIndices, _selectedPipeIndex, _pipes.Count);
        Normalize(_selectedWireIndices, _selectedWireIndex, _wires.Count);
        Normalize(_selectedElementIndices, _selectedElementIndex, _elements.Count);
        Normalize(_selectedLibraryMaterialIndices, _selectedLibraryMaterialIndex, _libraryMaterials.Count);
        Normalize(_selectedTextIndices, _selectedTextIndex, _texts.Count);
    }

    private int SelectedItemCount =>
        _selectedPipeIndices.Count
        + _selectedWireIndices.Count
        + _selectedElementIndices.Count
        + _selectedLibraryMaterialIndices.Count
        + _selectedTextIndices.Count;

    /// <summary>
    /// Texts are searched from the last one, which is drawn on top.
    /// </summary>
    private int HitTestText(Point world)
    {
        for (var i = _texts.Count - 1; i >= 0; i--)
        {
            if (GetTextBounds(_texts[i]).Contains(world))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The point is taken into the material's own frame (rotation undone, then the mirror) and
    /// compared with the opaque part of the image, so clicks on transparent margins fall through
    /// to what lies below.
    /// </summary>
    private int HitTestLibraryMaterial(Point world)
    {
        for (var i = _libraryMaterials.Count - 1; i >= 0; i--)
        {
            var placed = _libraryMaterials[i];
            if (placed.Width <= 0 || placed.Height <= 0)
            {
                continue;
            }

            var local = RotatePoint((Point)(world - placed.Position), -placed.Rotation);
            var x = placed.MirrorX ? -local.X : local.X;
            var normalized = new Point(
                (x + placed.Width / 2.0) / placed.Width,
                (local.Y + placed.Height / 2.0) / placed.Height);

            if (placed.OpaqueBoundsNormalized.Contains(normalized))
            {
                return i;
            }
        }

        return -1;
    }

    private int HitTestElement(Point world)
    {
        for (var i = _elements.Count - 1; i >= 0; i--)
        {
            var element = _elements[i];
            var local = RotatePoint((Point)(world - element.Position), -element.Rotation);

            if (Math.Abs(local.X) <= element.Width / 2.0 && Math.Abs(local.Y) <= element.Height / 2.0)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Only the selected pipe's ends can be dragged; a press on any other pipe end quick-starts a
    /// new run instead.
    /// </summary>
    private int HitTestPipeEnd(Point world, out DragMode mode)
    {
        var tolerance = PipeEndHitPixels / _zoom;
        var i = _selectedPipeIndex;
        if (i >= 0 && i < _pipes.Count)
        {
            if (Distance(world, _pipes[i].Start) <= tolerance)
            {
                mode = DragMode.MoveStart;
                return i;
            }

            if (Distance(world, _pipes[i].End) <= tolerance)
            {
                mode = DragMode.MoveEnd;
                return i;
            }
        }

        mode = DragMode.None;
        return -1;
    }

    private int HitTestPipeBody(Point world)
    {
        var tolerance = LineHitPixels / _zoom;
        for (var i = _pipes.Count - 1; i >= 0; i--)
        {
            var pipe = _pipes[i];
            if (Distance(world, ProjectPointToSegment(world, pipe.Start, pipe.End)) <= tolerance)
            {
                return i;
            }
        }

        return -1;
    }

    private int HitTestWireBody(Point world)
    {
        var tolerance = LineHitPixels / _zoom;
        for (var i = _wires.Count - 1; i >= 0; i--)
        {
            var wire = _wires[i];
            if (Distance(world, ProjectPointToSegment(world, wire.Start, wire.End)) <= tolerance)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Left press with the Select tool. The hit order follows what the user most likely means:
    /// text, an end of the selected pipe (to stretch it), library material, element, a pipe body,
    /// a wire body. Ctrl or Shift only toggles the hit item; pressing an item of a multi-selection
    /// moves the whole selection; empty space starts a marquee.
    /// </summary>
    private void BeginSelectionDrag(Point world)
    {
        var previousTextIndex = _selectedTextIndex;
        var toggle = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != ModifierKeys.None;

        var mode = DragMode.None;
        var index = HitTestText(world);
        if (index >= 0)
        {
            mode = DragMode.MoveText;
        }
        else if ((index = HitTestPipeEnd(world, out var endMode)) >= 0)
        {
            mode = endMode;
        }
        else if ((index = HitTestLibraryMaterial(world)) >= 0)
        {
            mode = DragMode.MoveLibraryMaterial;
        }
        else if ((index = HitTestElement(world)) >= 0)
        {
            mode = DragMode.MoveElement;
        }
        else if ((index = HitTestPipeBody(world)) >= 0)
        {
            mode = DragMode.MovePipe;
        }
        else if ((index = HitTestWireBody(world)) >= 0)
        {
            mode = DragMode.MoveWire;
        }

        _dragStartWorld = world;
        _selectionDragMoved = false;

        if (mode == DragMode.None)
        {
            if (toggle)
            {
                NormalizeSelectionSets();
            }
            else
            {
                ClearAllSelections();
            }

            _isMarqueeSelecting = true;
            _marqueeAdditive = toggle;
            _marqueeStartWorld = world;
            _marqueeCurrentWorld = world;
            CaptureMouse();
        }
        else if (toggle)
        {
            NormalizeSelectionSets();
            ToggleSelection(mode, index);
        }
        else
        {
            NormalizeSelectionSets();
            if (SelectedItemCount > 1 && GetSelectionSet(mode).Contains(index))
            {
                BeginGroupSelectionDrag();
            }
            else
            {
                BeginSingleItemDrag(mode, index);
            }
        }

        if (_selectedTextIndex != previousTextIndex)
        {
            TextSelectionChanged?.Invoke();
        }

        InvalidateVisual();
    }

    private HashSet<int> GetSelectionSet(DragMode mode)
    {
        return mode switch
        {
            DragMode.MoveText => _selectedTextIndices,
            DragMode.MoveLibraryMaterial => _selectedLibraryMaterialIndices,
            DragMode.MoveElement => _selectedElementIndices,
            DragMode.MoveWire => _selectedWireIndices,
            _ => _selectedPipeIndices
        };
    }

    /// <summary>
    /// An added item becomes the single selection of its kind; a removed one stops being it, and
    /// if exactly one item of that kind is left, that one takes over.
    /// </summary>
    private void ToggleSelection(DragMode mode, int index)
    {
        var set = GetSelectionSet(mode);
        var added = set.Add(index);
        if (!added)
        {
            set.Remove(index);
        }

        var single = added ? index : set.Count == 1 ? set.First() : -1;

        switch (mode)
        {
            case DragMode.MoveText:
                _selectedTextIndex = single;
                break;
            case DragMode.MoveLibraryMaterial:
                _selectedLibraryMaterialIndex = single;
                break;
            case DragMode.MoveElement:
                _selectedElementIndex = single;
                break;
            case DragMode.MoveWire:
                _selectedWireIndex = single;
                break;
            default:
                _selectedPipeIndex = single;
                break;
        }
    }

    private void BeginSingleItemDrag(DragMode mode, int index)
    {
        ClearAllSelections();
        GetSelectionSet(mode).Add(index);

        switch (mode)
        {
            case DragMode.MoveText:
                _selectedTextIndex = index;
                _dragOriginalTextPosition = _texts[index].Position;
                break;
            case DragMode.MoveLibraryMaterial:
                _selectedLibraryMaterialIndex = index;
                _dragOriginalLibraryMaterialPosition = _libraryMaterials[index].Position;
                break;
            case DragMode.MoveElement:
                _selectedElementIndex = index;
                _dragOriginalElementPosition = _elements[index].Position;
                break;
            case DragMode.MoveWire:
                _selectedWireIndex = index;
                _dragOriginalWire = _wires[index];
                break;
            default:
                _selectedPipeIndex = index;
                _dragOriginalPipe = _pipes[index];
                break;
        }

        _dragMode = mode;
        CaptureMouse();
    }

    /// <summary>
    /// Every frame of a group drag is computed from these snapshots, so the items keep their
    /// relative layout however far and often the mouse moves. Pipes and wires are records, so a
    /// copy of the list is a full snapshot indexed like the live list.
    /// </summary>
    private void BeginGroupSelectionDrag()
    {
        ClearGroupDragSnapshot();

        foreach (var i in _selectedElementIndices)
        {
            _groupOriginalElementPositions[i] = _elements[i].Position;
        }

        foreach (var i in _selectedLibraryMaterialIndices)
        {
            _groupOriginalLibraryMaterialPositions[i] = _libraryMaterials[i].Position;
        }

        foreach (var i in _selectedTextIndices)
        {
            _groupOriginalTextPositions[i] = _texts[i].Position;
        }

        _groupOriginalPipes = _pipes.ToList();
        _groupOriginalWires = _wires.ToList();
        _dragMode = DragMode.MoveSelection;
        CaptureMouse();
    }

    /// <summary>
    /// The offset is snapped rather than each item, so the selection moves in whole grid steps
    /// and keeps its internal layout. Materials are moved first, through the joined-end move, so
    /// pipes and wires connected to them but not selected stay attached; selected runs are then
    /// set from their snapshots.
    /// </summary>
    private void UpdateGroupSelectionDrag(Point world)
    {
        var delta = world - _dragStartWorld;
        if (SnapToGrid)
        {
            delta = (Vector)Snap((Point)delta);
        }

        foreach (var (i, original) in _groupOriginalLibraryMaterialPositions)
        {
            if (i < _libraryMaterials.Count)
            {
                var placed = _libraryMaterials[i];
                var newPosition = original + delta;
                MoveConnectedEndpointsWithLibraryMaterial(placed, newPosition);
                placed.Position = newPosition;
            }
        }

        foreach (var (i, original) in _groupOriginalElementPositions)
        {
            if (i < _elements.Count)
            {
                _elements[i].Position = original + delta;
            }
        }

        foreach (var (i, original) in _groupOriginalTextPositions)
        {
            if (i < _texts.Count)
            {
                _texts[i].Position = original + delta;
            }
        }

        if (_groupOriginalPipes is not null)
        {
            foreach (var i in _selectedPipeIndices)
            {
                if (i < _pipes.Count && i < _groupOriginalPipes.Count)
                {
                    var original = _groupOriginalPipes[i];
                    _pipes[i] = original with { Start = original.Start + delta, End = original.End + delta };
                }
            }
        }

        if (_groupOriginalWires is not null)
        {
            foreach (var i in _selectedWireIndices)
            {
                if (i < _wires.Count && i < _groupOriginalWires.Count)
                {
                    var original = _groupOriginalWires[i];
                    _wires[i] = original with { Start = original.Start + delta, End = original.End + delta };
                }
            }
        }
    }

    /// <summary>
    /// Runs are taken only when wholly inside, items by their centre and texts when any part is
    /// covered. A kind with exactly one selected item also gets it as its single selection, so
    /// nudging, mirroring and the property panels work on it as after a click.
    /// </summary>
    private void FinishMarqueeSelection()
    {
        var previousTextIndex = _selectedTextIndex;
        var rect = new Rect(_marqueeStartWorld, _marqueeCurrentWorld);

        if (_marqueeAdditive)
        {
            NormalizeSelectionSets();
        }
        else
        {
            ClearAllSelections();
        }

        for (var i = 0; i < _pipes.Count; i++)
        {
            if (rect.Contains(_pipes[i].Start) && rect.Contains(_pipes[i].End))
            {
                _selectedPipeIndices.Add(i);
            }
        }

        for (var i = 0; i < _wires.Count; i++)
        {
            if (rect.Contains(_wires[i].Start) && rect.Contains(_wires[i].End))
            {
                _selectedWireIndices.Add(i);
            }
        }

        for (var i = 0; i < _elements.Count; i++)
        {
            if (rect.Contains(_elements[i].Position))
            {
                _selectedElementIndices.Add(i);
            }
        }

        for (var i = 0; i < _libraryMaterials.Count; i++)
        {
            if (rect.Contains(_libraryMaterials[i].Position))
            {
                _selectedLibraryMaterialIndices.Add(i);
            }
        }

        for (var i = 0; i < _texts.Count; i++)
        {
            if (rect.IntersectsWith(GetTextBounds(_texts[i])))
            {
                _selectedTextIndices.Add(i);
            }
        }

        static int SingleOf(HashSet<int> set) => set.Count == 1 ? set.First() : -1;

        _selectedPipeIndex = SingleOf(_selectedPipeIndices);
        _selectedWireIndex = SingleOf(_selectedWireIndices);
        _selectedElementIndex = SingleOf(_selectedElementIndices);
        _selectedLibraryMaterialIndex = SingleOf(_selectedLibraryMaterialIndices);
        _selectedTextIndex = SingleOf(_selectedTextIndices);

        if (_selectedTextIndex != previousTextIndex)
        {
            TextSelectionChanged?.Invoke();
        }
    }

    private void ClearGroupDragSnapshot()
    {
        _groupOriginalElementPositions.Clear();
        _groupOriginalLibraryMaterialPositions.Clear();
        _groupOriginalTextPositions.Clear();
        _groupOriginalPipes = null;
        _groupOriginalWires = null;
    }

    /// <summary>
    /// The new text becomes the only selection, so the text panel can edit it right away, and
    /// placement mode ends after one text.
    /// </summary>
    private void PlaceText(Point world)
    {
        _texts.Add(new PlacedTextAnnotation
        {
            Text = _textToPlace,
            Position = world,
            FontFamily = _textFontFamily,
            FontSize = _textFontSize,
            Color = _textColor,
            Bold = _textBold,
            Italic = _textItalic,
            Underline = _textUnderline
        });

        ClearAllSelections();
        _selectedTextIndex = _texts.Count - 1;
        _selectedTextIndices.Add(_selectedTextIndex);
        StopTextPlacement();

        ElementCountChanged?.Invoke(ElementCount);
        TextPlacementCompleted?.Invoke();
        TextSelectionChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>
    /// The colour is written as #AARRGGBB so transparency survives a save and ParseTextColor can
    /// read it back.
    /// </summary>
    private static ProjectTextState ToProjectTextState(PlacedTextAnnotation text)
    {
        var c = text.Color;
        return new ProjectTextState
        {
            Id = text.Id,
            X = text.Position.X,
            Y = text.Position.Y,
            Text = text.Text,
            FontFamily = text.FontFamily,
            FontSize = text.FontSize,
            Color = $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}",
            Bold = text.Bold,
            Italic = text.Italic,
            Underline = text.Underline
        };
    }

    /// <summary>
    /// The copy keeps the Id, so a text restored by Redo is the same note in saved projects.
    /// </summary>
    private static PlacedTextAnnotation CloneText(PlacedTextAnnotation source)
    {
        return new PlacedTextAnnotation
        {
            Id = source.Id,
            Text = source.Text,
            Position = source.Position,
            FontFamily = source.FontFamily,
            FontSize = source.FontSize,
            Color = source.Color,
            Bold = source.Bold,
            Italic = source.Italic,
            Underline = source.Underline
        };
    }

    /// <summary>
    /// Arrows nudge the selected pipe, wire and material by one grid step (one unit with Shift);
    /// M mirrors the selected material, R reverses the selected pipe's flow, Ctrl+Z and Ctrl+Y
    /// undo and redo, and Escape abandons the run being drawn.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled)
        {
            return;
        }

        var modifiers = Keyboard.Modifiers;
        var ctrl = (modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        var shift = (modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

        switch (e.Key)
        {
            case Key.Left:
            case Key.Right:
            case Key.Up:
            case Key.Down:
                var step = shift || GridSize <= 0 ? 1.0 : GridSize;
                NudgeSelectedPipe(e.Key, step);
                NudgeSelectedWire(e.Key, step);
                NudgeSelectedLibraryMaterial(e.Key, step);
                RebuildAutomaticFittings();
                InvalidateVisual();
                e.Handled = true;
                break;

            case Key.M when !ctrl:
                MirrorSelectedLibraryMaterial();
                e.Handled = true;
                break;

            case Key.R when !ctrl:
                ReverseSelectedPipeFlow(_selectedPipeIndex);
                InvalidateVisual();
                e.Handled = true;
                break;

            case Key.Z when ctrl:
                Undo();
                e.Handled = true;
                break;

            case Key.Y when ctrl:
                Redo();
                e.Handled = true;
                break;

            case Key.Escape:
                CancelCurrentAction();
                _escapeCanceledCurrentDrawing = true;
                e.Handled = true;
                break;
        }
    }
}
