/*
 * Provides simple B-rep node classes whose child lists and some properties can be changed, so
 * tests can adjust a model after building it. Box builds a cube from these nodes in which every
 * corner and edge is one shared object. Write runs StepWriter into memory and checks that the
 * resulting text is well formed. Count tallies the instances of one entity name in that text.
 */
using System.Text;
using System.Text.RegularExpressions;
using Dwg2Step.Core;
using Dwg2Step.Step;

namespace Telnetia.Tests.Step;

/// <summary>Small B-rep nodes on the Core interfaces, and a writer that returns the file's text.</summary>
internal static class TestBodies
{
    /// <summary>
    /// Items is the list tests change, and Children exposes that same list read-only to the writer.
    /// </summary>
    internal abstract class Node(GeomKind kind) : IBrepNode
    {
        public GeomKind Kind => kind;
        public List<(IBrepNode Node, Orientation Sense)> Items { get; } = new();
        public IReadOnlyList<(IBrepNode Node, Orientation Sense)> Children => Items;
        public object? WrittenAs { get; set; }
    }

    internal sealed class Vertex((double, double, double) p) : Node(GeomKind.Vertex), IVertex
    {
        public (double X, double Y, double Z) Point => p;
    }

    internal sealed class Edge(ICurve? curve, IVertex s, IVertex e) : Node(GeomKind.Edge), IEdge
    {
        /// <summary>
        /// The curve is settable so tests can swap in other curve types.
        /// </summary>
        public ICurve? Curve { get; set; } = curve;
        public IVertex Start => s;
        public IVertex End => e;
    }

    internal sealed class Loop() : Node(GeomKind.Loop), ILoop;

    internal sealed class Face(ISurface? surface) : Node(GeomKind.Face), IFace
    {
        public ISurface? Surface { get; set; } = surface;
        /// <summary>
        /// A face's axis is always the identity placement, and only its surface carries position.
        /// </summary>
        public AxisPlacement Axis => AxisPlacement.Identity;
        /// <summary>
        /// Bound orientations stay null unless a test sets them.
        /// </summary>
        public IReadOnlyList<bool>? BoundOrientations { get; set; }
    }

    internal sealed class Shell(bool closed) : Node(GeomKind.Shell), IClosedHint
    {
        /// <summary>
        /// The flag is settable so a test can turn the cube's shell into an open one.
        /// </summary>
        public bool Closed { get; set; } = closed;
    }

    /// <summary>
    /// The kind is a parameter so the same class serves as a single solid or as a body holding
    /// several lumps.
    /// </summary>
    internal sealed class Solid(GeomKind kind, AxisPlacement frame, (byte, byte, byte)? color = null) : Node(kind), ISolid, IColorHint
    {
        public AxisPlacement BodyFrame => frame;
        public (byte R, byte G, byte B)? Color => color;
    }

    /// <summary>
    /// A product may have no bodies at all, as a pure assembly does.
    /// </summary>
    internal sealed class Product(string name, params IBrepNode[] bodies) : IProduct
    {
        public string Name => name;
        public RepVariant Variant => RepVariant.AdvancedBrep;
        public int BodyCount => bodies.Length;
        public IBrepNode Body(int i) => bodies[i];
        public List<IProduct> Components { get; } = new();
        public int ComponentCount => Components.Count;
        public IProduct Component(int i) => Components[i];
        public List<INauo> Nauos { get; } = new();
        public int NauoCount => Nauos.Count;
        public INauo Nauo(int i) => Nauos[i];
        public IEnumerable<KeyValuePair<string, string>> Metadata => [];
        public object? WrittenAs { get; set; }
    }

    internal sealed record Nauo(IProduct Parent, IProduct Child, string InstanceName, AxisPlacement Placement) : INauo;

    /// <summary>
    /// An axis-aligned cube of side a at the origin: 8 vertices, 12 line edges, 6 planes with
    /// outward normals, each face one loop running counter-clockwise seen from outside.
    /// </summary>
    public static (Solid Body, Shell Shell) Box(double a, (byte, byte, byte)? color = null, AxisPlacement? frame = null)
    {
        // These caches make each corner and each edge a single object, shared by every face that
        // touches it.
        var vertices = new Dictionary<int, Vertex>();
        var edges = new Dictionary<(int, int), Edge>();
        (double, double, double) At(int k) => ((k & 1) * a, (k >> 1 & 1) * a, (k >> 2 & 1) * a);
        Vertex V(int k) => vertices.TryGetValue(k, out var v) ? v : vertices[k] = new Vertex(At(k));
        var shell = new Shell(closed: true);
        for (int d = 0; d < 3; d++)
            for (int side = 0; side < 2; side++)
            {
                // u and w are the two axes after d in cyclic order. For d=0 they are y and z, and
                // for d=2 they are x and y.
                int u = (d + 1) % 3, w = (d + 2) % 3;
                // corners in (u, w): counter-clockwise about +d, the other way round on the low side
                var corners = new[] { (0, 0), (1, 0), (1, 1), (0, 1) }
                    .Select(c => side << d | c.Item1 << u | c.Item2 << w).ToArray();
                // The corners are worked out at the low corner side<<d. For d=0 on the high side
                // they are [1,3,7,5]. The low face's normal points toward -d, so it reverses them
                // to stay counter-clockwise seen from outside.
                if (side == 0) Array.Reverse(corners);
                var loop = new Loop();
                for (int i = 0; i < 4; i++)
                {
                    // The modulo wraps from the last corner back to the first to close the loop.
                    int from = corners[i], to = corners[(i + 1) % 4];
                    // Ordering the key lets the two faces that run an edge in opposite directions
                    // find the same Edge. For example, 3→7 and 7→3 both use (3,7).
                    var key = (Math.Min(from, to), Math.Max(from, to));
                    if (!edges.TryGetValue(key, out var edge))
                    {
                        var (p, q) = (At(key.Item1), At(key.Item2));
                        // The line starts at the lower-index corner, and its direction q−p has
                        // length a.
                        edges[key] = edge = new Edge(new LineCurve(p, (q.Item1 - p.Item1, q.Item2 - p.Item2, q.Item3 - p.Item3)), V(key.Item1), V(key.Item2));
                    }
                    // The sense is Forward when the loop runs the way the edge goes, from the
                    // lower index to the higher.
                    loop.Items.Add((edge, from < to ? Orientation.Forward : Orientation.Reversed));
                }
                // The plane normal points outward along d.
                var normal = new double[3]; normal[d] = side == 0 ? -1 : 1;
                var reference = new double[3]; reference[u] = 1;
                // The plane's origin is the face corner with only bit d set, for example (a,0,0)
                // on the high-x face.
                var origin = At(side << d);
                var face = new Face(new PlaneSurface(new AxisPlacement(origin, (normal[0], normal[1], normal[2]), (reference[0], reference[1], reference[2]))));
                face.Items.Add((loop, Orientation.Forward));
                shell.Items.Add((face, Orientation.Forward));
            }
        var solid = new Solid(GeomKind.Solid, frame ?? AxisPlacement.Identity, color);
        solid.Items.Add((shell, Orientation.Forward));
        return (solid, shell);
    }

    /// <summary>
    /// The default options fix only the timestamp so output repeats. Options that are passed in are
    /// used as given.
    /// </summary>
    public static string Write(IProduct product, StepWriteOptions? options = null)
    {
        var stream = new MemoryStream();
        new StepWriter().Write(product, stream, options ?? new StepWriteOptions { Timestamp = new DateTime(2026, 1, 1) });
        var text = Encoding.UTF8.GetString(stream.ToArray());
        AssertWellFormed(text);
        return text;
    }

    /// <summary>
    /// The name must follow "=" or "(" and be followed by "(", so it matches both plain instances
    /// and parts of complex entities such as (LENGTH_UNIT()….
    /// </summary>
    public static int Count(string text, string entity) => Regex.Matches(text, $@"[=(]{entity}\(").Count;

    /// <summary>Every entity defined once, every #reference defined, nothing left reserved.</summary>
    private static void AssertWellFormed(string text)
    {
        // Instance ids are taken from "#n=" at the start of each line.
        var defined = Regex.Matches(text, @"^#(\d+)=", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(defined.Count, defined.Distinct().Count());
        // A reference is "#n" not followed by a digit or "=". Any reference with no matching
        // definition fails the check.
        var missing = Regex.Matches(text, @"#(\d+)(?![\d=])").Select(m => m.Groups[1].Value).Except(defined);
        Assert.Empty(missing);
        Assert.DoesNotContain("__RESERVED__", text);
        // The file must open and close as a Part 21 exchange file, using "\n" line endings.
        Assert.StartsWith("ISO-10303-21;\nHEADER;", text);
        Assert.EndsWith("ENDSEC;\nEND-ISO-10303-21;\n", text);
    }
}
