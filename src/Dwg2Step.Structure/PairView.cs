using Dwg2Step.Core;

namespace Dwg2Step.Structure;

/// <summary>
/// Read-only paired (node, sense) view over two parallel lists. No allocation per element access — each
/// [i] call constructs a ValueTuple on the stack. Returned by LoopImpl and NodeImpl so each read does not
/// pay for materialising a ValueTuple[N] array.
/// </summary>
internal sealed class PairView : IReadOnlyList<(IBrepNode Node, Orientation Sense)>
{
    private readonly IReadOnlyList<IBrepNode> _nodes;
    private readonly IReadOnlyList<Orientation> _senses;

    public PairView(IReadOnlyList<IBrepNode> nodes, IReadOnlyList<Orientation> senses) =>
        (_nodes, _senses) = (nodes, senses);

    /// <summary>
    /// Edges are wrapped rather than copied, so the view follows later changes to the loop's lists.
    /// </summary>
    public PairView(IReadOnlyList<IEdge> edges, IReadOnlyList<Orientation> senses) : this(new EdgeList(edges), senses) { }

    /// <summary>
    /// Count comes from the nodes list alone, so both lists must stay the same length. A shorter
    /// senses list throws on index.
    /// </summary>
    public (IBrepNode Node, Orientation Sense) this[int i] => (_nodes[i], _senses[i]);
    public int Count => _nodes.Count;
    public IEnumerator<(IBrepNode Node, Orientation Sense)> GetEnumerator()
    { for (int i = 0; i < Count; i++) yield return this[i]; }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    // Thin covariance shim for IReadOnlyList<IEdge> → IReadOnlyList<IBrepNode>. Avoids per-element
    // allocation for the LoopImpl[.Edges + .Senses] case.
    private sealed class EdgeList : IReadOnlyList<IBrepNode>
    {
        private readonly IReadOnlyList<IEdge> _edges;
        public EdgeList(IReadOnlyList<IEdge> edges) => _edges = edges;
        public IBrepNode this[int i] => _edges[i];
        public int Count => _edges.Count;
        /// <summary>
        /// IEnumerator&lt;IEdge&gt; converts covariantly to IEnumerator&lt;IBrepNode&gt;, so no
        /// wrapper is built for enumeration.
        /// </summary>
        public IEnumerator<IBrepNode> GetEnumerator() => _edges.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
