/*
 * Builds an in-memory boundary-representation graph. Each entity keeps raw integer indices
 * (defaulting to -1), and Link turns them into object references through doc.Get, so the
 * navigation properties stay null until Link has run on every entity. Downward walks go Body to
 * Lump, Shell, Face, Loop, Coedge, Edge and Vertex, and sibling lists follow Next pointers through
 * Body.Chain, whose seen-set makes cyclic pointers end the walk instead of looping. World-space
 * queries climb back up through back-pointers (Face.Shell.Lump.Body, or Edge through its first
 * coedge) to reach a Body's WorldTransform, and they fall back to identity when any link on that
 * path is missing.
 */
using System.Collections.Generic;
using System.Linq;
using SabDecoder.Binary;
using SabDecoder.Records;

namespace SabDecoder.Model;

/// <summary>
/// Common base for every topology entity: a position index, the source record, and the attribute
/// chain that each subclass's Link resolves before its own pointers.
/// </summary>
public abstract class Entity
{
    /// <summary>
    /// Stays -1 until assigned internally, and ToString prints it as is.
    /// </summary>
    public int Index { get; internal set; } = -1;

    public SabRecord? Record { get; internal set; }

    public string TypeName => Record?.TypeName ?? GetType().Name;

    /// <summary>
    /// Raw index of the first attribute; Link resolves it into FirstAttribute.
    /// </summary>
    public int AttributeIndex { get; init; } = -1;
    public AttributeEntity? FirstAttribute { get; private set; }

    /// <summary>
    /// The attribute chain, guarded against pointer cycles.
    /// </summary>
    public IEnumerable<AttributeEntity> Attributes
    {
        get
        {
            // The seen-set belongs to one enumeration, so each fresh foreach restarts the cycle
            // check from scratch.
            HashSet<AttributeEntity> seen = new();
            AttributeEntity? current = FirstAttribute;
            // Add returns false for an attribute already yielded, so a chain A→B→A yields A and B
            // and then stops.
            while (current is not null && seen.Add(current))
            {
                yield return current;
                current = current.Next;
            }
        }
    }

    public int Id { get; init; } = -1;

    /// <summary>
    /// Empty by default, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<SabToken> ExtraTokens { get; internal set; } = [];

    /// <summary>
    /// Overrides must call base.Link first so the attribute chain is resolved along with their own
    /// pointers.
    /// </summary>
    internal virtual void Link(SabDocument doc)
    {
        FirstAttribute = doc.Get<AttributeEntity>(AttributeIndex, this, "attribute");
    }

    /// <summary>
    /// Without a record, TypeName falls back to the CLR class name, so an unlinked Face at index 3
    /// prints "[3] Face".
    /// </summary>
    public override string ToString() => $"[{Index}] {TypeName}";
}

// -------------------------------------------------------------------------
// Header / Body / Lump / Shell / Subshell
// -------------------------------------------------------------------------

public sealed class AsmHeaderEntity : Entity
{
    /// <remarks>
    /// The text of the asmheader string token header.
    /// </remarks>
    public string Version { get; init; } = "";
}

/// <summary>
/// Raw index only; no Link in these entities resolves it into a reference.
/// </summary>
public abstract class PatternedEntity : Entity
{
    public int PatternIndex { get; init; } = -1;
}

public sealed class Body : PatternedEntity
{
    public int LumpIndex { get; init; } = -1;

    public int WireIndex { get; init; } = -1;

    public int TransformIndex { get; init; } = -1;

    public Lump? FirstLump { get; private set; }

    public Wire? FirstWire { get; private set; }

    /// <summary>
    /// Null when TransformIndex does not resolve; WorldTransform then uses Placement alone.
    /// </summary>
    public TransformEntity? Transform { get; private set; }

    /// <remarks>
    /// Maps body-space geometry into world space. When the body has no
    /// transform entity, this placement alone is the world transform.
    /// </remarks>
    public AffineTransform Placement { get; set; } = AffineTransform.Identity;

    /// <summary>
    /// Recomputed on every access with no caching, so a change to Placement shows up at once in
    /// every world-space query.
    /// </summary>
    public AffineTransform WorldTransform =>
        Transform is null ? Placement : AffineTransform.Compose(Placement, Transform.Transform);

    public Vec3 ToWorld(Vec3 bodySpacePoint) => WorldTransform.ApplyToPoint(bodySpacePoint);

    /// <summary>
    /// Each vertex adds its own WorldPosition, which reaches a body through the vertex's edge
    /// rather than through this body. A body with no reachable vertices returns the box exactly as
    /// new() built it.
    /// </summary>
    public BoundingBox VertexBoundingBox()
    {
        BoundingBox box = new();
        foreach (Vertex v in Vertices)
            box.Add(v.WorldPosition);

        return box;
    }

    /// <summary>
    /// Walks the lump list from FirstLump by Next pointers, stopping at null or at a repeated lump.
    /// </summary>
    public IEnumerable<Lump> Lumps => Chain(FirstLump, l => l.Next);

    public IEnumerable<Wire> Wires => Chain(FirstWire, w => w.Next);

    /// <summary>
    /// Shells, faces, edges and vertices are all enumerated lazily, so each call walks the graph
    /// again.
    /// </summary>
    public IEnumerable<Shell> Shells => Lumps.SelectMany(l => l.Shells);

    public IEnumerable<Face> Faces => Shells.SelectMany(s => s.Faces);

    /// <summary>
    /// Edges are reached only through faces, loops and coedges, so edges used only by wires are
    /// left out. Distinct removes an edge reached twice through two coedges; Entity does not
    /// override Equals, so it compares references.
    /// </summary>
    public IEnumerable<Edge> Edges => Faces
        .SelectMany(f => f.Loops)
        .SelectMany(l => l.Coedges)
        .Select(c => c.Edge)
        .Where(e => e is not null)
        .Distinct()!;

    /// <summary>
    /// Only edge endpoints count, so a vertex not bounding an edge is missed. An edge whose start
    /// and end are one vertex contributes it once after Distinct.
    /// </summary>
    public IEnumerable<Vertex> Vertices => Edges
        .SelectMany(e => new[] { e.StartVertex, e.EndVertex })
        .Where(v => v is not null)
        .Distinct()!;

    /// <summary>
    /// The attribute is linked first, then the lump, wire and transform pointers; each stays null
    /// when its index does not resolve.
    /// </summary>
    internal override void Link(SabDocument doc)
    {
        base.Link(doc);
        FirstLump = doc.Get<Lump>(LumpIndex, this, "lump");
        FirstWire = doc.Get<Wire>(WireIndex, this, "wire");
        Transform = doc.Get<TransformEntity>(TransformIndex, this, "transform");
    }

    /// <summary>
    /// Shared, cycle-guarded list walker for every Next or Partner chain. For first=a with a→b→a it
    /// yields a, b and stops, and a null first yields nothing.
    /// </summary>
    internal static IEnumerable<T> Chain<T>(T? first, System.Func<T, T?> next) where T : class
    {
        HashSet<T> seen = new();
        T? current = first;
        while (current is not null && seen.Add(current))
        {
            yield return current;
            current = next(current);
        }
    }
}

/// <summary>
/// One lump in a body's list, with a back-pointer to the body that Face.Body and Edge.Body climb
/// through.
/// </summary>
public sealed class Lump : PatternedEntity
{
    public int NextIndex { get; init; } = -1;

    public int ShellIndex { get; init; } = -1;

    public int BodyIndex { get; init; } = -1;

    public Lump? Next { get; private set; }

    public Shell? FirstShell { get; private set; }

    public Body? Body { get; private set; }

    /// <summary>
    /// Body here names the static helper Body.Chain, because the property Body has type Body.
    /// </summary>
    public IEnumerable<Shell> Shells => Body.Chain(FirstShell, s => s.Next);

    internal override void Link(SabDocument doc)
    {
        base.Link(doc);
        Next = doc.Get<Lump>(NextIndex, this, "next lump");
        FirstShell = doc.Get<Shell>(ShellIndex, this, "shell");
        Body = doc.Get<Body>(BodyIndex, this, "body");
    }
}

/// <summary>
/// A shell holds faces and wires; its Lump back-pointer is the middle step of Face.Body.
/// </summary>
public sealed class Shell : PatternedEntity
{
    public int NextIndex { get; init; } = -1;

    public int SubshellIndex { get; init; } = -1;

    public int FaceIndex { get; init; } = -1;

    public int WireIndex { get; init; } = -1;

    public int LumpIndex { get; init; } = -1;

    public Shell? Next { get; private set; }

    public Subshell? FirstSubshell { get; private set; }

    public Face? FirstFace { get; private set; }

    public Wire? FirstWire { get; private set; }

    public Lump? Lump { get; private set; }

    /// <summary>
    /// Walks the face list from FirstFace; Body.Faces flattens this across all shells.
    /// </summary>
    public IEnumerable<Face> Faces => Body.Chain(FirstFace, f => f.Next);

    public IEnumerable<Wire> Wires => Body.Chain(FirstWire, w => w.Next);

    internal override void Link(SabDocument doc)
    {
        base.Link(doc);
        Next = doc.Get<Shell>(NextIndex, this, "next shell");
        FirstSubshell = doc.Get<Subshell>(SubshellIndex, this, "subshell");
        FirstFace = doc.Get<Face>(FaceIndex, this, "face");
        FirstWire = doc.Get<Wire>(WireIndex, this, "wire");
        Lump = doc.Get<Lump>(LumpIndex, this, "lump");
    }
}

/// <summary>
/// Carries only the pointers common to all entities.
/// </summary>
public sealed class Subshell : PatternedEntity
{
    /// <summary>
    /// Links only the attribute chain; a subshell resolves no pointers of its own.
    /// </summary>
    internal override void Link(SabDocument doc) => base.Link(doc);
}

// -------------------------------------------------------------------------
// Face / Loop / Coedge
// -------------------------------------------------------------------------

public sealed class Face : PatternedEntity
{
    public int NextIndex { get; init; } = -1;
    public int LoopIndex { get; init; } = -1;
    public int ShellIndex { get; init; } = -1;
    public int SubshellIndex { get; init; } = -1;
    public int SurfaceIndex { get; init; } = -1;

    /// <summary>
    /// Read as stored; nothing shown here flips Surface or WorldSurface by it.
    /// </summary>
    public bool Reversed { get; init; }

    public bool DoubleSided { get; init; }

    /// <summary>
    /// Nullable so that a value absent from the record stays distinct from false.
    /// </summary>
    public bool? ContainmentIn { get; init; }

    public Face? Next { get; private set; }

    public Loop? FirstLoop { get; private set; }

    public Shell? Shell { get; private set; }

    public Subshell? Subshell { get; private set; }

    public SurfaceEntity? SurfaceEntity { get; private set; }

    /// <summary>
    /// Reads the geometry through the surface entity and is null when either is missing.
    /// </summary>
    public Surface? Surface => SurfaceEntity?.Geometry;

    public IEnumerable<Loop> Loops => Body.Chain(FirstLoop, l => l.Next);

    /// <remarks>
    /// The body is found through the shell and its lump.
    /// </remarks>
    public Body? Body => Shell?.Lump?.Body;

    /// <remarks>
    /// The face surface mapped into world space.
    /// </remarks>
    public Surface? WorldSurface => Surface is null
        ? null
        : GeometryTransform.Transformed(Surface, Body?.WorldTransform ?? AffineTransform.Identity);

    /// <summary>
    /// Shell must resolve for Body and WorldSurface to find a transform; without it they fall back
    /// to identity.
    /// </summary>
    internal override void Link(SabDocument doc)
    {
        base.Link(doc);
        Next = doc.Get<Face>(NextIndex, this, "next face");
        FirstLoop = doc.Get<Loop>(LoopIndex, this, "loop");
        Shell = doc.Get<Shell>(ShellIndex, this, "shell");
        Subshell = doc.Get<Subshell>(SubshellIndex, this, "subshell");
        SurfaceEntity = doc.Get<SurfaceEntity>(SurfaceIndex, this, "surface");
    }
}

/// <summary>
/// One boundary loop of a face; its coedges form a Next-linked list walked with the cycle guard.
/// </summary>
public sealed class Loop : PatternedEntity
{
    public int NextIndex { get; init; } = -1;
    public int CoedgeIndex { get; init; } = -1;
    public int FaceIndex { get; init; } = -1;

    public Loop? Next { get; private set; }

    public Coedge? FirstCoedge { get; private set; }

    public Face? Face { get; private set; }

    /// <summary>
    /// Walks the coedge list from FirstCoedge; a circular Next list stops once it comes back to the
    /// first coedge.
    /// </summary>
    public IEnumerable<Coedge> Coedges => Body.Chain(FirstCoedge, c => c.Next);

    internal override void Link(SabDocument doc)
    {
        base.Link(doc);
        Next = doc.Get<Loop>(NextIndex, this, "next loop");
        FirstCoedge = doc.Get<Coedge>(CoedgeIndex, this, "coedge");
        Face = doc.Get<Face>(FaceIndex, this, "face");
    }
}

/// <summary>
/// One use of an edge inside a loop. Reversed picks which edge end counts as its start, and Partner
/// links the other coedges on the same edge.
/// </summary>
public class Coedge : PatternedEntity
{
    public int NextIndex { get; init; } = -1;
    public int PrevIndex { get; init; } = -1;
    public int PartnerIndex { get; init; } = -1;
    public int EdgeIndex { get; init; } = -1;
    public int LoopIndex { get; init; } = -1;
    public int PCurveIndex { get; init; } = -1;

    /// <summary>
    /// True when the coedge runs backwards along its edge.
    /// </summary>
    public bool Reversed { get; init; }

    /// <summary>
    /// Stored as read; nothing in these classes uses it.
    /// </summary>
    public int ExtraInt { get; init; }

    public Coedge? Next { get; private set; }

    public Coedge? Prev { get; private set; }

    public Coedge? Partner { get; private set; }

    public Edge? Edge { get; private set; }

    public Loop? Loop { get; private set; }

    public CurveEntity? PCurveEntity { get; private set; }

    /// <remarks>
    /// The parameter-space curve, or null when the coedge has none.
    /// </remarks>
    public PCurve? PCurve => PCurveEntity?.Geometry as PCurve;

    /// <summary>
    /// With Reversed set, the coedge starts at its edge's end vertex, and EndVertex swaps the same
    /// way.
    /// </summary>
    public Vertex? StartVertex => Reversed ? Edge?.EndVertex : Edge?.StartVertex;

    public Vertex? EndVertex => Reversed ? Edge?.StartVertex : Edge?.EndVertex;

    /// <summary>
    /// Maps an edge 3D parameter to the P-curve parameter by the PCURVE sense.
    /// </summary>
    public double PCurveParameter(double edgeParameter) =>
        Reversed ^ (PCurve?.Reversed ?? false) ? -edgeParameter : edgeParameter;

    /// <remarks>
    /// The (u, v) per the P-curve's declared offset. Null when the coedge is unparameterized.
    /// </remarks>
    public Vec2? ParameterSpacePoint(double edgeParameter)
    {
        // Read once, because PCurve repeats the cast on each access.
        PCurve? pc = PCurve;
        BSplineCurve? nurbs = pc?.EffectiveCurve;
        // Null when there is no pcurve or no curve to evaluate, rather than a point at the origin.
        if (pc is null || nurbs is null)
            return null;

        // The parameter is negated when exactly one of the two Reversed flags is set: t=0.3 with
        // coedge Reversed and pcurve not reversed evaluates at -0.3, and with both set it
        // evaluates at 0.3.
        Vec2 raw = nurbs.Evaluate2(PCurveParameter(edgeParameter));
        // The offset is added to each component, so raw (1, 2) with offset (0.5, 0) gives (1.5,
        // 2).
        return new Vec2(raw.U + pc.Offset.U, raw.V + pc.Offset.V);
    }

    /// <summary>
    /// Prev and Partner are resolved separately from Next, so nothing here checks that they match.
    /// </summary>
    internal override void Link(SabDocument doc)
    {
        base.Link(doc);
        Next = doc.Get<Coedge>(NextIndex, this, "next coedge");
        Prev = doc.Get<Coedge>(PrevIndex, this, "previous coedge");
        Partner = doc.Get<Coedge>(PartnerIndex, this, "partner coedge");
        Edge = doc.Get<Edge>(EdgeIndex, this, "edge");
        Loop = doc.Get<Loop>(LoopIndex, this, "loop");
        PCurveEntity = doc.Get<CurveEntity>(PCurveIndex, this, "pcurve");
    }
}

/// <summary>
/// A tolerant coedge: a coedge carrying a parameter interval and its own curve.
/// </summary>
public sealed class TCoedge : Coedge
{
    public int CurvePointerIndex { get; init; } = -1;

    public double StartParam { get; init; }

    public double EndParam { get; init; }

    public int CurveInt { get; init; }

    /// <summary>
    /// Set at construction and never resolved by Link, unlike the inherited PCurveEntity.
    /// </summary>
    public Curve? Curve { get; init; }
}

// -------------------------------------------------------------------------
// Edge / Vertex
// -------------------------------------------------------------------------

public class Edge : PatternedEntity
{
    public int StartVertexIndex { get; init; } = -1;
    public int EndVertexIndex { get; init; } = -1;
    public int CoedgeIndex { get; init; } = -1;
    public int CurveIndex { get; init; } = -1;

    public double StartParam { get; init; }

    public double EndParam { get; init; }

    /// <summary>
    /// True when the CURVE sense is - (the curve runs against the edge).
    /// </summary>
    public bool Reversed { get; init; }

    /// <summary>
    /// Stays "unknown" unless the reader sets it.
    /// </summary>
    public string Convexity { get; init; } = "unknown";

    public Vertex? StartVertex { get; private set; }

    public Vertex? EndVertex { get; private set; }

    public Coedge? FirstCoedge { get; private set; }

    public CurveEntity? CurveEntity { get; private set; }

    public Curve? Curve => CurveEntity?.Geometry;

    /// <summary>
    /// Built from the stored parameters exactly, with no swap for Reversed.
    /// </summary>
    public Interval ParamRange => new(StartParam, EndParam);

    /// <remarks>
    /// The body of its coedge's face.
    /// </remarks>
    public Body? Body => FirstCoedge?.Loop?.Face?.Body;

    /// <remarks>
    /// The edge curve mapped into world space.
    /// </remarks>
    public Curve? WorldCurve => Curve is null
        ? null
        : GeometryTransform.Transformed(Curve, Body?.WorldTransform ?? AffineTransform.Identity);

    /// <summary>
    /// Walks the ring of coedges sharing this edge through Partner: with c1.Partner=c2 and
    /// c2.Partner=c1 it yields c1, c2 and then stops on the repeat.
    /// </summary>
    public IEnumerable<Coedge> Coedges => Body.Chain(FirstCoedge, c => c.Partner);

    /// <summary>
    /// FirstCoedge must resolve for Body and WorldCurve to find a transform.
    /// </summary>
    internal override void Link(SabDocument doc)
    {
        base.Link(doc);
        StartVertex = doc.Get<Vertex>(StartVertexIndex, this, "start vertex");
        EndVertex = doc.Get<Vertex>(EndVertexIndex, this, "end vertex");
        FirstCoedge = doc.Get<Coedge>(CoedgeIndex, this, "coedge");
        CurveEntity = doc.Get<CurveEntity>(CurveIndex, this, "curve");
    }
}

/// <summary>
/// A tolerant edge: a plain <see cref="Edge"/> carrying its tolerance.
/// </summary>
public sealed class TEdge : Edge
{
    public int Version { get; init; } = -1;

    public double Tolerance { get; init; }
}

/// <summary>
/// A vertex reaches its position through a point entity and its body through one edge.
/// </summary>
public class Vertex : PatternedEntity
{
    public int EdgeIndex { get; init; } = -1;
    public int PointIndex { get; init; } = -1;
    public int ExtraInt { get; init; }

    public Edge? Edge { get; private set; }

    public PointEntity? Point { get; private set; }

    /// <summary>
    /// Falls back to the origin when no point is linked, so a missing point looks like a vertex at
    /// (0,0,0).
    /// </summary>
    public Vec3 Position => Point?.Position ?? Vec3.Zero;

    /// <summary>
    /// A vertex whose edge, coedge, loop, face, shell or lump chain is broken gets no body, and
    /// WorldPosition then applies identity.
    /// </summary>
    public Body? Body => Edge?.Body;

    /// <remarks>
    /// The vertex position mapped into world space.
    /// </remarks>
    public Vec3 WorldPosition => (Body?.WorldTransform ?? AffineTransform.Identity).ApplyToPoint(Position);

    internal override void Link(SabDocument doc)
    {
        base.Link(doc);
        Edge = doc.Get<Edge>(EdgeIndex, this, "edge");
        Point = doc.Get<PointEntity>(PointIndex, this, "point");
    }
}

/// <summary>
/// A tolerant vertex with two stored tolerance values.
/// </summary>
public sealed class TVertex : Vertex
{
    /// <summary>
    /// Defaults to -1 and is not used by Tolerance.
    /// </summary>
    public double ToleranceMarker { get; init; } = -1;

    public double StoredTolerance1 { get; init; }

    public double StoredTolerance2 { get; init; }

    /// <remarks>
    /// The larger of the two stored values; a negative value counts as zero.
    /// </remarks>
    public double Tolerance =>
        System.Math.Max(StoredTolerance1 < 0d ? 0d : StoredTolerance1,
                        StoredTolerance2 < 0d ? 0d : StoredTolerance2);
}
