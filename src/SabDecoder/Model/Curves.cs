/*
 * Models curve geometry as immutable records that share a parameter range and leftover tokens,
 * with a `Kind` string as their default text. The `EvaluatePoint` extension dispatches on the
 * concrete type and returns null for any type it cannot evaluate. Straight lines and ellipses use
 * closed-form formulas. Intersection curves delegate to their B-spline. A pcurve does not
 * evaluate; it resolves which 2D spline applies, either its own or one owned by a referenced
 * intersection curve.
 */
using SabDecoder.Binary;

namespace SabDecoder.Model;

public static class CurveEvaluation
{
    /// <summary>
    /// Null-curves and pcurves, and intcurves without spline data, return null. The property
    /// pattern on `Definition.Curve` keeps `IntCurve.Evaluate` from ever reaching its throw through
    /// this path.
    /// </summary>
    public static Vec3? EvaluatePoint(this Curve c, double t) => c switch
    {
        StraightCurve s => s.Evaluate(t),
        EllipseCurve e => e.Evaluate(t),
        IntCurve { Definition.Curve: not null } ic => ic.Evaluate(t),
        _ => null
    };
}

public abstract class Curve
{
    public Interval ParamRange { get; init; } = Interval.Infinite;
    public IReadOnlyList<SabToken> ExtraTokens { get; init; } = [];

    public abstract string Kind { get; }

    public override string ToString() => Kind;
}

public sealed class NullCurve : Curve
{
    public override string Kind => "null_curve";
}

public sealed class StraightCurve : Curve
{
    public override string Kind => "straight";
    public Vec3 Root { get; init; }
    public Vec3 Direction { get; init; }

    public override string ToString() => $"straight root={Root} dir={Direction}";

    /// <summary>
    /// The parameter is not normalised by the direction's length: root (1,0,0), direction (2,0,0)
    /// and t=1.5 give (4,0,0).
    /// </summary>
    public Vec3 Evaluate(double t) => Root + Direction * t;
}

public sealed class EllipseCurve : Curve
{
    public override string Kind => "ellipse";
    public Vec3 Center { get; init; }
    public Vec3 Normal { get; init; }
    public Vec3 MajorAxis { get; init; }
    public double Ratio { get; init; } = 1;
    public double MajorRadius => MajorAxis.Length;
    public double MinorRadius => MajorRadius * Ratio;
    /// <summary>
    /// Ratio is compared to 1 within 1e-12, so only a near-exact ratio prints as a circle.
    /// </summary>
    public bool IsCircle => Math.Abs(Ratio - 1) < 1e-12;

    public override string ToString()
        => IsCircle
            ? $"circle center={Center} normal={Normal} r={MajorRadius:R}"
            : $"ellipse center={Center} normal={Normal} a={MajorRadius:R} ratio={Ratio:R}";

    public Vec3 Evaluate(double t)
    {
        // The minor axis is normal × major scaled by Ratio; its length equals `MinorRadius` only
        // when `Normal` is unit and perpendicular to `MajorAxis`. At t=0 the point is
        // Center+MajorAxis, at t=π/2 it is Center+minor.
        Vec3 minor = Vec3.Cross(Normal, MajorAxis) * Ratio;
        return Center + MajorAxis * Math.Cos(t) + minor * Math.Sin(t);
    }
}

public sealed class IntCurve : Curve
{
    public IntCurveDefinition Definition { get; init; } = new();
    public bool Reversed { get; init; }

    public override string Kind => "intcurve";

    public override string ToString() =>
        "intcurve " + Definition.Kind + (Definition.Curve is { } c ? $" n={c.ControlPointCount} deg={c.Degree}" : "");

    public Vec3 Evaluate(double t)
    {
        BSplineCurve curve = Definition.Curve ?? throw new InvalidOperationException("Intersection curve has no spline data");
        // A reversed curve evaluates its spline at -t, so t=0.3 reads the spline at -0.3.
        return curve.Evaluate3(Reversed ? -t : t);
    }
}

public sealed class PCurve : Curve
{
    public int DefinitionType { get; init; }
    public int ReferencedCurveIndex { get; init; } = -1;
    public bool Reversed { get; init; }
    public ParCurveDefinition? Definition { get; init; }
    public CurveEntity? ReferencedCurve { get; internal set; }
    public Vec2 Offset { get; init; }

    /// <summary>
    /// Type 0 uses the pcurve's own definition. Otherwise the absolute value selects the referenced
    /// intcurve's first or second pcurve, so -2 and 2 both pick `PCurve2`. Any other value, or a
    /// reference not yet linked by `CurveEntity.Link`, yields null.
    /// </summary>
    public BSplineCurve? EffectiveCurve => DefinitionType == 0
        ? Definition?.Curve
        : ReferencedCurve?.Geometry is IntCurve intcurve
            ? Math.Abs(DefinitionType) switch
            {
                1 => intcurve.Definition.PCurve1,
                2 => intcurve.Definition.PCurve2,
                _ => null
            } : null;

    public override string Kind => "pcurve";

    public override string ToString() => "pcurve " + (Definition?.Kind ?? "ref");
}
