using Dwg2Step.Core;

namespace Dwg2Step.Structure;

public sealed class VertexImpl : IVertex
{
    public VertexImpl((double X, double Y, double Z) p, int sabIndex = -1) => (Point, SabIndex) = (p, sabIndex);
    public (double X, double Y, double Z) Point { get; set; }
    /// <summary>
    /// Index of this vertex's slot in its body's SAB vertex table.
    /// <para>Default <c>-1</c> = unset.</para>
    /// </summary>
    public int SabIndex { get; }
    public GeomKind Kind => GeomKind.Vertex;
    /// <summary>
    /// Vertices are leaves, and the shared empty array avoids an allocation on each read.
    /// </summary>
    public IReadOnlyList<(IBrepNode Node, Orientation Sense)> Children => Array.Empty<(IBrepNode, Orientation)>();
    public object? WrittenAs { get; set; }
}
