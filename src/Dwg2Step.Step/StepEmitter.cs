/*
 * Writes a product tree and its boundary-representation bodies as STEP entity lines into one
 * StepBuilder. EmitPart starts at the root and calls Part, which writes the application and
 * product records and a representation context of its own. Part then walks each body down through
 * shells, faces, loops, edges and vertices, and finally writes the components and assembly usages.
 * Products and topology nodes store what they became in a WrittenAs mark tied to this emitter's
 * builder, so a node reached twice is written once. Geometry, units and styles go through G, which
 * returns the existing id for identical text. Points and directions are mapped into the current
 * body's frame held in _o, _x, _y and _z; Body sets that frame before writing its shells and
 * resets it to identity afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dwg2Step.Core;
using static Dwg2Step.Step.StepBuilder;

namespace Dwg2Step.Step;

/// <summary>
/// Turns a product and its bodies into the entity lines of <see cref="Builder"/>, in the schema that
/// <see cref="StepWriteOptions.Ap"/> names. Topology is added once per node (memoised through
/// WrittenAs); geometry, units and styles are deduplicated by their text.
/// </summary>
internal sealed class StepEmitter
{
    private readonly StepWriteOptions _opts;
    /// <summary>
    /// Ids of every STYLED_ITEM written by Style over the whole part. EmitPart writes them as a
    /// single presentation representation at the end.
    /// </summary>
    private readonly List<int> _styled = new();
    // The frame of the body being written: its origin and unit axes.
    private (double X, double Y, double Z) _o, _x, _y, _z;

    public StepEmitter(StepWriteOptions opts)
    {
        _opts = opts;
        // Starting in the identity frame means Point and Dir leave coordinates as given until a
        // body sets its own frame.
        SetFrame(AxisPlacement.Identity);
    }

    /// <summary>
    /// One builder per emitter. Written compares a mark's builder by reference, so marks left by an
    /// emitter with another builder are ignored and those nodes are written again.
    /// </summary>
    public StepBuilder Builder { get; } = new();

    /// <summary>The root product with its bodies, components and NAUOs, then one presentation of its colours.</summary>
    public void EmitPart(IProduct root)
    {
        // Only the root's context is needed; the single presentation representation refers to it.
        var (_, _, context) = Part(root);
        // When no shell carried a colour, or the schema is AP203 where Style is never called, no
        // presentation is written.
        if (_styled.Count > 0)
            Builder.Add($"MECHANICAL_DESIGN_GEOMETRIC_PRESENTATION_REPRESENTATION('',{Refs(_styled)},#{context})");
    }

    // ------------------------------------------------------------------ product structure

    private (int Definition, int Shape, int Context) Part(IProduct p)
    {
        // A product reached again, as a component or as a NAUO parent or child, returns the ids
        // from its first write. Because p is marked before its NAUOs are walked, Part(n.Parent) on
        // p itself stops here instead of recursing.
        if (Written(p.WrittenAs, out (int, int, int) done)) return done;
        // The application name, protocol schema name and year depend on the chosen AP; any other
        // value throws before anything is written.
        var (app, protocol, year) = _opts.Ap switch
        {
            ApSchema.Ap203 => ("configuration controlled 3d designs of mechanical parts and assemblies", "config_control_design", 1994),
            ApSchema.Ap214 => ("core data for automotive mechanical design processes", "automotive_design", 2010),
            ApSchema.Ap242 => ("managed model based 3d engineering", "ap242_managed_model_based_3d_engineering", 2014),
            _ => throw new ArgumentOutOfRangeException(nameof(_opts.Ap)),
        };
        // G shares one APPLICATION_CONTEXT, one protocol definition and one product context across
        // all products that use the same text.
        int ac = G($"APPLICATION_CONTEXT({Str(app)})");
        G($"APPLICATION_PROTOCOL_DEFINITION('international standard',{Str(protocol)},{year},#{ac})");
        // PRODUCT goes through Add, not G, so two products with the same name remain separate
        // entities.
        int product = Builder.Add($"PRODUCT({Str(p.Name)},{Str(p.Name)},'',(#{G($"PRODUCT_CONTEXT('',#{ac},'mechanical')")}))");
        int formation = Builder.Add($"PRODUCT_DEFINITION_FORMATION('','',#{product})");
        int definition = Builder.Add($"PRODUCT_DEFINITION('design','',#{formation},#{G($"PRODUCT_DEFINITION_CONTEXT('part definition',#{ac},'design')")})");
        // Each product has its own context: a placed component must not share its parent's.
        int context = Context();
        // Body resets the frame after each body, so here the identity placement is written as
        // given. G also gives every product the same placement entity.
        int origin = Axis(AxisPlacement.Identity);
        // The shape id is needed by the body relationships and the NAUO relationships before its
        // item list is complete; Fill supplies its text once the list is known.
        int shape = Builder.Reserve();
        Builder.Add($"SHAPE_DEFINITION_REPRESENTATION(#{Builder.Add($"PRODUCT_DEFINITION_SHAPE('','',#{definition})")},#{shape})");
        var written = (definition, shape, context);
        // The mark is set before the bodies, components and NAUOs are written, so any path that
        // leads back to this product ends at the check above.
        p.WrittenAs = Mark(written);

        var items = new List<int> { origin };
        // Body can return zero, one or two representations, and each is tied to this product's
        // shape with its own relationship.
        for (int i = 0; i < p.BodyCount; i++)
            foreach (int rep in Body(p.Body(i), context))
                Builder.Add($"SHAPE_REPRESENTATION_RELATIONSHIP('','',#{rep},#{shape})");
        // Components are written even when no NAUO of this product refers to them.
        for (int i = 0; i < p.ComponentCount; i++) Part(p.Component(i));
        for (int i = 0; i < p.NauoCount; i++)
        {
            var n = p.Nauo(i);
            var parent = Part(n.Parent);
            var child = Part(n.Child);
            // NAUO ids are numbered within each product starting at 1: index 0 gives 'NAUO1',
            // index 1 gives 'NAUO2'.
            int nauo = Builder.Add($"NEXT_ASSEMBLY_USAGE_OCCURRENCE({Str("NAUO" + (i + 1))},{Str(n.InstanceName)},'',#{parent.Definition},#{child.Definition},$)");
            // The child's origin (an item of its own shape) is carried onto the placement, which
            // joins this product's shape.
            int at = Axis(n.Placement);
            // Axis goes through G, so a placement equal to the identity returns origin's id, and
            // two children at the same placement share one id.
            items.Add(at);
            // The transformation maps the shared identity placement, which is also the child's
            // origin item, onto the placement.
            int transform = Builder.Add($"ITEM_DEFINED_TRANSFORMATION('','',#{origin},#{at})");
            // Complex sorts the three partial entities alphabetically, so the order they are
            // listed in here does not matter.
            int relation = Builder.Add(Complex($"REPRESENTATION_RELATIONSHIP('','',#{child.Shape},#{parent.Shape})",
                $"REPRESENTATION_RELATIONSHIP_WITH_TRANSFORMATION(#{transform})", "SHAPE_REPRESENTATION_RELATIONSHIP()"));
            Builder.Add($"CONTEXT_DEPENDENT_SHAPE_REPRESENTATION(#{relation},#{Builder.Add($"PRODUCT_DEFINITION_SHAPE('','',#{nauo})")})");
        }
        // Distinct removes repeated placement ids. For example, an identity placement equals
        // origin and would otherwise appear twice in the list.
        Builder.Fill(shape, $"SHAPE_REPRESENTATION({Str(p.Name)},{Refs(items.Distinct())},#{context})");
        return written;
    }

    /// <summary>The representation context with opts.Units: length, angle and uncertainty.</summary>
    private int Context()
    {
        // The units go through G and are shared; only the context entity at the end is new on each
        // call.
        var u = _opts.Units;
        string dimensions(int length) => $"DIMENSIONAL_EXPONENTS({Num(length)},0.,0.,0.,0.,0.,0.)";
        // The prefix "$" (no prefix) gives plain metres; ".MILLI." and ".CENTI." scale the SI
        // metre.
        int si(string prefix) => G(Complex("LENGTH_UNIT()", "NAMED_UNIT(*)", $"SI_UNIT({prefix},.METRE.)"));
        // An imperial unit is defined as a conversion from millimetres, with length exponent 1 and
        // all other exponents 0. For example, INCH is LENGTH_MEASURE(25.4) of the millimetre unit.
        int imperial(string name, double mm) => G(Complex($"CONVERSION_BASED_UNIT({Str(name)},#{G($"LENGTH_MEASURE_WITH_UNIT(LENGTH_MEASURE({Num(mm)}),#{si(".MILLI.")})")})",
            "LENGTH_UNIT()", $"NAMED_UNIT(#{G(dimensions(1))})"));
        int length = u.Length switch
        {
            LengthUnit.Millimetre => si(".MILLI."),
            LengthUnit.Centimetre => si(".CENTI."),
            LengthUnit.Metre => si("$"),
            LengthUnit.Inch => imperial("INCH", 25.4),
            LengthUnit.Foot => imperial("FOOT", 304.8),
            _ => throw new ArgumentOutOfRangeException(nameof(u.Length)),
        };
        // The radian unit is written even when degrees are chosen, because the degree is defined
        // as a conversion from it.
        int radian = G(Complex("NAMED_UNIT(*)", "PLANE_ANGLE_UNIT()", "SI_UNIT($,.RADIAN.)"));
        int angle = u.Angle switch
        {
            AngleUnit.Radian => radian,
            AngleUnit.Degree => G(Complex($"CONVERSION_BASED_UNIT('DEGREE',#{G($"PLANE_ANGLE_MEASURE_WITH_UNIT(PLANE_ANGLE_MEASURE({Num(Math.PI / 180)}),#{radian})")})",
                $"NAMED_UNIT(#{G(dimensions(0))})", "PLANE_ANGLE_UNIT()")),
            _ => throw new ArgumentOutOfRangeException(nameof(u.Angle)),
        };
        // The uncertainty is expressed in the length unit chosen above.
        int uncertainty = G($"UNCERTAINTY_MEASURE_WITH_UNIT(LENGTH_MEASURE({Num(u.Uncertainty)}),#{length},'distance_accuracy_value','confusion accuracy')");
        // Add, not G: identical unit sets still give each product its own context entity.
        return Builder.Add(Complex("GEOMETRIC_REPRESENTATION_CONTEXT(3)", $"GLOBAL_UNCERTAINTY_ASSIGNED_CONTEXT((#{uncertainty}))",
            $"GLOBAL_UNIT_ASSIGNED_CONTEXT((#{length},#{angle}))", "REPRESENTATION_CONTEXT('','')"));
    }

    // ------------------------------------------------------------------ bodies and topology

    /// <summary>
    /// One body in its frame: closed shells as solids in an ADVANCED_BREP_SHAPE_REPRESENTATION, open
    /// shells as surface models in a MANIFOLD_SURFACE_SHAPE_REPRESENTATION. Returns those written.
    /// </summary>
    private int[] Body(IBrepNode body, int context)
    {
        // The memo holds the array of representations, so a body shared by several products is
        // written once and returns the same ids.
        if (Written(body.WrittenAs, out int[] done)) return done;
        // The body's own frame is applied once; the frames of its lumps are the same and are not.
        SetFrame(body is ISolid solid ? solid.BodyFrame : AxisPlacement.Identity);
        var solids = new List<int>();
        var surfaces = new List<int>();
        Shells(body, null, solids, surfaces);
        // Without this reset, product-level placements written later by Part would also be mapped
        // by the body's frame.
        SetFrame(AxisPlacement.Identity);

        var reps = new List<int>();
        // A body with both closed and open shells gets two representations. A body with neither
        // gives an empty array, so Part adds no relationship for it.
        if (solids.Count > 0) reps.Add(Builder.Add($"ADVANCED_BREP_SHAPE_REPRESENTATION('',{Refs(solids)},#{context})"));
        if (surfaces.Count > 0) reps.Add(Builder.Add($"MANIFOLD_SURFACE_SHAPE_REPRESENTATION('',{Refs(surfaces)},#{context})"));
        body.WrittenAs = Mark(reps.ToArray());
        return reps.ToArray();
    }

    private void Shells(IBrepNode node, (byte R, byte G, byte B)? color, List<int> solids, List<int> surfaces)
    {
        // A node's own colour hint overrides the colour inherited from the nearest ancestor that
        // had one.
        color = (node as IColorHint)?.Color ?? color;
        // Bodies, lumps and other non-shell nodes only pass the colour down to their children.
        if (node.Kind != GeomKind.Shell)
        {
            foreach (var (child, _) in node.Children) Shells(child, color, solids, surfaces);
            return;
        }
        bool closed = node is IClosedHint { Closed: true };
        // A shell already written reuses its shell id, but a new solid or surface-model item and
        // style are still added below.
        if (!Written(node.WrittenAs, out int shell))
        {
            var faces = new List<int>();
            foreach (var (child, sense) in node.Children)
            {
                var face = (IFace)child;
                // Faces whose surface type is listed as hidden are left out. A face without a
                // surface is not filtered here and reaches Unsupported in Surface.
                if (face.Surface is { } s && _opts.HiddenSurfaceTypes?.Contains(s.GetType()) == true) continue;
                faces.Add(Face(face, sense));
            }
            // A shell whose faces are all hidden produces no item and is not marked.
            if (faces.Count == 0) return;
            shell = Builder.Add($"{(closed ? "CLOSED_SHELL" : "OPEN_SHELL")}('',{Refs(faces)})");
            node.WrittenAs = Mark(shell);
        }
        int item = closed
            ? Builder.Add($"MANIFOLD_SOLID_BREP('',#{shell})")
            : Builder.Add($"SHELL_BASED_SURFACE_MODEL('',(#{shell}))");
        (closed ? solids : surfaces).Add(item);
        // The schema of AP203 (config_control_design) has no presentation entities.
        if (color is { } c && _opts.Ap != ApSchema.Ap203) Style(item, c);
    }

    private int Face(IFace face, Orientation sense)
    {
        // BoundOrientations is indexed by loop position; when it is null, every bound is written
        // as .T.
        if (Written(face.WrittenAs, out int id)) return id;
        // One flag per loop; a face without them keeps every loop as it runs.
        var bounds = face.Children.Select((loop, i) =>
            Builder.Add($"FACE_BOUND('',#{Loop(loop.Node)},{Bool(face.BoundOrientations?[i] ?? true)})")).ToList();
        // The sense in which the shell uses the face becomes ADVANCED_FACE's same_sense flag.
        id = Builder.Add($"ADVANCED_FACE('',{Refs(bounds)},#{Surface(face.Surface)},{Bool(sense == Orientation.Forward)})");
        face.WrittenAs = Mark(id);
        return id;
    }

    private int Loop(IBrepNode loop)
    {
        if (Written(loop.WrittenAs, out int id)) return id;
        // Each use's sense becomes the ORIENTED_EDGE orientation; the edge itself is memoised, so
        // loops that share it refer to one EDGE_CURVE.
        var uses = loop.Children.Select(use =>
            Builder.Add($"ORIENTED_EDGE('',*,*,#{Edge((IEdge)use.Node)},{Bool(use.Sense == Orientation.Forward)})")).ToList();
        id = Builder.Add($"EDGE_LOOP('',{Refs(uses)})");
        loop.WrittenAs = Mark(id);
        return id;
    }

    private int Edge(IEdge edge)
    {
        if (Written(edge.WrittenAs, out int id)) return id;
        // same_sense is .T. unless the edge runs against its curve's parameter direction.
        id = Builder.Add($"EDGE_CURVE('',#{Vertex(edge.Start)},#{Vertex(edge.End)},#{Curve(edge.Curve)},{Bool(!edge.ParamReversed)})");
        edge.WrittenAs = Mark(id);
        return id;
    }

    private int Vertex(IVertex vertex)
    {
        if (Written(vertex.WrittenAs, out int id)) return id;
        id = Builder.Add($"VERTEX_POINT('',#{Point(vertex.Point)})");
        vertex.WrittenAs = Mark(id);
        return id;
    }

    private void Style(int item, (byte R, byte G, byte B) c)
    {
        // Channels are scaled from 0–255 to 0–1: 255 gives 1 and 128 gives about 0.502. G shares
        // the whole style chain among items of the same colour.
        int rgb = G($"COLOUR_RGB('',{Num(c.R / 255.0)},{Num(c.G / 255.0)},{Num(c.B / 255.0)})");
        int fill = G($"FILL_AREA_STYLE('',(#{G($"FILL_AREA_STYLE_COLOUR('',#{rgb})")}))");
        int side = G($"SURFACE_SIDE_STYLE('',(#{G($"SURFACE_STYLE_FILL_AREA(#{fill})")}))");
        int usage = G($"PRESENTATION_STYLE_ASSIGNMENT((#{G($"SURFACE_STYLE_USAGE(.BOTH.,#{side})")}))");
        // Each item gets its own STYLED_ITEM through Add, even when the colour is shared.
        _styled.Add(Builder.Add($"STYLED_ITEM('',(#{usage}),#{item})"));
    }

    // ------------------------------------------------------------------ geometry

    private int Surface(ISurface? surface) => surface switch
    {
        PlaneSurface p => G($"PLANE('',#{Axis(p.Axis)})"),
        CylindricalSurface c => G($"CYLINDRICAL_SURFACE('',#{Axis(c.Axis)},{Num(c.Radius)})"),
        ConicalSurface c => G($"CONICAL_SURFACE('',#{Axis(c.Axis)},{Num(c.Radius)},{Num(c.SemiAngle)})"),
        SphericalSurface s => G($"SPHERICAL_SURFACE('',#{Axis(s.Axis)},{Num(s.Radius)})"),
        ToroidalSurface t => G($"TOROIDAL_SURFACE('',#{Axis(t.Axis)},{Num(t.MajorRadius)},{Num(t.MinorRadius)})"),
        BSplineSurface b => BSpline(b),
        LinearExtrusionSurface e => G($"SURFACE_OF_LINEAR_EXTRUSION('',#{Curve(e.Profile)},#{Vector(e.Direction, 3)})"),
        RevolutionSurface r => G($"SURFACE_OF_REVOLUTION('',#{Curve(r.Profile)},#{G($"AXIS1_PLACEMENT('',#{Point(r.Axis.Origin)},#{Dir(r.Axis.Axis)})")})"),
        OffsetSurface o => G($"OFFSET_SURFACE('',#{Surface(o.BasisSurface)},{Num(o.Distance)},{Bool(o.SelfIntersect)})"),
        _ => throw Unsupported(surface),
    };

    /// <summary>A curve in model space (dim 3) or in a surface's parameter space (dim 2).</summary>
    private int Curve(ICurve? curve, int dim = 3) => curve switch
    {
        LineCurve l => G($"LINE('',#{Point(l.Point, dim)},#{Vector(l.Direction, dim)})"),
        CircleCurve c => G($"CIRCLE('',#{Axis(c.Axis, dim)},{Num(c.Radius)})"),
        EllipseCurve e => G($"ELLIPSE('',#{Axis(e.Axis, dim)},{Num(e.SemiAxis1)},{Num(e.SemiAxis2)})"),
        HyperbolaCurve h => G($"HYPERBOLA('',#{Axis(h.Axis, dim)},{Num(h.SemiAxis)},{Num(h.SemiImagAxis)})"),
        ParabolaCurve p => G($"PARABOLA('',#{Axis(p.Axis, dim)},{Num(p.FocalDist)})"),
        BSplineCurve b => BSpline(b, dim),
        TrimmedCurve t => G($"TRIMMED_CURVE('',#{Curve(t.BasisCurve, dim)},(PARAMETER_VALUE({Num(t.U0)})),(PARAMETER_VALUE({Num(t.U1)})),.T.,.PARAMETER.)"),
        OffsetCurve o when dim == 3 => G($"OFFSET_CURVE_3D('',#{Curve(o.BasisCurve)},{Num(o.Distance)},.F.,#{Dir(o.RefDirection)})"),
        IntersectionCurve i when dim == 3 => G($"INTERSECTION_CURVE('',#{Curve(i.BasisCurve)},(#{OnSurface(i.Surface1, i.PCurve1)},#{OnSurface(i.Surface2, i.PCurve2)}),.CURVE_3D.)"),
        ParametricCurve p when dim == 3 => PCurve(p.ParentSurface, p.TwoD),
        _ => throw Unsupported(curve),
    };

    /// <summary>
    /// An intersection curve's associated geometry is either its pcurve on a surface or, when there
    /// is no pcurve, the surface itself.
    /// </summary>
    private int OnSurface(ISurface surface, ICurve? pcurve) => pcurve is null ? Surface(surface) : PCurve(surface, pcurve);

    private int PCurve(ISurface surface, ICurve twoD)
    {
        // G gives every pcurve the same 2D parameter-space context.
        int space = G(Complex("GEOMETRIC_REPRESENTATION_CONTEXT(2)", "PARAMETRIC_REPRESENTATION_CONTEXT()", "REPRESENTATION_CONTEXT('2D SPACE','')"));
        int rep = G($"DEFINITIONAL_REPRESENTATION('',(#{Curve(twoD, 2)}),#{space})");
        return G($"PCURVE('',#{Surface(surface)},#{rep})");
    }

    private int BSpline(BSplineCurve b, int dim)
    {
        // Degree, control points, unspecified form, closed flag and self-intersection .F.; dim
        // decides whether the control points are 2D or 3D.
        string head = $"{b.Degree},{Refs(b.ControlPoints.Select(p => Point(p, dim)))},.UNSPECIFIED.,{Bool(b.Closed)},.F.";
        string knots = $"({string.Join(",", b.Multiplicities)}),{Nums(b.Knots)},.UNSPECIFIED.";
        // A rational spline with a null Weights array does not match this pattern and is written
        // as non-rational.
        return G(b is { Rational: true, Weights: { } w }
            ? Complex("BOUNDED_CURVE()", $"B_SPLINE_CURVE({head})", $"B_SPLINE_CURVE_WITH_KNOTS({knots})", "CURVE()",
                "GEOMETRIC_REPRESENTATION_ITEM()", $"RATIONAL_B_SPLINE_CURVE({Nums(w)})", "REPRESENTATION_ITEM('')")
            : $"B_SPLINE_CURVE_WITH_KNOTS('',{head},{knots})");
    }

    private int BSpline(BSplineSurface b)
    {
        // ControlPoints is indexed [u, v], so nu is the count along u and nv the count along v.
        int nu = b.ControlPoints.GetLength(0), nv = b.ControlPoints.GetLength(1);
        // The rows of the control net run along v, one row per u index.
        var net = Enumerable.Range(0, nu).Select(i => Refs(Enumerable.Range(0, nv).Select(j => Point(b.ControlPoints[i, j])))).ToList();
        string head = $"{b.UDegree},{b.VDegree},({string.Join(",", net)}),.UNSPECIFIED.,{Bool(b.UClosed)},{Bool(b.VClosed)},.F.";
        string knots = $"({string.Join(",", b.UMultiplicities)}),({string.Join(",", b.VMultiplicities)}),{Nums(b.UKnots)},{Nums(b.VKnots)},.UNSPECIFIED.";
        if (!b.Rational) return G($"B_SPLINE_SURFACE_WITH_KNOTS('',{head},{knots})");
        // Weights are grouped into rows with the same [u, v] layout as the control net.
        string weights = "(" + string.Join(",", Enumerable.Range(0, nu).Select(i => Nums(Enumerable.Range(0, nv).Select(j => b.Weights[i, j])))) + ")";
        return G(Complex("BOUNDED_SURFACE()", $"B_SPLINE_SURFACE({head})", $"B_SPLINE_SURFACE_WITH_KNOTS({knots})",
            "GEOMETRIC_REPRESENTATION_ITEM()", $"RATIONAL_B_SPLINE_SURFACE({weights})", "REPRESENTATION_ITEM('')", "SURFACE()"));
    }

    /// <summary>
    /// A 2D placement uses only the origin and the reference direction; the axis is ignored.
    /// </summary>
    private int Axis(AxisPlacement a, int dim = 3) => dim == 3
        ? G($"AXIS2_PLACEMENT_3D('',#{Point(a.Origin)},#{Dir(a.Axis)},#{Dir(a.RefDir)})")
        : G($"AXIS2_PLACEMENT_2D('',#{Point(a.Origin, 2)},#{Dir(a.RefDir, 2)})");

    /// <summary>
    /// The magnitude is the length of d, leaving out Z in 2D: (3, 4, 0) gives a magnitude of 5.
    /// </summary>
    private int Vector((double X, double Y, double Z) d, int dim) =>
        G($"VECTOR('',#{Dir(d, dim)},{Num(Math.Sqrt(d.X * d.X + d.Y * d.Y + (dim == 3 ? d.Z * d.Z : 0)))})");

    /// <summary>
    /// A 3D point is rotated into the body frame and then moved by its origin; 2D parameter-space
    /// points are written unchanged.
    /// </summary>
    private int Point((double X, double Y, double Z) p, int dim = 3) =>
        G($"CARTESIAN_POINT('',{Coordinates(dim == 3 ? Plus(_o, Turn(p)) : p, dim)})");

    /// <summary>
    /// Directions are rotated into the frame but not moved by the origin.
    /// </summary>
    private int Dir((double X, double Y, double Z) d, int dim = 3) =>
        G($"DIRECTION('',{Coordinates(dim == 3 ? Turn(d) : d, dim)})");

    // ------------------------------------------------------------------ helpers

    /// <summary>Takes the body frame as axis2_placement_3d does: unit axis, reference direction made square to it.</summary>
    private void SetFrame(AxisPlacement f)
    {
        // Gram–Schmidt step: the part of RefDir along the axis is removed. For example, Axis
        // (0,0,2) and RefDir (1,0,1) give z=(0,0,1), along=1, x=(1,0,0).
        _z = Unit(f.Axis);
        double along = Dot(f.RefDir, _z);
        _x = Unit((f.RefDir.X - along * _z.X, f.RefDir.Y - along * _z.Y, f.RefDir.Z - along * _z.Z));
        // y = z × x completes a right-handed frame; continuing the example gives y=(0,1,0).
        _y = (_z.Y * _x.Z - _z.Z * _x.Y, _z.Z * _x.X - _z.X * _x.Z, _z.X * _x.Y - _z.Y * _x.X);
        _o = f.Origin;
    }

    /// <summary>
    /// Maps frame-local coordinates to global ones as v.X·x + v.Y·y + v.Z·z; the origin is added
    /// separately in Point.
    /// </summary>
    private (double X, double Y, double Z) Turn((double X, double Y, double Z) v) =>
        (v.X * _x.X + v.Y * _y.X + v.Z * _z.X, v.X * _x.Y + v.Y * _y.Y + v.Z * _z.Y, v.X * _x.Z + v.Y * _y.Z + v.Z * _z.Z);

    private static (double X, double Y, double Z) Plus((double X, double Y, double Z) a, (double X, double Y, double Z) b) =>
        (a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    private static double Dot((double X, double Y, double Z) a, (double X, double Y, double Z) b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    private static (double X, double Y, double Z) Unit((double X, double Y, double Z) v)
    {
        double l = Math.Sqrt(Dot(v, v));
        return (v.X / l, v.Y / l, v.Z / l);
    }

    private static string Coordinates((double X, double Y, double Z) p, int dim) =>
        dim == 3 ? $"({Num(p.X)},{Num(p.Y)},{Num(p.Z)})" : $"({Num(p.X)},{Num(p.Y)})";

    private static string Nums(IEnumerable<double> values) => "(" + string.Join(",", values.Select(Num)) + ")";

    private static string Bool(bool b) => b ? ".T." : ".F.";

    /// <summary>A complex entity instance: its partial entities in alphabetical order.</summary>
    private static string Complex(params string[] parts) => "(" + string.Concat(parts.Order(StringComparer.Ordinal)) + ")";

    /// <summary>
    /// AddDedup returns the id already given to identical text, which is why geometry and units
    /// shared between faces collapse into one entity.
    /// </summary>
    private int G(string body) => Builder.AddDedup(body);

    private NotSupportedException Unsupported(object? record) => new(record is null
        ? "A face or edge without geometry cannot be written to STEP."
        : $"{record.GetType().Name} has no entity in the STEP schema {_opts.Ap.SchemaIdentifier()}.");

    /// <summary>
    /// Ties a WrittenAs value to the builder whose ids it refers to.
    /// </summary>
    private sealed record Memo<T>(StepBuilder Builder, T Value);

    private object Mark<T>(T value) => new Memo<T>(Builder, value);

    /// <summary>Whether the node was written by this emitter; a mark left by another write is not taken.</summary>
    private bool Written<T>(object? mark, out T value)
    {
        // A mark of another type, or one left by a different builder, counts as not written, so
        // ids meant for another file are never reused.
        bool hit = mark is Memo<T> m && ReferenceEquals(m.Builder, Builder);
        value = hit ? ((Memo<T>)mark!).Value : default!;
        return hit;
    }
}
