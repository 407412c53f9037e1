/*
 * A solid node whose children are its shells, each Forward, carrying a body frame and an optional
 * colour.
 */
using Dwg2Step.Core;

namespace Dwg2Step.Structure;

public sealed class SolidImpl : ISolid, IColorHint
{
    private readonly IBrepNode[] _shells;
    public AxisPlacement BodyFrame { get; }
    private readonly ForwardView _view;
    /// <summary>
    /// The view wraps the same array, so element changes show in Children.
    /// </summary>
    public SolidImpl(IBrepNode[] shells, AxisPlacement bodyFrame, (byte, byte, byte)? color = default) =>
        (_shells, BodyFrame, _view, Color) = (shells, bodyFrame, new(shells), color);
    public (byte, byte, byte)? Color { get; }
    public GeomKind Kind => GeomKind.Solid;
    public IReadOnlyList<(IBrepNode Node, Orientation Sense)> Children => _view;
    public object? WrittenAs { get; set; }
}
