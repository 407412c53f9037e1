using Core = Dwg2Step.Core;
using Sab = SabDecoder.Model;

namespace Dwg2Step.Translation;

/// <summary>
/// Converts decoded SAB surface/curve *shapes* (from the SAB decoder) into
/// neutral STEP-ready geometry. Points and directions are passed as scalar
/// tuples so this library stays free of SDK types. No domain checks or
/// assertions are made here.
/// </summary>
public static class ShapeTranslation
{
    /// <returns>neutral surface, or null if the kind has no translation</returns>
    public static Core.ISurface? Surface(Sab.Surface s) => s switch
    {
        Sab.PlaneSurface p => new Core.PlaneSurface(
            Place(p.Root, p.Normal, p.UDirection)),

        Sab.ConeSurface c => Cone(c),

        // Use the radius magnitude so a negative signed radius still gives a
        // valid sphere.
        Sab.SphereSurface sp => new Core.SphericalSurface(
            Place(sp.Center, sp.PoleDirection, sp.UVOriginDirection), Math.Abs(sp.Radius)),

        Sab.TorusSurface t => new Core.ToroidalSurface(
            Place(t.Center, t.Normal, t.UVOriginDirection), t.MajorRadius, t.MinorRadius),

        _ => null,
    };

    /// <summary>
    /// Returns null for any curve kind other than straight lines and ellipses; a circle uses only
    /// MajorRadius.
    /// </summary>
    public static Core.ICurve? Curve(Sab.Curve c) => c switch
    {
        Sab.StraightCurve s => new Core.LineCurve(P(s.Root), D(s.Direction)),

        Sab.EllipseCurve e when e.IsCircle => new Core.CircleCurve(
            Place(e.Center, e.Normal, e.MajorAxis), e.MajorRadius),

        Sab.EllipseCurve e => new Core.EllipseCurve(
            Place(e.Center, e.Normal, e.MajorAxis), e.MajorRadius, e.MinorRadius),

        _ => null,
    };

    /// <summary>
    /// Whether a sphere or torus declares a negative signed radius.
    /// </summary>
    public static bool HasNegativeRadius(Sab.Surface s) => s switch
    {
        Sab.SphereSurface sp => sp.Radius < 0,
        Sab.TorusSurface t => t.MajorRadius < 0 || t.MinorRadius < 0,
        _ => false,
    };

    private static Core.ISurface Cone(Sab.ConeSurface c)
    {
        // A cylinder takes its radius from MajorRadius and never reads the half-angle.
        if (c.IsCylinder)
            return new Core.CylindricalSurface(
                Place(c.Center, c.Axis, c.MajorAxis), c.MajorRadius);

        // Express the cone with a half-angle in [0, π/2]: a negative angle is
        // made positive and an angle beyond π/2 is replaced by its
        // complement (π − angle), flipping the axis each time.
        var half = c.HalfAngle;
        var axis = D(c.Axis);
        if (half < 0)
        {
            half = -half;
            axis = Negate(axis);
        }
        // Negative check runs first so an angle like −2π/3 becomes 2π/3 and then π/3, flipping the
        // axis twice and leaving it as given.
        if (half > System.Math.PI / 2)
        {
            // Example: 2π/3 becomes π/3 with the axis reversed; an angle of exactly π/2 is kept
            // unchanged.
            half = System.Math.PI - half;
            axis = Negate(axis);
        }
        // Only the axis is flipped; the centre, reference direction and radius are passed as
        // given.
        return new Core.ConicalSurface(
            new Core.AxisPlacement(P(c.Center), axis, D(c.MajorAxis)),
            c.MajorRadius, half);
    }

    /// <summary>
    /// Axis and reference direction are each normalised separately by D.
    /// </summary>
    private static Core.AxisPlacement Place(
        Sab.Vec3 origin, Sab.Vec3 axis, Sab.Vec3 refDir) =>
        new(P(origin), D(axis), D(refDir));

    private static (double X, double Y, double Z) P(Sab.Vec3 v) => (v.X, v.Y, v.Z);

    // Zero-length directions fall back to the global +Z axis.
    private static (double X, double Y, double Z) D(Sab.Vec3 v)
    {
        var m = Math.Sqrt((v.X * v.X) + (v.Y * v.Y) + (v.Z * v.Z));
        // A direction of (3, 4, 0) has length 5 and becomes (0.6, 0.8, 0); lengths below 1e-15
        // give (0, 0, 1).
        return m < 1e-15 ? (0, 0, 1) : (v.X / m, v.Y / m, v.Z / m);
    }

    /// <summary>
    /// Keeps unit length, so a negated direction from D needs no renormalising.
    /// </summary>
    private static (double X, double Y, double Z) Negate((double X, double Y, double Z) v) =>
        (-v.X, -v.Y, -v.Z);
}
