using Dwg2Step.Core;

namespace Dwg2Step.Structure;

/// <summary>
/// Read-only (node, sense) view where every sense is Forward, and the child list is supplied by a
/// delegate. The delegate form covers <see cref="FaceImpl"/> (whose <c>Loops</c> is a public mutable
/// field). SolidImpl and MultiLumpBodyImpl over <c>IBrepNode[]</c> are the other callers. The list
/// must not be mutated through any other reference while the view is alive.
/// </summary>
internal sealed class ForwardView : IReadOnlyList<(IBrepNode Node, Orientation Sense)>
{
    private readonly Func<IReadOnlyList<IBrepNode>> _nodes;
    public ForwardView(IReadOnlyList<IBrepNode> nodes) => _nodes = () => nodes;
    /// <summary>
    /// The delegate reruns on every access, so a replaced Loops array is picked up. Each call
    /// builds one new LoopList wrapper.
    /// </summary>
    public ForwardView(Func<IReadOnlyList<ILoop>> loops) => _nodes = () => new LoopList(loops());
    public (IBrepNode Node, Orientation Sense) this[int i] => (_nodes()[i], Orientation.Forward);
    public int Count => _nodes().Count;
    public IEnumerator<(IBrepNode Node, Orientation Sense)> GetEnumerator()
    { var n = _nodes(); for (int i = 0; i < n.Count; i++) yield return (n[i], Orientation.Forward); }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    private sealed class LoopList(IReadOnlyList<ILoop> loops) : IReadOnlyList<IBrepNode>
    {
        public IBrepNode this[int i] => loops[i];
        public int Count => loops.Count;
        public IEnumerator<IBrepNode> GetEnumerator() => loops.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
