using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cyrera.Mep.Models;

namespace Cyrera.Mep.Controls;

/// <summary>
/// What a left-button drag on the surface is moving.
/// </summary>
internal enum DragMode
{
    None,
    MovePipe,
    MoveStart,
    MoveEnd,
    MoveWire,
    MoveElement,
    MoveLibraryMaterial,
    MoveText,
    MoveSelection
}

/// <summary>
/// A fitting derived from where pipes meet; Position is the junction in world units and the sizes
/// are outside diameters in mm, SizeB 0 for a single size.
/// </summary>
internal sealed class AutoFitting
{
    public AutoFittingKind Kind { get; init; }
    public Point Position { get; init; }
    public string Material { get; init; } = "";
    public double SizeA { get; init; }
    public double SizeB { get; init; }
    public double RotationDeg { get; init; }
    public MepSystemKind SystemKind { get; init; }
}

/// <summary>
/// A connection point of a built-in element, relative to the element's centre before rotation.
/// </summary>
internal readonly record struct ElementConnectionPoint(Point LocalPosition);

/// <summary>
/// A built-in symbol; Position is its centre and Rotation is in degrees.
/// </summary>
internal sealed class MepElement
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public MepElementKind Kind { get; init; }
    public Point Position { get; set; }
    public double Rotation { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    /// <summary>
    /// Every symbol is joined at the middle of its left and right sides.
    /// </summary>
    public IEnumerable<ElementConnectionPoint> GetConnectionPoints()
    {
        yield return new ElementConnectionPoint(new Point(-Width / 2.0, 0));
        yield return new ElementConnectionPoint(new Point(Width / 2.0, 0));
    }
}

/// <summary>
/// A library material on the drawing. Position is the centre; the opaque bounds are 0..1 fractions
/// of the image that hold visible pixels, used for hit testing.
/// </summary>
internal sealed class PlacedLibraryMaterial
{
    public LibraryMaterial Material { get; set; } = new();
    public BitmapSource? Image { get; set; }
    public Point Position { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
    public bool MirrorX { get; set; }
    public Rect OpaqueBoundsNormalized { get; set; } = new(0, 0, 1, 1);
    public BitmapSource? InnerImage { get; set; }
    public Rect InnerOpaqueBoundsNormalized { get; set; } = new(0, 0, 1, 1);
    public bool ShowsInnerView { get; set; }
}

/// <summary>
/// A text note; Position is its top-left corner in world units.
/// </summary>
internal sealed class PlacedTextAnnotation
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Text { get; set; } = "Текст";
    public Point Position { get; set; }
    public string FontFamily { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 22;
    public Color Color { get; set; } = Color.FromRgb(17, 24, 39);
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
}
