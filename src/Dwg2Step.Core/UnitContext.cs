namespace Dwg2Step.Core;

/// <summary>
/// Unit context for a file: native length and angle units plus a geometric uncertainty
/// used for vertex/angle coincidence tolerances.
/// </summary>
/// <param name="Length">Native length unit of the source content.</param>
/// <param name="Angle">Native angle unit of the source content.</param>
/// <param name="Uncertainty">Geometric coincidence tolerance.</param>
public sealed record UnitContext(LengthUnit Length, AngleUnit Angle, double Uncertainty)
{
    /// <summary>The common DWG→STEP workflow context: millimetres + radians.</summary>
    public static UnitContext MillimetresRadians(double uncertainty = 1e-7)
        => new(LengthUnit.Millimetre, AngleUnit.Radian, uncertainty);
}
