/*
 * Value-equal record of one pipe between two WPF points, with its system kind, size, material and
 * flow-animation flag.
 */
using System.Windows;

namespace Cyrera.Mep.Models;

public sealed record PipeSegment(Point Start, Point End, MepSystemKind SystemKind, PipeSizeSpec Size, string Material, bool AnimateFlow);
