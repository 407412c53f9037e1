/*
 * Intersects a plane with a unit-radius cylinder and checks the semi-axes of the ellipse it gives.
 * The plane's normal (sin 60°, 0, cos 60°) leans 60 degrees from the cylinder's z axis, so the cut
 * stretches to 1 / cos 60° = 2 while the width stays the radius, 1.
 */
using Dwg2Step.Core;
using Dwg2Step.CurveMaths;

namespace Telnetia.Tests.Geometry;

/// <summary>SurfaceIntersect.TryIntersect on analytic pairs.</summary>
public sealed class SurfaceIntersectTests
{
    [Fact]
    public void A_plane_cutting_a_cylinder_at_60_degrees_to_its_axis_gives_an_ellipse_twice_as_long_as_wide()
    {
        var cylinder = new CylindricalSurface(new AxisPlacement((0, 0, 0), (0, 0, 1), (1, 0, 0)), 1);
        double c = Math.Cos(Math.PI / 3), s = Math.Sin(Math.PI / 3);
        var plane = new PlaneSurface(new AxisPlacement((0, 0, 5), (s, 0, c), (c, 0, -s)));

        var ellipse = Assert.IsType<EllipseCurve>(SurfaceIntersect.TryIntersect(plane, cylinder, (2, 0, 5), (2, 0, 5)));

        // Nine decimal places absorb the rounding in the sines and cosines.
        Assert.Equal(2, ellipse.SemiAxis1, 9);
        Assert.Equal(1, ellipse.SemiAxis2, 9);
    }
}
