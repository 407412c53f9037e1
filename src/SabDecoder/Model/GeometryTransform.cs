/*
 * Rebuilds model geometry under an AffineTransform through extension methods. Each method returns
 * the input instance itself when the transform is identity, and a new object otherwise. Calls
 * recurse down the content tree: a SplineSurface goes through its SplineSurfaceDefinition, and an
 * IntCurve through its IntCurveDefinition, to their nested surfaces, curves and B-splines.
 * Positions use ApplyToPoint, unit directions ApplyToDirection, sized vectors ApplyToVector and
 * normals ApplyToNormal, while radii and tolerances are multiplied by UniformScale; ranges, flags
 * and extra tokens are assigned across as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SabDecoder.Model;

/// <summary>
/// Content-level geometry transform: applies an <see cref="AffineTransform"/> to every
/// coordinate/direction of a surface, curve, B-spline, or intersection curve. No entity/reference
/// machinery, no allocation-identity semantics — purely creates new objects with transformed numbers.
/// </summary>
public static class GeometryTransform
{
    public static Surface Transformed(this Surface s, AffineTransform t)
    {
        // The result can be the very same instance as the input.
        if (t.IsIdentity)
            return s;
        // This is the length of the image of the X basis vector, whatever the transform is. For a
        // similarity it is the single factor, so rows scaled by 2 give 2 and a sphere of radius 5
        // becomes radius 10.
        double scale = t.UniformScale;
        switch (s)
        {
            case NullSurface:
            {
                return s;
            }
            case PlaneSurface plane:
            {
                // ApplyToNormal multiplies by the determinant times the inverse-transpose, so
                // under a reflection the normal comes out opposite to the normalised image of the
                // old normal. UDirection is normalised, and V orientation stays in ReverseV.
                return new PlaneSurface
                {
                    Root = t.ApplyToPoint(plane.Root),
                    Normal = t.ApplyToNormal(plane.Normal),
                    UDirection = t.ApplyToDirection(plane.UDirection),
                    ReverseV = plane.ReverseV,
                    URange = plane.URange, VRange = plane.VRange,
                    ExtraTokens = plane.ExtraTokens,
                };
            }
            case ConeSurface cone:
            {
                // Axis is normalised but MajorAxis keeps its scaled length, so (3,0,0) under scale
                // 2 becomes (6,0,0). Ratio, SinAngle and CosAngle are unitless and stay, while
                // UParamScale grows with the length scale.
                return new ConeSurface
                {
                    Center = t.ApplyToPoint(cone.Center),
                    Axis = t.ApplyToDirection(cone.Axis),
                    MajorAxis = t.ApplyToVector(cone.MajorAxis),
                    Ratio = cone.Ratio,
                    EllipseRange = cone.EllipseRange,
                    SinAngle = cone.SinAngle,
                    CosAngle = cone.CosAngle,
                    UParamScale = cone.UParamScale * scale,
                    ReverseU = cone.ReverseU,
                    URange = cone.URange, VRange = cone.VRange,
                    ExtraTokens = cone.ExtraTokens,
                };
            }
            case SphereSurface sphere:
            {
                // Both reference directions are normalised, so only Radius carries the scale.
                return new SphereSurface
                {
                    Center = t.ApplyToPoint(sphere.Center),
                    Radius = sphere.Radius * scale,
                    UVOriginDirection = t.ApplyToDirection(sphere.UVOriginDirection),
                    PoleDirection = t.ApplyToDirection(sphere.PoleDirection),
                    ReverseV = sphere.ReverseV,
                    URange = sphere.URange, VRange = sphere.VRange,
                    ExtraTokens = sphere.ExtraTokens,
                };
            }
            case TorusSurface torus:
            {
                // The normal here uses ApplyToDirection, so unlike the plane it is not flipped by
                // a reflection; both radii take the same factor.
                return new TorusSurface
                {
                    Center = t.ApplyToPoint(torus.Center),
                    Normal = t.ApplyToDirection(torus.Normal),
                    MajorRadius = torus.MajorRadius * scale,
                    MinorRadius = torus.MinorRadius * scale,
                    UVOriginDirection = t.ApplyToDirection(torus.UVOriginDirection),
                    ReverseV = torus.ReverseV,
                    URange = torus.URange, VRange = torus.VRange,
                    ExtraTokens = torus.ExtraTokens,
                };
            }
            case SplineSurface spline:
            {
                return new SplineSurface
                {
                    Reversed = spline.Reversed,
                    Definition = spline.Definition.Transformed(t),
                    URange = spline.URange, VRange = spline.VRange,
                    ExtraTokens = spline.ExtraTokens,
                };
            }
            default:
                // Any surface subtype not matched above raises rather than being returned
                // untransformed.
                throw new NotSupportedException($"Cannot transform surface kind '{s.Kind}'");
        }
    }

    public static Curve Transformed(this Curve c, AffineTransform t)
    {
        if (t.IsIdentity)
            return c;
        switch (c)
        {
            // PCurves are parameter-space data, so like NullCurve they come back as the same
            // instance.
            case NullCurve or PCurve:
            {
                return c;
            }
            case StraightCurve line:
            {
                // Direction is not normalised, so with ParamRange unchanged each parameter still
                // hits the image of its old point. With root (0,0,0), direction (1,0,0), scale 2
                // and t = 3, the result is (6,0,0), twice the old (3,0,0).
                return new StraightCurve
                {
                    Root = t.ApplyToPoint(line.Root),
                    Direction = t.ApplyToVector(line.Direction),
                    ParamRange = line.ParamRange,
                    ExtraTokens = line.ExtraTokens,
                };
            }
            case EllipseCurve ell:
            {
                // The normal takes the same determinant-signed ApplyToNormal path as the plane.
                // MajorAxis keeps its length, so with Ratio unchanged the minor axis scales with
                // it.
                return new EllipseCurve
                {
                    Center = t.ApplyToPoint(ell.Center),
                    Normal = t.ApplyToNormal(ell.Normal),
                    MajorAxis = t.ApplyToVector(ell.MajorAxis),
                    Ratio = ell.Ratio,
                    ParamRange = ell.ParamRange,
                    ExtraTokens = ell.ExtraTokens,
                };
            }
            case IntCurve intCurve:
            {
                return new IntCurve
                {
                    Reversed = intCurve.Reversed,
                    Definition = intCurve.Definition.Transformed(t),
                    ParamRange = intCurve.ParamRange,
                    ExtraTokens = intCurve.ExtraTokens,
                };
            }
            default:
                throw new NotSupportedException($"Cannot transform curve kind '{c.Kind}'");
        }
    }

    public static BSplineCurve Transformed(this BSplineCurve b, AffineTransform t)
    {
        // Curves with other than 3 values per point, such as 2-D parameter-space splines, are
        // returned as they are.
        if (b.Dimension != 3 || t.IsIdentity)
            return b;
        // Weights are reused unchanged: an affine map applied to the control points of a rational
        // B-spline gives the mapped curve with the same weights.
        List<double[]> points = b.ControlPoints
            .Select(p =>
            {
                // Reads exactly three values; any further value in an entry is dropped.
                Vec3 moved = t.ApplyToPoint(new Vec3(p[0], p[1], p[2]));
                return new[] { moved.X, moved.Y, moved.Z };
            })
            .ToList();
        // A fresh object starts with no cached full knot vector, which FullKnotVector rebuilds on
        // first use.
        return new BSplineCurve
        {
            Dimension = 3, Rational = b.Rational, Degree = b.Degree, Form = b.Form,
            Knots = b.Knots, Multiplicities = b.Multiplicities,
            ControlPoints = points, Weights = b.Weights,
        };
    }

    public static BSplineSurface Transformed(this BSplineSurface s, AffineTransform t)
    {
        // There is no dimension check here: every control point is mapped with ApplyToPoint and
        // the weights are kept.
        if (t.IsIdentity)
            return s;
        return new BSplineSurface
        {
            Rational = s.Rational, RationalIn = s.RationalIn,
            UDegree = s.UDegree, VDegree = s.VDegree,
            UForm = s.UForm, VForm = s.VForm,
            USingularity = s.USingularity, VSingularity = s.VSingularity,
            UKnots = s.UKnots, UMultiplicities = s.UMultiplicities,
            VKnots = s.VKnots, VMultiplicities = s.VMultiplicities,
            NumU = s.NumU, NumV = s.NumV,
            ControlPoints = s.ControlPoints.Select(t.ApplyToPoint).ToList(),
            Weights = s.Weights,
        };
    }

    /// <summary>
    /// Kind/SubtypeIndex/Version/ExtraTokens and the other identity fields are copied unchanged; the
    /// 3-D curve and the two nested surfaces are transformed, and the fit tolerance scales with the
    /// uniform scale.
    /// </summary>
    public static IntCurveDefinition Transformed(this IntCurveDefinition d, AffineTransform t)
    {
        if (t.IsIdentity)
            return d;
        // A null nested curve or surface stays null through the ?. calls, and PCurve1 and PCurve2
        // are shared with the input.
        return new IntCurveDefinition
        {
            Kind = d.Kind, SubtypeIndex = d.SubtypeIndex, Version = d.Version,
            ExtraTokens = d.ExtraTokens, UnresolvedReference = d.UnresolvedReference,
            DataForm = d.DataForm,
            Curve = d.Curve?.Transformed(t),
            FitTolerance = d.FitTolerance * t.UniformScale,
            Surface1 = d.Surface1?.Transformed(t),
            Surface2 = d.Surface2?.Transformed(t),
            PCurve1 = d.PCurve1,   // PCurves live in the parameter space of their surface -> invariant
            PCurve2 = d.PCurve2,
            SafeRange = d.SafeRange,
            Discontinuities = d.Discontinuities,
            DefiningSurface = d.DefiningSurface, TrailingInt = d.TrailingInt,
        };
    }

    /// <summary>
    /// Identity fields as in <see cref="Transformed(IntCurveDefinition, AffineTransform)"/>; the
    /// surface, ProfileCurve, SweepPath and BaseSurface are transformed as content, SweepRoot/AxisRoot as
    /// points, AxisDirection as a direction and SweepVector as a vector. FitTolerance and OffsetDistance
    /// scale with the uniform scale; <see cref="SplineSurfaceDefinition.OffsetFlags"/> is copied unchanged.
    /// </summary>
    public static SplineSurfaceDefinition Transformed(this SplineSurfaceDefinition d, AffineTransform t)
    {
        if (t.IsIdentity)
            return d;
        // Nullable members stay null through ?., but SweepVector, SweepRoot, AxisRoot and
        // AxisDirection are transformed without a null check whatever the Kind. ParameterCurve and
        // OrthoScalar are assigned across unchanged.
        return new SplineSurfaceDefinition
        {
            Kind = d.Kind, SubtypeIndex = d.SubtypeIndex, Version = d.Version,
            ExtraTokens = d.ExtraTokens, UnresolvedReference = d.UnresolvedReference,
            DataForm = d.DataForm,
            Surface = d.Surface?.Transformed(t),
            FitTolerance = d.FitTolerance * t.UniformScale,
            UDiscontinuities = d.UDiscontinuities, VDiscontinuities = d.VDiscontinuities,
            TrailingInterval1 = d.TrailingInterval1, TrailingInterval2 = d.TrailingInterval2,
            ProfileCurve = d.ProfileCurve?.Transformed(t),
            SweepVector = t.ApplyToVector(d.SweepVector),
            SweepRoot = t.ApplyToPoint(d.SweepRoot),
            SweepPath = d.SweepPath?.Transformed(t),
            AxisRoot = t.ApplyToPoint(d.AxisRoot),
            AxisDirection = t.ApplyToDirection(d.AxisDirection),
            BaseSurface = d.BaseSurface?.Transformed(t),
            ParameterCurve = d.ParameterCurve,
            OrthoScalar = d.OrthoScalar,
            OffsetDistance = d.OffsetDistance * t.UniformScale,
            OffsetFlags = d.OffsetFlags,
        };
    }

}
