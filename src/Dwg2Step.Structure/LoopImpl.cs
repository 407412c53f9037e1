/*
 * A loop kept as parallel edge and sense lists, read live through a pair view, where an edge can
 * be swapped for its pieces.
 */
using Dwg2Step.Core;

namespace Dwg2Step.Structure;

public sealed class LoopImpl : ILoop
{
    /// <summary>
    /// Edges and Senses must stay equal in length, since the view pairs them by index.
    /// </summary>
    public readonly List<IEdge> Edges;
    public readonly List<Orientation> Senses;
    private readonly PairView _view;
    public LoopImpl(IEdge[] edges, Orientation[] senses)
    {
        Edges = new(edges);
        Senses = new(senses);
        _view = new(Edges, Senses);
    }
    public GeomKind Kind => GeomKind.Loop;
    public IReadOnlyList<(IBrepNode Node, Orientation Sense)> Children => _view;
    public object? WrittenAs { get; set; }
    public void Replace(IEdge old, IEdge[] pieces)
    {
        for (int i = Edges.Count - 1; i >= 0; i--)
            if (ReferenceEquals(Edges[i], old))
            {
                var side = Senses[i];
                Edges.RemoveAt(i); Senses.RemoveAt(i);
                // A Reversed use traverses the pieces backward, so they are inserted in reverse
                // order to keep the loop's direction.
                var oriented = side == Orientation.Forward ? pieces : pieces.Reverse().ToArray();
                Edges.InsertRange(i, oriented);
                Senses.InsertRange(i, Enumerable.Repeat(side, oriented.Length));
            }
    }
}
