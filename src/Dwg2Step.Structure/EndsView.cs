using Dwg2Step.Core;

namespace Dwg2Step.Structure;

/// <summary>Read-only paired (node, sense) view over an edge's Start and End — senses are always Forward.
/// Avoids a per-call <c>new[] { (Start, Forward), (End, Forward) }</c> for
/// <see cref="EdgeImpl"/>.<see cref="IBrepNode.Children"/>.</summary>
internal sealed class EndsView : IReadOnlyList<(IBrepNode Node, Orientation Sense)>
{
    private readonly EdgeImpl _edge;
    public EndsView(EdgeImpl edge) => _edge = edge;
    /// <summary>
    /// Start and End are read at access time, so reassigning them on the edge is seen here. Only
    /// indices 0 and 1 exist.
    /// </summary>
    public (IBrepNode Node, Orientation Sense) this[int i] => i switch
    {
        0 => (_edge.Start, Orientation.Forward),
        1 => (_edge.End,   Orientation.Forward),
        _ => throw new ArgumentOutOfRangeException(nameof(i)),
    };
    public int Count => 2;
    public IEnumerator<(IBrepNode Node, Orientation Sense)> GetEnumerator()
    { yield return this[0]; yield return this[1]; }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
