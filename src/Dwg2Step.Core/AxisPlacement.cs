namespace Dwg2Step.Core;

/// <summary>Origin + local Z axis + local X reference direction, as used in STEP axis2_placement_3d.</summary>
public readonly record struct AxisPlacement(
    (double X, double Y, double Z) Origin,
    (double X, double Y, double Z) Axis,
    (double X, double Y, double Z) RefDir)
{
    /// <summary>
    /// World origin, local Z along world Z, local X along world X.
    /// </summary>
    public static AxisPlacement Identity =>
        new((0, 0, 0), (0, 0, 1), (1, 0, 0));
}
