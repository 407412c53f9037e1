using Dwg2Step.Core;

namespace Dwg2Step.Structure;

/// <summary>
/// A body holding one or more lumps, each a child node with its own shell. Distinct from
/// <see cref="SolidImpl"/>, whose children are the shells of a single solid.
/// </summary>
public sealed class MultiLumpBodyImpl : ISolid, IColorHint
{
    /// <summary>
    /// The lumps array is held without copying. The view reads it live and reports every lump as
    /// Forward.
    /// </summary>
    private readonly IBrepNode[] _lumps;
    public AxisPlacement BodyFrame { get; }
    private readonly ForwardView _view;
    public MultiLumpBodyImpl(IBrepNode[] lumps, AxisPlacement bodyFrame, (byte, byte, byte)? color = default) =>
        (_lumps, BodyFrame, _view, Color) = (lumps, bodyFrame, new(lumps), color);
    public (byte, byte, byte)? Color { get; }
    public GeomKind Kind => GeomKind.Body;
    public IReadOnlyList<(IBrepNode Node, Orientation Sense)> Children => _view;
    public object? WrittenAs { get; set; }
}
