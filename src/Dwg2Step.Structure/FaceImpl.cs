/*
 * A face node: a surface with its axis placement and boundary loops, offered to tree readers as
 * children whose senses are all Forward.
 */
using Dwg2Step.Core;

namespace Dwg2Step.Structure;

public sealed class FaceImpl : IFace, IDebugTagged, IUvHint, ISidedHint, ISurfaceRecord
{
    public ILoop[] Loops;
    public (double, double, double, double)? UvRange { get; set; }
    public IReadOnlyList<bool>? BoundOrientations { get; set; }
    public bool DoubleSided { get; init; }
    public bool NormalInverted { get; init; }
    public List<double>? SpindleApexU { get; set; }
    public int SurfaceRecord { get; set; } = -1;
    private readonly ForwardView _view;
    /// <summary>
    /// The view reads the Loops field through a delegate on each access, so assigning a new array
    /// to Loops later still shows in Children.
    /// </summary>
    public FaceImpl(ISurface surface, AxisPlacement axis, ILoop[] loops) =>
        (Surface, Axis, Loops, _view) = (surface, axis, loops, new(() => Loops));
    public string? DebugInfo { get; init; }
    public ISurface Surface { get; set; }
    public AxisPlacement Axis { get; set; }
    public GeomKind Kind => GeomKind.Face;
    public IReadOnlyList<(IBrepNode Node, Orientation Sense)> Children => _view;
    public object? WrittenAs { get; set; }
    public Orientation Sense { get; set; }
}
