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

/// <summary>The length units Dwg2Step understands.</summary>
public enum LengthUnit
{
    /// <summary>
    /// Listed first, so it is value 0 and what default(LengthUnit) gives; reordering members
    /// changes every numeric value.
    /// </summary>
    Millimetre,
    Metre,
    Inch,
    Foot,
}

/// <summary>Angle units.</summary>
public enum AngleUnit
{
    /// <summary>
    /// Value 0, so default(AngleUnit) is Radian, matching MillimetresRadians.
    /// </summary>
    Radian,
    Degree,
}
