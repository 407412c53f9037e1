using Dwg2Step.Core;
using Dwg2Step.Structure;

namespace Dwg2Step.Repairs;

/// <summary>
/// The working state of a healing pass: the faces and loops gathered from a body,
/// the shell each face hangs from, and the widest gap healed so far.
/// </summary>
public sealed class RepairContext
{
    /// <summary>The width at or under which a sliver is removed.</summary>
    public const double SliverWidth = 0.01;

    private readonly Action<string> _warn;

    public RepairContext(IBrepNode body, Action<string>? warn = null)
    {
        // A missing sink becomes a no-op, so Warn can always be called without a null check.
        _warn = warn ?? (_ => { });
        // The root has no enclosing shell.
        Collect(body, null);
    }

    /// <summary>Every face reachable from the body, in document order.</summary>
    public List<FaceImpl> Faces { get; } = new();

    /// <summary>Every loop reachable from the body, in document order.</summary>
    public List<LoopImpl> Loops { get; } = new();

    /// <summary>
    /// The shell each face hangs from, where its parent carries one.
    /// </summary>
    public Dictionary<FaceImpl, NodeImpl> ShellOf { get; } = new();

    /// <summary>
    /// The largest gap the pass has healed; it only ever grows.
    /// </summary>
    public double HealGap { get; private set; }

    /// <summary>Raises the pass's healed-gap ceiling to at least <paramref name="gap"/>.</summary>
    public void Widen(double gap) => HealGap = Math.Max(HealGap, gap);

    /// <summary>Reports one repair or discard to the log.</summary>
    public void Warn(string message) => _warn(message);

    /// <summary>
    /// Every face and loop reachable from the body, in document order.
    /// </summary>
    private void Collect(IBrepNode node, NodeImpl? shell)
    {
        if (node is FaceImpl face)
        {
            Faces.Add(face);
            if (shell is not null) ShellOf[face] = shell;
            foreach (var loop in face.Loops.OfType<LoopImpl>()) Loops.Add(loop);
            // A face is treated as a leaf; its children are not walked, so only its direct loops
            // are gathered.
            return;
        }
        var owner = node as NodeImpl;
        foreach (var (child, _) in node.Children)
            Collect(child, node.Kind == GeomKind.Shell ? owner : shell);
    }
}
