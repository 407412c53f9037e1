/*
 * Builds an analytic intersection curve for a pair of surfaces, given a start and an end point on
 * the wanted curve. TryIntersect matches the concrete types of the pair and hands it to one case
 * method; the first test that fits wins, and an unmatched pair yields null. Each case method
 * checks its own geometric precondition (parallel or coaxial axes, a nonzero radius) and returns
 * null when it fails, otherwise a LineCurve, CircleCurve or EllipseCurve. The end point is read
 * only in the coaxial cases, to place the circle at the axial height of the midpoint. The private
 * tuple helpers at the bottom do the vector arithmetic and carry the fixed tolerances.
 */
using Dwg2Step.Core;

namespace Dwg2Step.CurveMaths;

public static class SurfaceIntersect
{
    // Intersections of analytic surface pairs only.

    /// <summary>Intersection curve of two surfaces through the given points, or null for unsupported pairs.</summary>
    public static ICurve? TryIntersect(ISurface? a, ISurface? b,
        (double, double, double) startPt, (double, double, double) endPt)
    {
        // Mixed pairs appear once per argument order so either order matches, and the coaxial
        // tests here act as guards, so a non-coaxial cylinder–cone pair falls through to the end
        // and gets null.
        if (a is PlaneSurface p1 && b is PlaneSurface p2)
            return PlanePlane(p1, p2, startPt, endPt);
        if (a is PlaneSurface pl1 && b is CylindricalSurface cy1)
            return PlaneCyl(pl1, cy1, startPt, endPt);
        if (a is CylindricalSurface cy2 && b is PlaneSurface pl2)
            return PlaneCyl(pl2, cy2, startPt, endPt);
        if (a is PlaneSurface pl3 && b is SphericalSurface sp1)
            return PlaneSphere(pl3, sp1, startPt, endPt);
        if (a is SphericalSurface sp2 && b is PlaneSurface pl4)
            return PlaneSphere(pl4, sp2, startPt, endPt);
        if (a is CylindricalSurface cy3 && b is ConicalSurface co1 && Coaxial(cy3.Axis, co1.Axis, out _))
            return CylConCoaxial(cy3, co1, startPt, endPt);
        if (a is ConicalSurface co2 && b is CylindricalSurface cy4 && Coaxial(cy4.Axis, co2.Axis, out _))
            return CylConCoaxial(cy4, co2, startPt, endPt);
        // Any two cylinders reach CylCylParallel, which itself returns null unless the axes are
        // parallel and the surfaces touch.
        if (a is CylindricalSurface cy5 && b is CylindricalSurface cy6)
            return CylCylParallel(cy5, cy6, startPt, endPt);
        if (a is ConicalSurface co3 && b is ConicalSurface co4 && Coaxial(co3.Axis, co4.Axis, out _))
            return ConeConeCoaxial(co3, co4, startPt, endPt);
        if (a is PlaneSurface pl5 && b is ToroidalSurface tor1)
            return PlaneTorusAxial(pl5, tor1, startPt, endPt);
        if (a is ToroidalSurface tor2 && b is PlaneSurface pl6)
            return PlaneTorusAxial(pl6, tor2, startPt, endPt);
        if (a is CylindricalSurface cy7 && b is ToroidalSurface tor3 && Coaxial(cy7.Axis, tor3.Axis, out _))
            return CylTorusCoaxial(cy7, tor3, startPt, endPt);
        if (b is CylindricalSurface cy8 && a is ToroidalSurface tor4 && Coaxial(cy8.Axis, tor4.Axis, out _))
            return CylTorusCoaxial(cy8, tor4, startPt, endPt);
        return null;
    }

    /// <summary>
    /// The circle is centred on the shared axis at the height of the start/end midpoint, and its
    /// radius is the distance from the start point to that centre. Example: axis along Z through
    /// the origin, start (2,0,1) and end (-2,0,1) give midpoint height 1, centre (0,0,1) and radius
    /// 2.
    /// </summary>
    private static ICurve? CylConCoaxial(CylindricalSurface cyl, ConicalSurface cone,
        (double, double, double) sp, (double, double, double) ep)
    {
        // Coaxial is checked again because this method needs the shared axis it returns through
        // the out parameter.
        if (!Coaxial(cyl.Axis, cone.Axis, out (double, double, double) axis)) return null;
        (double, double, double) midPoint = ((sp.Item1 + ep.Item1) / 2, (sp.Item2 + ep.Item2) / 2, (sp.Item3 + ep.Item3) / 2);
        (double, double, double) cylOrigin = cyl.Axis.Origin;
        (double, double, double) normAxis = Norm(axis);
        double height = Dot(Sub(midPoint, cylOrigin), normAxis);
        (double, double, double) center = Add(cylOrigin, Scale(normAxis, height));
        double r = Math.Sqrt(DistSq(sp, center));
        // A start point on the axis itself gives a zero radius and no circle.
        if (r < 1e-9) return null;
        (double, double, double) local = Norm(Sub(sp, center));
        // The reference direction points at the start point, so the circle's zero angle lies on
        // it.
        return new CircleCurve(new AxisPlacement(center, normAxis, local), r);
    }

    private static ICurve? CylCylParallel(CylindricalSurface a, CylindricalSurface b,
        (double, double, double) sp, (double, double, double) ep)
    {
        // The perpendicular distance between the parallel axes decides the case: it equals the
        // radius sum for outside contact or the radius difference for inside contact. Example:
        // radii 1 and 2 with axes 3 apart touch along a line through the start point in the axis
        // direction.
        if (!Parallel(a.Axis.Axis, b.Axis.Axis)) return null;
        (double, double, double) dir = Norm(a.Axis.Axis);
        (double, double, double) diff = Sub(b.Axis.Origin, a.Axis.Origin);
        (double, double, double) perp = Sub(diff, Scale(dir, Dot(diff, dir)));
        double d = Math.Sqrt(Dot(perp, perp));
        if (Math.Abs(d - (a.Radius + b.Radius)) < 1e-6 || Math.Abs(d - Math.Abs(a.Radius - b.Radius)) < 1e-6)
            return new LineCurve(sp, dir);
        return null;
    }

    /// <summary>
    /// Same construction as CylConCoaxial, using the first cone's axis origin as the height
    /// reference.
    /// </summary>
    private static ICurve? ConeConeCoaxial(ConicalSurface a, ConicalSurface b,
        (double, double, double) sp, (double, double, double) ep)
    {
        if (!Coaxial(a.Axis, b.Axis, out (double, double, double) axis)) return null;
        (double, double, double) midPoint = ((sp.Item1 + ep.Item1) / 2, (sp.Item2 + ep.Item2) / 2, (sp.Item3 + ep.Item3) / 2);
        (double, double, double) normAxis = Norm(axis);
        double height = Dot(Sub(midPoint, a.Axis.Origin), normAxis);
        (double, double, double) center = Add(a.Axis.Origin, Scale(normAxis, height));
        double r = Math.Sqrt(DistSq(sp, center));
        if (r < 1e-9) return null;
        (double, double, double) local = Norm(Sub(sp, center));
        return new CircleCurve(new AxisPlacement(center, normAxis, local), r);
    }

    /// <summary>
    /// A plane perpendicular to the torus axis cuts the tube at signed height h. There the tube's
    /// cross-section is a chord of half-width sqrt(r²−h²), which gives an outer and an inner circle
    /// of radius R±halfWidth; the one nearer the start point's distance from the centre is kept.
    /// Example: R=5, r=1, h=0.6 give half-width 0.8, circles 5.8 and 4.2, and a start point 5.7
    /// away picks 5.8.
    /// </summary>
    private static ICurve? PlaneTorusAxial(PlaneSurface plane, ToroidalSurface torus,
        (double, double, double) sp, (double, double, double) ep)
    {
        (double, double, double) n = Norm(plane.Axis.Axis);
        (double, double, double) ta = Norm(torus.Axis.Axis);
        if (!Parallel(n, ta)) return null;
        double h = Dot(Sub(plane.Axis.Origin, torus.Axis.Origin), ta);
        // A plane up to 1e-9 beyond the tube passes this test, but the negative-square check below
        // still rejects it.
        if (Math.Abs(h) > Math.Abs(torus.MinorRadius) + 1e-9) return null;
        double halfWidthSq = torus.MinorRadius * torus.MinorRadius - h * h;
        if (halfWidthSq < 0) return null;
        double halfWidth = Math.Sqrt(halfWidthSq);
        (double, double, double) center = Add(torus.Axis.Origin, Scale(ta, h));
        double dist = Math.Sqrt(DistSq(sp, center));
        double outer = Math.Abs(torus.MajorRadius) + halfWidth;
        double inner = Math.Abs(torus.MajorRadius) - halfWidth;
        double radius = Math.Abs(dist - outer) < Math.Abs(dist - inner) ? outer : inner;
        // The inner circle shrinks to nothing when the half-width equals the major radius.
        if (radius < 1e-9) return null;
        (double, double, double) local = Norm(Sub(sp, center));
        return new CircleCurve(new AxisPlacement(center, ta, local), radius);
    }

    /// <summary>
    /// Same construction as CylConCoaxial: centre at the midpoint's axial height, radius from the
    /// start point.
    /// </summary>
    private static ICurve? CylTorusCoaxial(CylindricalSurface cyl, ToroidalSurface tor,
        (double, double, double) sp, (double, double, double) ep)
    {
        if (!Coaxial(cyl.Axis, tor.Axis, out (double, double, double) axis)) return null;
        (double, double, double) normAxis = Norm(axis);
        (double, double, double) midPoint = ((sp.Item1 + ep.Item1) / 2, (sp.Item2 + ep.Item2) / 2, (sp.Item3 + ep.Item3) / 2);
        double height = Dot(Sub(midPoint, cyl.Axis.Origin), normAxis);
        (double, double, double) center = Add(cyl.Axis.Origin, Scale(normAxis, height));
        double r = Math.Sqrt(DistSq(sp, center));
        if (r < 1e-9) return null;
        (double, double, double) local = Norm(Sub(sp, center));
        return new CircleCurve(new AxisPlacement(center, normAxis, local), r);
    }

    /// <summary>
    /// The out value is a's axis even when the result is false. The offset tolerance grows with the
    /// larger origin magnitude, so origins about 1000 units out allow an axis offset of about 1e-3,
    /// and origins near the world origin allow about 1e-6.
    /// </summary>
    private static bool Coaxial(AxisPlacement a, AxisPlacement b, out (double, double, double) sharedAxis)
    {
        sharedAxis = a.Axis;
        if (!Parallel(a.Axis, b.Axis)) return false;
        (double, double, double) d = Sub(b.Origin, a.Origin);
        (double, double, double) n = Norm(a.Axis);
        (double, double, double) perp = Sub(d, Scale(n, Dot(d, n)));
        double off = Math.Sqrt(Dot(perp, perp));
        double scale = Math.Max(1.0, Math.Max(Mag(a.Origin), Mag(b.Origin)));
        return off < 1e-6 * scale + 1e-9;
    }

    private static double Mag((double, double, double) v) => Math.Sqrt(v.Item1 * v.Item1 + v.Item2 * v.Item2 + v.Item3 * v.Item3);

    /// <summary>
    /// Opposite directions count as parallel; a tolerance of 1e-6 on |cos| allows an angle of
    /// roughly 0.08 degrees.
    /// </summary>
    private static bool Parallel((double, double, double) a, (double, double, double) b)
    {
        (double, double, double) u = Norm(a), v = Norm(b);
        return Math.Abs(Math.Abs(Dot(u, v)) - 1.0) < 1e-6;
    }

    private static double DistSq((double, double, double) a, (double, double, double) b)
    {
        double dx = a.Item1 - b.Item1, dy = a.Item2 - b.Item2, dz = a.Item3 - b.Item3;
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>
    /// The line direction is the normalized cross product of the normals, so its sign depends on
    /// argument order; near-parallel planes give a vanishing cross product and null.
    /// </summary>
    private static ICurve? PlanePlane(PlaneSurface a, PlaneSurface b, (double, double, double) sp, (double, double, double) ep)
    {
        (double, double, double) n1 = Norm(a.Axis.Axis), n2 = Norm(b.Axis.Axis);
        (double, double, double) dir = Cross(n1, n2);
        double m = Math.Sqrt(dir.Item1 * dir.Item1 + dir.Item2 * dir.Item2 + dir.Item3 * dir.Item3);
        if (m < 1e-12) return null;
        dir = (dir.Item1 / m, dir.Item2 / m, dir.Item3 / m);
        return new LineCurve(sp, dir);
    }

    /// <summary>
    /// d is |cos| of the angle between the plane normal and the cylinder axis. When d is near zero
    /// the axis lies in the plane's direction and the cut would be lines, which this method leaves
    /// unhandled and returns null; when d is near one the cut is a circle of the cylinder radius.
    /// </summary>
    private static ICurve? PlaneCyl(PlaneSurface plane, CylindricalSurface cyl, (double, double, double) sp, (double, double, double) ep)
    {
        (double, double, double) n = Norm(plane.Axis.Axis);
        (double, double, double) a = Norm(cyl.Axis.Axis);
        double d = Math.Abs(Dot(n, a));
        if (d < 1e-9) return null;
        if (Math.Abs(d - 1.0) < 1e-9)
        {
            // t solves (O + t·a − P)·n = 0, the axis parameter where the cylinder axis meets the
            // plane.
            double t = Dot(Sub(plane.Axis.Origin, cyl.Axis.Origin), n) / Dot(a, n);
            (double, double, double) center = Add(cyl.Axis.Origin, Scale(a, t));
            (double, double, double) refDir = OrthogonalTo(a);
            return new CircleCurve(new AxisPlacement(center, a, refDir), cyl.Radius);
        }
        // The ellipse centre is the same axis–plane meeting point, and its major axis lies along
        // the cylinder axis projected into the plane.
        double tEllipse = Dot(Sub(plane.Axis.Origin, cyl.Axis.Origin), n) / Dot(a, n);
        (double, double, double) ellipseCenter = Add(cyl.Axis.Origin, Scale(a, tEllipse));
        double cosine = Dot(a, n);
        (double, double, double) localX = Norm(Sub(a, Scale(n, cosine)));
        // The semi-major axis is radius/cos(angle between the axis and the plane normal). Example:
        // radius 1 at 60 degrees to the normal gives 1/0.5 = 2. The minor axis stays equal to the
        // radius.
        double a2 = cyl.Radius / d;
        double b2 = cyl.Radius;
        return new EllipseCurve(new AxisPlacement(ellipseCenter, n, localX), a2, b2);
    }

    /// <summary>
    /// d is the signed distance from the plane to the sphere centre along the unit normal, so the
    /// cut radius is sqrt(R²−d²). Example: R=5 and d=3 give a circle of radius 4 centred at the
    /// sphere centre projected onto the plane. A missed or only touching sphere gives null.
    /// </summary>
    private static ICurve? PlaneSphere(PlaneSurface plane, SphericalSurface sph, (double, double, double) sp, (double, double, double) ep)
    {
        (double, double, double) n = Norm(plane.Axis.Axis);
        double d = Dot(Sub(sph.Axis.Origin, plane.Axis.Origin), n);
        double r2 = sph.Radius * sph.Radius - d * d;
        if (r2 < 0) return null;
        double r = Math.Sqrt(r2);
        if (r < 1e-12) return null;
        (double, double, double) center = Sub(sph.Axis.Origin, Scale(n, d));
        (double, double, double) refDir = OrthogonalTo(n);
        return new CircleCurve(new AxisPlacement(center, n, refDir), r);
    }

    /// <summary>
    /// Vectors shorter than 1e-12 come back as +Z, so callers never divide by zero.
    /// </summary>
    private static (double, double, double) Norm((double, double, double) v)
    {
        double m = Math.Sqrt(v.Item1 * v.Item1 + v.Item2 * v.Item2 + v.Item3 * v.Item3);
        return m < 1e-12 ? (0, 0, 1) : (v.Item1 / m, v.Item2 / m, v.Item3 / m);
    }
    private static double Dot((double, double, double) a, (double, double, double) b) =>
        a.Item1 * b.Item1 + a.Item2 * b.Item2 + a.Item3 * b.Item3;
    private static (double, double, double) Cross((double, double, double) a, (double, double, double) b) =>
        (a.Item2 * b.Item3 - a.Item3 * b.Item2, a.Item3 * b.Item1 - a.Item1 * b.Item3, a.Item1 * b.Item2 - a.Item2 * b.Item1);
    private static (double, double, double) Add((double, double, double) a, (double, double, double) b) =>
        (a.Item1 + b.Item1, a.Item2 + b.Item2, a.Item3 + b.Item3);
    private static (double, double, double) Sub((double, double, double) a, (double, double, double) b) =>
        (a.Item1 - b.Item1, a.Item2 - b.Item2, a.Item3 - b.Item3);
    private static (double, double, double) Scale((double, double, double) a, double s) => (a.Item1 * s, a.Item2 * s, a.Item3 * s);
    /// <summary>
    /// Starts from X, or from Y when v lies mostly along X, then removes the part along v; this
    /// assumes v is a unit vector, which every caller passes. Example: v=(0,0,1) gives (1,0,0).
    /// </summary>
    private static (double, double, double) OrthogonalTo((double, double, double) v)
    {
        (double, double, double) a = System.Math.Abs(v.Item1) < 0.9 ? (1, 0, 0) : (0, 1, 0);
        double d = v.Item1 * a.Item1 + v.Item2 * a.Item2 + v.Item3 * a.Item3;
        return Norm((a.Item1 - d * v.Item1, a.Item2 - d * v.Item2, a.Item3 - d * v.Item3));
    }
}
