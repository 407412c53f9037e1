/*
 * Models surface geometry as immutable records whose parameter ranges default to infinite. Planes,
 * cones, spheres and tori only hold their defining parameters; distance queries elsewhere use
 * these fields in closed form. Spline surfaces evaluate in two stages. They first try a procedural
 * construction from curves, either a profile swept along a path or a profile spun about an axis,
 * with each curve evaluated through `CurveEvaluation.EvaluatePoint`. If that yields nothing, they
 * fall back to the fitted B-spline grid.
 */
using SabDecoder.Binary;

namespace SabDecoder.Model;

public abstract class Surface
{
    public Interval URange { get; init; } = Interval.Infinite;
    public Interval VRange { get; init; } = Interval.Infinite;
    public IReadOnlyList<SabToken> ExtraTokens { get; init; } = [];

    public abstract string Kind { get; }

    public override string ToString() => Kind;
}

public sealed class NullSurface : Surface
{
    public override string Kind => "null_surface";
}

public sealed class PlaneSurface : Surface
{
    public override string Kind => "plane";
    public Vec3 Root { get; init; }
    public Vec3 Normal { get; init; }
    public Vec3 UDirection { get; init; }
    public bool ReverseV { get; init; }

    public override string ToString() => $"plane root={Root} normal={Normal}";
}

public sealed class ConeSurface : Surface
{
    public override string Kind => "cone";
    public Vec3 Center { get; init; }
    public Vec3 Axis { get; init; }
    public Vec3 MajorAxis { get; init; }
    public double Ratio { get; init; } = 1;
    public double SinAngle { get; init; }
    /// <summary>
    /// With sine 0 and cosine 1 as defaults, a cone that sets neither angle reads as a cylinder.
    /// </summary>
    public double CosAngle { get; init; } = 1;
    public Interval EllipseRange { get; init; } = Interval.Infinite;
    public double UParamScale { get; init; }
    public bool ReverseU { get; init; }

    public double MajorRadius => MajorAxis.Length;
    /// <summary>
    /// Only the sine is tested, against 1e-12; the cosine plays no part.
    /// </summary>
    public bool IsCylinder => Math.Abs(SinAngle) < 1e-12;
    /// <summary>
    /// Atan2 keeps the sign of the angle: sine 0.5 with cosine √3/2 gives π/6, and sine -0.5 gives
    /// -π/6.
    /// </summary>
    public double HalfAngle => Math.Atan2(SinAngle, CosAngle);

    public override string ToString()
        => IsCylinder
            ? $"cylinder center={Center} axis={Axis} r={MajorRadius:R}"
            : $"cone center={Center} axis={Axis} r={MajorRadius:R} halfAngle={HalfAngle:R}";
}

public sealed class SphereSurface : Surface
{
    public override string Kind => "sphere";
    public Vec3 Center { get; init; }
    public double Radius { get; init; }
    public Vec3 UVOriginDirection { get; init; }
    public Vec3 PoleDirection { get; init; }
    public bool ReverseV { get; init; }

    public override string ToString() => $"sphere center={Center} r={Radius:R}";
}

public sealed class TorusSurface : Surface
{
    public override string Kind => "torus";
    public Vec3 Center { get; init; }
    public Vec3 Normal { get; init; }
    public double MajorRadius { get; init; }
    public double MinorRadius { get; init; }
    public Vec3 UVOriginDirection { get; init; }
    public bool ReverseV { get; init; }

    public override string ToString() => $"torus center={Center} normal={Normal} R={MajorRadius:R} r={MinorRadius:R}";
}

public sealed class SplineSurface : Surface
{
    public SplineSurfaceDefinition Definition { get; init; } = new();
    public bool Reversed { get; init; }

    public override string Kind => "spline";

    /// <summary>Evaluate this surface through the swept/spun curve constructions.
    /// These procedural formulas define the exact surface; the control grid can
    /// belong to a fitted approximation.</summary>
    public Vec3? EvaluateProcedural(double u, double v)
    {
        // A sum surface translates the profile point at u by how far the path point at v lies from
        // `SweepRoot`. When the path passes through the root at v, the result is the profile point
        // itself. It is null if either curve cannot be evaluated.
        if (Definition.Kind == "sum_spl_sur" && Definition.ProfileCurve is { } profile
            && Definition.SweepPath is { } sweepPath)
        {
            Vec3? profilePoint = CurveEvaluation.EvaluatePoint(profile, u);
            Vec3? path = CurveEvaluation.EvaluatePoint(sweepPath, v);
            return profilePoint is null || path is null ? null
                : profilePoint.Value + (path.Value - Definition.SweepRoot);
        }
        // A spun surface rotates the profile point at u by angle v (radians) about the axis.
        if (Definition.Kind == "rot_spl_sur" && Definition.ProfileCurve is { } spunProfile)
        {
            Vec3? point = CurveEvaluation.EvaluatePoint(spunProfile, u);
            return point is null ? null : RotateAbout(point.Value,
                Definition.AxisRoot, Definition.AxisDirection, v);
        }
        // Every other kind returns null so that `EvaluatePoint` falls back to the fitted grid.
        return null;
    }

    /// <summary>
    /// The procedural form wins whenever it yields a point. The result is null only when both the
    /// procedural form and the fitted grid are unavailable.
    /// </summary>
    public Vec3? EvaluatePoint(double u, double v) =>
        EvaluateProcedural(u, v) ?? Definition.Surface?.Evaluate(u, v);

    private static Vec3 RotateAbout(Vec3 p, Vec3 root, Vec3 direction, double angle)
    {
        // Normalising lets the stored axis direction have any length; the return is Rodrigues'
        // rotation. For example, root at the origin, axis (0,0,1), p=(1,0,0) and angle π/2 give
        // (0,1,0).
        Vec3 axis = direction.Normalized();
        Vec3 relative = p - root;
        double c = Math.Cos(angle), s = Math.Sin(angle);
        return root + relative * c + Vec3.Cross(axis, relative) * s
            + axis * (Vec3.Dot(axis, relative) * (1 - c));
    }

    public override string ToString() => "spline " + Definition.Kind +
        (Definition.Surface is { } s ? $" {s.NumU}x{s.NumV} deg {s.UDegree}x{s.VDegree}" : "");
}
