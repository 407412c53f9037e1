using Dwg2Step.Core;

namespace Dwg2Step.Structure;

// Mutable composite — rewrite passes add and remove children and flip their sides. Readers iterate it.
public sealed class NodeImpl : IBrepNode, IClosedHint
{
    /// <summary>
    /// Closed defaults to true.
    /// </summary>
    public bool Closed { get; set; } = true;
    public NodeImpl(GeomKind kind, IBrepNode[] children, Orientation[] sides)
    {
        Kind = kind;
        // Children and sides are copied into private lists that stay index-aligned. Every change
        // must touch both lists at the same index.
        _children = new(children);
        _sides = new(sides);
        _view = new(_children, _sides);
    }
    public GeomKind Kind { get; }
    private readonly List<IBrepNode> _children;
    private readonly List<Orientation> _sides;
    private readonly PairView _view;
    public IReadOnlyList<(IBrepNode Node, Orientation Sense)> Children => _view;
    public object? WrittenAs { get; set; }
    public void Remove(IBrepNode child)
    {
        // Only the first matching occurrence is removed, together with its side.
        var i = _children.IndexOf(child);
        if (i >= 0) { _children.RemoveAt(i); _sides.RemoveAt(i); }
    }
    public void Add(IBrepNode child, Orientation side)
    {
        _children.Add(child); _sides.Add(side);
    }

    /// <summary>
    /// The side a <b>child</b> borders this node on, found by identity. Returns Forward for a child not
    /// present.
    /// </summary>
    public Orientation SideOf(IBrepNode child)
    {
        var i = _children.IndexOf(child);
        return i < 0 ? Orientation.Forward : _sides[i];
    }

    /// <summary>
    /// Flips the stored side of the child without touching the child itself. Does nothing for a child
    /// not present.
    /// </summary>
    public void FlipSide(IBrepNode child)
    {
        var i = _children.IndexOf(child);
        if (i < 0) return;
        // Only the stored side changes. The child node and any other occurrence of it keep theirs.
        _sides[i] = _sides[i] == Orientation.Forward ? Orientation.Reversed : Orientation.Forward;
    }
}
