using Dwg2Step.Core;
using Dwg2Step.Translation;
using SabDecoder.Model;
using CoreBSplineCurve = Dwg2Step.Core.BSplineCurve;
using CoreBSplineSurface = Dwg2Step.Core.BSplineSurface;
using SabBSplineCurve = SabDecoder.Model.BSplineCurve;
using SabBSplineSurface = SabDecoder.Model.BSplineSurface;

namespace Dwg2Step.CurveMaths;

/// <summary>
/// Pure function from decoder model to Core B-spline math. No AutoCAD.
/// </summary>
public static class SplineTranslation
{
    /// <summary>
    /// Returns null for any surface that is not a SplineSurface, and also when neither the
    /// extrusion nor the B-spline form can be built.
    /// </summary>
    public static ISurface? Surface(Surface s)
    {
        if (s is not SplineSurface p) return null;
        // The extrusion form is tried first; the stored B-spline surface is used only when no
        // profile or non-zero sweep is available.
        ISurface? sw = Extrusion(p.Definition.ProfileCurve, p.Definition.SweepVector);
        return sw ?? Convert(p.Definition.Surface);
    }

    /// <summary>An SGM linear extrusion = profile curve swept along a constant vector.</summary>
    public static ISurface? Extrusion(Curve? profileCurve, Vec3 sweep)
    {
        if (profileCurve is null) return null;
        // A squared length under 1e-24 (length under 1e-12) counts as no sweep, since a zero
        // vector cannot define an extrusion.
        if (sweep.X * sweep.X + sweep.Y * sweep.Y + sweep.Z * sweep.Z < 1e-24) return null;
        // The analytic shape translation takes precedence; the spline form is the fallback for
        // IntCurve profiles.
        ICurve? profile = ShapeTranslation.Curve(profileCurve) ?? Curve(profileCurve);
        return profile is null ? null
            : new LinearExtrusionSurface(profile, (sweep.X, sweep.Y, sweep.Z));
    }

    /// <summary>A standalone spline curve (used for unbounded spline intersection curves) → Core.</summary>
    public static ICurve? Curve(Curve? c)
    {
        if (c is not IntCurve ic) return null;
        return Convert(ic.Definition.Curve);
    }

    /// <summary>True when the spline is stored with its surface sense opposite its stored geometry.</summary>
    public static bool IsReversed(Surface s)
        => s is SplineSurface p && p.Reversed;

    public static CoreBSplineCurve? Convert(SabBSplineCurve? bs)
    {
        if (bs is null || bs.ControlPointCount == 0 || bs.Knots.Count == 0) return null;
        var cps = new (double, double, double)[bs.ControlPointCount];
        for (int i = 0; i < cps.Length; i++)
        {
            Vec3 p = bs.ControlPoint3(i);
            cps[i] = (p.X, p.Y, p.Z);
        }

        // Weights are used only when there is exactly one per control point; otherwise the curve
        // is treated as non-rational.
        bool rational = bs.Rational && bs.Weights.Count == cps.Length;
        return new CoreBSplineCurve(bs.Degree, cps, bs.Knots.ToArray(), Clamped(bs.Multiplicities),
            Closed: bs.Form != SplineForm.Open,
            Rational: rational, Weights: rational ? bs.Weights.ToArray() : null);
    }

    public static CoreBSplineSurface? Convert(SabBSplineSurface? bs)
    {
        if (bs is null || bs.NumU == 0 || bs.NumV == 0) return null;
        if (bs.ControlPoints.Count < bs.NumU * bs.NumV) return null;

        var cps = new (double, double, double)[bs.NumU, bs.NumV];
        // Weights are used only when there are at least NumU*NumV of them; extra entries are
        // ignored.
        bool rational = bs.Rational && bs.Weights.Count >= bs.NumU * bs.NumV;
        double[,]? w = rational ? new double[bs.NumU, bs.NumV] : null;
        for (int i = 0; i < bs.NumU; i++)
            for (int j = 0; j < bs.NumV; j++)
            {
                Vec3 p = bs.ControlPoint(i, j);
                cps[i, j] = (p.X, p.Y, p.Z);
                if (w is not null) w[i, j] = bs.Weight(i, j);
            }

        return new CoreBSplineSurface(bs.UDegree, bs.VDegree, cps,
            bs.UKnots.ToArray(), bs.VKnots.ToArray(),
            Clamped(bs.UMultiplicities), Clamped(bs.VMultiplicities),
            bs.UForm != SplineForm.Open, bs.VForm != SplineForm.Open,
            rational, w);
    }

    /// <summary>ACIS spline knot multiplicities are the *interior* repeats only; the end knots
    /// get one more repeat each so the first and last spans are kept.</summary>
    private static int[] Clamped(System.Collections.Generic.IReadOnlyList<int> mults)
    {
        int[] m = mults.ToArray();
        if (m.Length == 0) return m;
        // Example: interior repeats [1,1,1] become [2,1,2]. A one-entry list becomes [3], because
        // both increments hit the same element.
        m[0]++;
        m[m.Length - 1]++;
        return m;
    }
}
