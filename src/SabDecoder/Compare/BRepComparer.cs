/*
 * Compares two Body models structurally. It walks body, lump, shell, face, loop, coedge, edge and
 * vertex in parallel by index, then descends into surfaces, curves, pcurves and B-spline data.
 * Every mismatch becomes a slash-separated path message passed through Add, which caps how many
 * are kept. A count mismatch at any level is reported and stops the descent below that level,
 * because later items could not be paired by index. The done-sets and the result live on the
 * instance and are never reset, so CompareBodies builds a fresh comparer for each comparison.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SabDecoder.Model;

namespace SabDecoder.Compare;

/// <summary>
/// Structural comparison of two <see cref="Body"/> models. Differences are
/// collected as path-tagged messages in a <see cref="ComparisonResult"/>.
///
/// <para><b>Shared topology.</b> An edge or vertex pair that has already been
/// compared is skipped entirely when it is reached again through another owner.</para>
/// </summary>
public sealed class BRepComparer
{
    /// <summary>
    /// Used as an absolute per-component limit in Vec and Vec2, but scaled by max(1, |a|) in Num.
    /// </summary>
    private readonly double _tol;
    /// <summary>
    /// Collects messages across the whole walk; Face, Coedge, Edge and Vertex also bump its
    /// counters, and those counters keep growing after the message cap is reached.
    /// </summary>
    private readonly ComparisonResult _result = new();
    /// <summary>
    /// Keyed on the ordered pair, so the same edge of a paired with a different edge of b is
    /// compared again.
    /// </summary>
    private readonly HashSet<(Edge, Edge)> _edgesDone = new();
    private readonly HashSet<(Vertex, Vertex)> _verticesDone = new();
    /// <summary>
    /// Cap on stored messages; Add appends one suppression marker when it is reached and drops
    /// anything later.
    /// </summary>
    private readonly int _maxDifferences;

    public BRepComparer(double tolerance = 1e-9, int maxDifferences = 200)
    {
        _tol = tolerance;
        _maxDifferences = maxDifferences;
    }

    /// <summary>
    /// Uses the default cap of 200 messages; callers that need another cap must construct
    /// BRepComparer themselves, but Body and the result field are private.
    /// </summary>
    public static ComparisonResult CompareBodies(Body a, Body b, double tolerance = 1e-9)
    {
        var c = new BRepComparer(tolerance);
        // The root path is "body", so messages read like
        // "body/lump0/shell1/face3/loop0/coedge2/edge/curve/range/start: ...".
        c.Body(a, b, "body");
        return c._result;
    }

    private void Body(Body a, Body b, string path)
    {
        var la = a.Lumps.ToList();
        var lb = b.Lumps.ToList();
        // Returning here also skips the transform comparison, so a lump count mismatch is the only
        // message for the body.
        if (la.Count != lb.Count) { Add($"{path}: lump count {la.Count} vs {lb.Count}"); return; }

        // Presence is compared by exclusive-or of the two null checks; only when both are present
        // are the matrices compared.
        if ((a.Transform is null) != (b.Transform is null))
            Add($"{path}: transform present {a.Transform is not null} vs {b.Transform is not null}");
        else if (a.Transform is not null)
            Transform(a.Transform.Transform, b.Transform!.Transform, path + "/transform");

        // Lumps are matched purely by position, so identical lumps stored in a different order are
        // reported as differences.
        for (int i = 0; i < la.Count; i++) Lump(la[i], lb[i], $"{path}/lump{i}");
    }

    private void Lump(Lump a, Lump b, string path)
    {
        var sa = a.Shells.ToList();
        var sb = b.Shells.ToList();
        if (sa.Count != sb.Count) { Add($"{path}: shell count {sa.Count} vs {sb.Count}"); return; }
        for (int i = 0; i < sa.Count; i++) Shell(sa[i], sb[i], $"{path}/shell{i}");
    }

    private void Shell(Shell a, Shell b, string path)
    {
        var fa = a.Faces.ToList();
        var fb = b.Faces.ToList();
        if (fa.Count != fb.Count) { Add($"{path}: face count {fa.Count} vs {fb.Count}"); return; }
        for (int i = 0; i < fa.Count; i++) Face(fa[i], fb[i], $"{path}/face{i}");
    }

    private void Face(Face a, Face b, string path)
    {
        // Counted before any check, so faces that stop at a loop count mismatch still count as
        // compared.
        _result.FacesCompared++;

        if (a.Reversed != b.Reversed)
            Add($"{path}: sense {Sense(a.Reversed)} vs {Sense(b.Reversed)}");
        if (a.DoubleSided != b.DoubleSided)
            Add($"{path}: sides {a.DoubleSided} vs {b.DoubleSided}");

        // The surface is compared even when the sense or sidedness already differed, so one face
        // can yield several messages.
        Surface(a.Surface, b.Surface, path + "/surface");

        var la = a.Loops.ToList();
        var lb = b.Loops.ToList();
        if (la.Count != lb.Count) { Add($"{path}: loop count {la.Count} vs {lb.Count}"); return; }
        for (int i = 0; i < la.Count; i++) Loop(la[i], lb[i], $"{path}/loop{i}");
    }

    private void Loop(Loop a, Loop b, string path)
    {
        var ca = a.Coedges.ToList();
        var cb = b.Coedges.ToList();
        if (ca.Count != cb.Count) { Add($"{path}: coedge count {ca.Count} vs {cb.Count}"); return; }
        for (int i = 0; i < ca.Count; i++) Coedge(ca[i], cb[i], $"{path}/coedge{i}");
    }

    private void Coedge(Coedge a, Coedge b, string path)
    {
        _result.CoedgesCompared++;

        if (a.Reversed != b.Reversed)
            Add($"{path}: sense {Sense(a.Reversed)} vs {Sense(b.Reversed)}");
        // Only whether a partner exists is checked; the partner coedge itself is not walked from
        // here.
        if ((a.Partner is null) != (b.Partner is null))
            Add($"{path}: partner present {a.Partner is not null} vs {b.Partner is not null}");

        if ((a.PCurve is null) != (b.PCurve is null))
            Add($"{path}: pcurve present {a.PCurve is not null} vs {b.PCurve is not null}");
        else if (a.PCurve is not null)
            PCurve(a.PCurve, b.PCurve!, path + "/pcurve");

        // Parameters are compared only when both coedges are tolerant; if exactly one is, a single
        // 'tolerant' message is recorded instead.
        if (a is TCoedge ta && b is TCoedge tb)
        {
            Num(ta.StartParam, tb.StartParam, path + "/startParam");
            Num(ta.EndParam, tb.EndParam, path + "/endParam");
        }
        else if ((a is TCoedge) != (b is TCoedge))
        {
            Add($"{path}: tolerant {a is TCoedge} vs {b is TCoedge}");
        }

        // A missing edge on one side ends this coedge; when both edges are null there is nothing
        // more to compare.
        if ((a.Edge is null) != (b.Edge is null))
        {
            Add($"{path}: edge present {a.Edge is not null} vs {b.Edge is not null}");
            return;
        }
        if (a.Edge is not null)
            Edge(a.Edge, b.Edge!, path + "/edge");
    }

    private void Edge(Edge a, Edge b, string path)
    {
        // An edge is referenced from both coedges that share it; walk it once.
        if (!_edgesDone.Add((a, b))) return;
        // Because of the early return above, this counts distinct edge pairs, not coedge visits.
        _result.EdgesCompared++;

        if (a.Reversed != b.Reversed)
            Add($"{path}: sense {Sense(a.Reversed)} vs {Sense(b.Reversed)}");
        if (a.Convexity != b.Convexity)
            Add($"{path}: convexity '{a.Convexity}' vs '{b.Convexity}'");
        // Parameters go through Num, so they are compared relative to the size of a's value.
        Num(a.StartParam, b.StartParam, path + "/startParam");
        Num(a.EndParam, b.EndParam, path + "/endParam");

        if (a is TEdge ta && b is TEdge tb)
            Num(ta.Tolerance, tb.Tolerance, path + "/tolerance");
        else if ((a is TEdge) != (b is TEdge))
            Add($"{path}: tolerant {a is TEdge} vs {b is TEdge}");

        // The curve and both vertices are reached only through an edge, and only the first time
        // that edge pair is seen.
        Curve(a.Curve, b.Curve, path + "/curve");
        Vertex(a.StartVertex, b.StartVertex, path + "/start");
        Vertex(a.EndVertex, b.EndVertex, path + "/end");
    }

    private void Vertex(Vertex? a, Vertex? b, string path)
    {
        // One vertex missing is a difference; both missing is a match.
        if ((a is null) != (b is null)) { Add($"{path}: vertex present {a is not null} vs {b is not null}"); return; }
        if (a is null) return;
        // Vertices are shared by several edges, so the pair set stops repeat comparisons and
        // repeat messages; b is non-null here because of the check above.
        if (!_verticesDone.Add((a, b!))) return;
        _result.VerticesCompared++;

        // For tolerant vertices only the type is compared, not any tolerance value.
        Vec(a.Position, b!.Position, path + "/position");
        if ((a is TVertex) != (b is TVertex))
            Add($"{path}: tolerant {a is TVertex} vs {b is TVertex}");
    }

    /// <summary>
    /// Rows and translation use the absolute tolerance through Vec, while the scale uses the
    /// relative rule in Num; the three flags collapse into one message.
    /// </summary>
    private void Transform(AffineTransform a, AffineTransform b, string path)
    {
        Vec(a.Row0, b.Row0, path + "/row0");
        Vec(a.Row1, b.Row1, path + "/row1");
        Vec(a.Row2, b.Row2, path + "/row2");
        Vec(a.Translation, b.Translation, path + "/translation");
        Num(a.Scale, b.Scale, path + "/scale");
        if (a.HasRotation != b.HasRotation || a.HasReflection != b.HasReflection || a.HasShear != b.HasShear)
            Add($"{path}: flags differ");
    }

    // ------------------------------------------------------------------
    // Surfaces
    // ------------------------------------------------------------------

    private void Surface(Surface? a, Surface? b, string path)
    {
        // ReferenceEquals is true when both are null, so two absent surfaces count as equal.
        if (a is null || b is null)
        {
            if (!ReferenceEquals(a, b))
                Add($"{path}: surface present {a is not null} vs {b is not null}");
            return;
        }
        // Differing kinds end the comparison, since the kind-specific fields would not correspond.
        if (a.Kind != b.Kind)
        {
            Add($"{path}: kind {a.Kind} vs {b.Kind}");
            return;
        }

        // Parameter ranges are compared for every kind, including kinds the switch below has no
        // case for.
        Range(a.URange, b.URange, path + "/uRange");
        Range(a.VRange, b.VRange, path + "/vRange");

        // Each case also requires b to be the same class; if it is not, or the class has no case,
        // only the ranges above are compared.
        switch (a)
        {
            case PlaneSurface pa when b is PlaneSurface pb:
                Vec(pa.Root, pb.Root, path + "/root");
                Vec(pa.Normal, pb.Normal, path + "/normal");
                Vec(pa.UDirection, pb.UDirection, path + "/uDir");
                Flag(pa.ReverseV, pb.ReverseV, path + "/reverseV");
                break;

            case ConeSurface ca when b is ConeSurface cb:
                Vec(ca.Center, cb.Center, path + "/center");
                Vec(ca.Axis, cb.Axis, path + "/axis");
                Vec(ca.MajorAxis, cb.MajorAxis, path + "/major");
                Num(ca.Ratio, cb.Ratio, path + "/ratio");
                Num(ca.SinAngle, cb.SinAngle, path + "/sin");
                Num(ca.CosAngle, cb.CosAngle, path + "/cos");
                Num(ca.UParamScale, cb.UParamScale, path + "/uScale");
                Flag(ca.ReverseU, cb.ReverseU, path + "/reverseU");
                Range(ca.EllipseRange, cb.EllipseRange, path + "/ellipseRange");
                break;

            case SphereSurface sa when b is SphereSurface sb:
                Vec(sa.Center, sb.Center, path + "/center");
                Num(sa.Radius, sb.Radius, path + "/radius");
                Vec(sa.UVOriginDirection, sb.UVOriginDirection, path + "/uvOrigin");
                Vec(sa.PoleDirection, sb.PoleDirection, path + "/pole");
                Flag(sa.ReverseV, sb.ReverseV, path + "/reverseV");
                break;

            case TorusSurface ta when b is TorusSurface tb:
                Vec(ta.Center, tb.Center, path + "/center");
                Vec(ta.Normal, tb.Normal, path + "/normal");
                Num(ta.MajorRadius, tb.MajorRadius, path + "/R");
                Num(ta.MinorRadius, tb.MinorRadius, path + "/r");
                Vec(ta.UVOriginDirection, tb.UVOriginDirection, path + "/uvOrigin");
                Flag(ta.ReverseV, tb.ReverseV, path + "/reverseV");
                break;

            case SplineSurface spa when b is SplineSurface spb:
                Flag(spa.Reversed, spb.Reversed, path + "/reversed");
                // Spline surfaces carry their geometry in a definition object, compared field by
                // field in SplineSurfaceDef.
                SplineSurfaceDef(spa.Definition, spb.Definition, path + "/def");
                break;
        }
    }

    /// <summary>
    /// Unlike Surface and Curve, a kind mismatch here does not stop the walk: every field is
    /// compared whatever the kind, and nullable parts pass through helpers that treat two nulls as
    /// equal.
    /// </summary>
    private void SplineSurfaceDef(SplineSurfaceDefinition a, SplineSurfaceDefinition b, string path)
    {
        if (a.Kind != b.Kind) Add($"{path}: kind {a.Kind} vs {b.Kind}");
        if (a.IsInterpreted != b.IsInterpreted) Add($"{path}: interpreted {a.IsInterpreted} vs {b.IsInterpreted}");

        BsSurface(a.Surface, b.Surface, path + "/bs3");
        Num(a.FitTolerance, b.FitTolerance, path + "/fitTol");
        Disc(a.UDiscontinuities, b.UDiscontinuities, path + "/uDisc");
        Disc(a.VDiscontinuities, b.VDiscontinuities, path + "/vDisc");
        Curve(a.ProfileCurve, b.ProfileCurve, path + "/profile");
        Vec(a.SweepVector, b.SweepVector, path + "/sweep");
        Vec(a.AxisRoot, b.AxisRoot, path + "/axisRoot");
        Vec(a.AxisDirection, b.AxisDirection, path + "/axisDir");
        // This recurses back into Surface, so nested base surfaces are compared as deep as the
        // definitions nest.
        Surface(a.BaseSurface, b.BaseSurface, path + "/base");
        BsCurve(a.ParameterCurve, b.ParameterCurve, path + "/paramCurve");
        Num(a.OrthoScalar, b.OrthoScalar, path + "/orthoScalar");
        Num(a.OffsetDistance, b.OffsetDistance, path + "/offsetDistance");
        BlendSupport(a.LeftSupport, b.LeftSupport, path + "/left");
        BlendSupport(a.RightSupport, b.RightSupport, path + "/right");
        Curve(a.SpineCurve, b.SpineCurve, path + "/spine");
        Num(a.LeftRadius, b.LeftRadius, path + "/leftRadius");
        Num(a.RightRadius, b.RightRadius, path + "/rightRadius");
        // These scalar fields are compared with plain inequality, with no tolerance.
        if (a.RadiusForm != b.RadiusForm)
            Add($"{path}/radiusForm: {a.RadiusForm} vs {b.RadiusForm}");
        Range(a.BlendRange1, b.BlendRange1, path + "/blendRange1");
        Range(a.BlendRange2, b.BlendRange2, path + "/blendRange2");
        if (a.BlendFlag != b.BlendFlag) Add($"{path}/blendFlag: {a.BlendFlag} vs {b.BlendFlag}");
        Num(a.BlendTolerance1, b.BlendTolerance1, path + "/blendTol1");
        Num(a.BlendTolerance2, b.BlendTolerance2, path + "/blendTol2");
        if (a.BlendTrailingInt != b.BlendTrailingInt)
            Add($"{path}/blendTrailingInt: {a.BlendTrailingInt} vs {b.BlendTrailingInt}");
    }

    /// <summary>
    /// Null handling matches Surface and Curve: both absent is a match, one absent is reported and
    /// stops.
    /// </summary>
    private void BlendSupport(BlendSupport? a, BlendSupport? b, string path)
    {
        if (a is null || b is null)
        {
            if (!ReferenceEquals(a, b))
                Add($"{path}: support present {a is not null} vs {b is not null}");
            return;
        }
        // A kind mismatch is reported but the remaining support fields are still compared.
        if (a.Kind != b.Kind) Add($"{path}: kind {a.Kind} vs {b.Kind}");
        Surface(a.Surface, b.Surface, path + "/surface");
        Curve(a.Curve, b.Curve, path + "/curve");
        BsCurve(a.ParameterCurve, b.ParameterCurve, path + "/paramCurve");
        Vec(a.Point, b.Point, path + "/point");
    }

    // ------------------------------------------------------------------
    // Curves
    // ------------------------------------------------------------------

    private void Curve(Curve? a, Curve? b, string path)
    {
        if (a is null || b is null)
        {
            if (!ReferenceEquals(a, b))
                Add($"{path}: curve present {a is not null} vs {b is not null}");
            return;
        }
        if (a.Kind != b.Kind)
        {
            Add($"{path}: kind {a.Kind} vs {b.Kind}");
            return;
        }
        // The parameter range is compared before the kind-specific fields, for every curve kind.
        Range(a.ParamRange, b.ParamRange, path + "/range");

        // Curve kinds without a case here, or a b of another class, get only the range comparison.
        switch (a)
        {
            case StraightCurve sa when b is StraightCurve sb:
                Vec(sa.Root, sb.Root, path + "/root");
                Vec(sa.Direction, sb.Direction, path + "/dir");
                break;

            case EllipseCurve ea when b is EllipseCurve eb:
                Vec(ea.Center, eb.Center, path + "/center");
                Vec(ea.Normal, eb.Normal, path + "/normal");
                Vec(ea.MajorAxis, eb.MajorAxis, path + "/major");
                Num(ea.Ratio, eb.Ratio, path + "/ratio");
                break;

            case IntCurve ia when b is IntCurve ib:
                Flag(ia.Reversed, ib.Reversed, path + "/reversed");
                IntCurveDef(ia.Definition, ib.Definition, path + "/def");
                break;
        }
    }

    /// <summary>
    /// As in SplineSurfaceDef, a differing kind is reported but all fields are still compared.
    /// </summary>
    private void IntCurveDef(IntCurveDefinition a, IntCurveDefinition b, string path)
    {
        if (a.Kind != b.Kind)
            Add($"{path}: kind {a.Kind} vs {b.Kind}");

        BsCurve(a.Curve, b.Curve, path + "/bs3");
        Num(a.FitTolerance, b.FitTolerance, path + "/fitTol");
        Surface(a.Surface1, b.Surface1, path + "/surf1");
        Surface(a.Surface2, b.Surface2, path + "/surf2");
        BsCurve(a.PCurve1, b.PCurve1, path + "/pcur1");
        BsCurve(a.PCurve2, b.PCurve2, path + "/pcur2");
        Range(a.SafeRange, b.SafeRange, path + "/safeRange");
        Disc(a.Discontinuities, b.Discontinuities, path + "/disc");
        // Compared with plain inequality and quoted in the message.
        if (a.DefiningSurface != b.DefiningSurface)
            Add($"{path}: defining surface '{a.DefiningSurface}' vs '{b.DefiningSurface}'");
    }

    private void PCurve(PCurve a, PCurve b, string path)
    {
        // The offset is compared in both branches below, using the absolute tolerance.
        Vec2(a.Offset, b.Offset, path + "/offset");

        // Only when both pcurves have definition type 0 is the stored definition compared; any
        // other combination, including 0 against nonzero, compares only the effective curves, and
        // Reversed is then not checked.
        if (a.DefinitionType == 0 && b.DefinitionType == 0)
        {
            Flag(a.Reversed, b.Reversed, path + "/reversed");
            if (a.Definition is null || b.Definition is null)
            {
                if (!ReferenceEquals(a.Definition, b.Definition))
                    Add($"{path}: definition present {a.Definition is not null} vs {b.Definition is not null}");
                return;
            }
            if (a.Definition.Kind != b.Definition.Kind) Add($"{path}: kind {a.Definition.Kind} vs {b.Definition.Kind}");
            BsCurve(a.Definition.Curve, b.Definition.Curve, path + "/bs2");
            Num(a.Definition.FitTolerance, b.Definition.FitTolerance, path + "/fitTol");
            Surface(a.Definition.Surface, b.Definition.Surface, path + "/surface");
        }
        else
        {
            BsCurve(a.EffectiveCurve, b.EffectiveCurve, path + "/bs2(effective)");
        }
    }

    // ------------------------------------------------------------------
    // NURBS
    // ------------------------------------------------------------------

    private void BsCurve(BSplineCurve? a, BSplineCurve? b, string path)
    {
        // Both absent is a match; one absent is reported and stops.
        if (a is null || b is null)
        {
            if (!ReferenceEquals(a, b)) Add($"{path}: spline present {a is not null} vs {b is not null}");
            return;
        }
        // The header message shows degree, rationality and form but not dimension, even though a
        // dimension mismatch also triggers it.
        if (a.Degree != b.Degree || a.Rational != b.Rational || a.Form != b.Form || a.Dimension != b.Dimension)
        {
            Add($"{path}: header deg={a.Degree}/{b.Degree} rational={a.Rational}/{b.Rational} form={a.Form}/{b.Form}");
            return;
        }
        if (a.Knots.Count != b.Knots.Count)
        {
            Add($"{path}: knot count {a.Knots.Count} vs {b.Knots.Count}");
            return;
        }
        // Multiplicities are indexed alongside Knots, so each curve needs at least as many
        // multiplicities as knots.
        for (int i = 0; i < a.Knots.Count; i++)
        {
            Num(a.Knots[i], b.Knots[i], $"{path}/knot{i}");
            if (a.Multiplicities[i] != b.Multiplicities[i])
                Add($"{path}/mult{i}: {a.Multiplicities[i]} vs {b.Multiplicities[i]}");
        }
        // The point count is checked even after knot differences, but a mismatch ends the
        // comparison before any point is read.
        if (a.ControlPointCount != b.ControlPointCount)
        {
            Add($"{path}: control point count {a.ControlPointCount} vs {b.ControlPointCount}");
            return;
        }
        // Each point is compared per coordinate up to Dimension, e.g. Dimension 2 compares [i][0]
        // and [i][1]; weights are read only for rational curves, and the header check has already
        // made both sides agree on that.
        for (int i = 0; i < a.ControlPointCount; i++)
        {
            for (int k = 0; k < a.Dimension; k++)
                Num(a.ControlPoints[i][k], b.ControlPoints[i][k], $"{path}/cp{i}[{k}]");
            if (a.Rational) Num(a.Weights[i], b.Weights[i], $"{path}/w{i}");
        }
    }

    /// <summary>
    /// Same pattern as BsCurve, applied separately to the u and v directions.
    /// </summary>
    private void BsSurface(BSplineSurface? a, BSplineSurface? b, string path)
    {
        if (a is null || b is null)
        {
            if (!ReferenceEquals(a, b)) Add($"{path}: spline present {a is not null} vs {b is not null}");
            return;
        }
        if (a.UDegree != b.UDegree || a.VDegree != b.VDegree ||
            a.Rational != b.Rational ||
            a.UForm != b.UForm || a.VForm != b.VForm ||
            a.USingularity != b.USingularity || a.VSingularity != b.VSingularity ||
            a.RationalIn != b.RationalIn)
        {
            // The message gives no detail; the differing header field has to be found by
            // inspecting both surfaces.
            Add($"{path}: header differs");
            return;
        }
        if (a.UKnots.Count != b.UKnots.Count || a.VKnots.Count != b.VKnots.Count)
        {
            Add($"{path}: knot counts differ");
            return;
        }
        for (int i = 0; i < a.UKnots.Count; i++)
        {
            Num(a.UKnots[i], b.UKnots[i], $"{path}/uKnot{i}");
            // Multiplicity mismatches are tagged only with the path, without the two values.
            if (a.UMultiplicities[i] != b.UMultiplicities[i]) Add($"{path}/uMult{i}");
        }
        for (int i = 0; i < a.VKnots.Count; i++)
        {
            Num(a.VKnots[i], b.VKnots[i], $"{path}/vKnot{i}");
            if (a.VMultiplicities[i] != b.VMultiplicities[i]) Add($"{path}/vMult{i}");
        }
        // The control net is a flat list read by index from a's count, so equal NumU and NumV must
        // imply lists of equal length.
        if (a.NumU != b.NumU || a.NumV != b.NumV)
        {
            Add($"{path}: control net {a.NumU}x{a.NumV} vs {b.NumU}x{b.NumV}");
            return;
        }
        for (int i = 0; i < a.ControlPoints.Count; i++)
        {
            Vec(a.ControlPoints[i], b.ControlPoints[i], $"{path}/cp{i}");
            if (a.Rational) Num(a.Weights[i], b.Weights[i], $"{path}/w{i}");
        }
    }

    /// <summary>
    /// The three discontinuity lists are compared independently, each with its own count check.
    /// </summary>
    private void Disc(DiscontinuityInfo a, DiscontinuityInfo b, string path)
    {
        List(a.C1, b.C1, path + "/c1");
        List(a.C2, b.C2, path + "/c2");
        List(a.C3, b.C3, path + "/c3");
    }

    /// <summary>
    /// A count mismatch ends the comparison of this list only; the other lists are still compared.
    /// </summary>
    private void List(IReadOnlyList<double> a, IReadOnlyList<double> b, string path)
    {
        if (a.Count != b.Count) { Add($"{path}: count {a.Count} vs {b.Count}"); return; }
        for (int i = 0; i < a.Count; i++) Num(a[i], b[i], $"{path}[{i}]");
    }

    // ------------------------------------------------------------------
    // Primitives
    // ------------------------------------------------------------------

    private void Range(Interval a, Interval b, string path)
    {
        // Infinite ends must agree first; after that a finite start or end in a must have a value
        // in b too.
        if (a.IsStartInfinite != b.IsStartInfinite || a.IsEndInfinite != b.IsEndInfinite)
        { Add($"{path}: {a} vs {b}"); return; }
        // An end with no value is skipped, e.g. two ranges both infinite at the start compare only
        // their ends.
        if (a.Start is double s) Num(s, b.Start!.Value, path + "/start");
        if (a.End is double e) Num(e, b.End!.Value, path + "/end");
    }

    /// <summary>
    /// Absolute per component: with tolerance 1e-9, (1,0,0) against (1,0,2e-9) is reported whatever
    /// the vector's length.
    /// </summary>
    private void Vec(Vec3 a, Vec3 b, string path)
    {
        if (Math.Abs(a.X - b.X) > _tol || Math.Abs(a.Y - b.Y) > _tol || Math.Abs(a.Z - b.Z) > _tol)
            Add($"{path}: {a} vs {b}");
    }

    private void Vec2(Vec2 a, Vec2 b, string path)
    {
        if (Math.Abs(a.U - b.U) > _tol || Math.Abs(a.V - b.V) > _tol)
            Add($"{path}: {a} vs {b}");
    }

    private void Num(double a, double b, string path)
    {
        // The allowed gap grows with |a| above 1: with tolerance 1e-9, a = 1000 allows 1e-6 while
        // a = 0.5 allows 1e-9. Only a sets the scale, so swapping the arguments can change the
        // result; "R" prints values that round-trip exactly.
        if (Math.Abs(a - b) > _tol * Math.Max(1.0, Math.Abs(a)))
            Add($"{path}: {a.ToString("R", CultureInfo.InvariantCulture)} vs {b.ToString("R", CultureInfo.InvariantCulture)}");
    }

    private void Flag(bool a, bool b, string path)
    {
        // Exact comparison of boolean fields, tagged with the path.
        if (a != b) Add($"{path}: {a} vs {b}");
    }

    /// <summary>
    /// Renders a reversal flag as the word used in sense messages.
    /// </summary>
    private static string Sense(bool reversed) => reversed ? "reversed" : "forward";

    private void Add(string s)
    {
        // With the default cap of 200, messages are kept while fewer than 200 are stored. At
        // exactly 200 the suppression marker is added instead, and once the marker has raised the
        // count past 200 both branches fail and later messages are dropped.
        if (_result.Differences.Count < _maxDifferences) _result.Add(s);
        else if (_result.Differences.Count == _maxDifferences) _result.Add("... further differences suppressed");
    }
}
