namespace Dwg2Step.Core;

/// <summary>
/// B-spline surface in STEP exchange form.
/// ControlPoints is a two-dimensional array indexed [uControl, vControl].
/// UKnots and VKnots are the distinct knot values.
/// UMultiplicities and VMultiplicities are the multiplicities corresponding
/// to each knot in UKnots and VKnots respectively.
/// UClosed/VClosed indicate if the surface is closed in that parameter direction.
/// </summary>
public sealed record BSplineSurface(
    int UDegree,
    int VDegree,
    (double X, double Y, double Z)[,] ControlPoints,
    double[] UKnots,
    double[] VKnots,
    int[] UMultiplicities,
    int[] VMultiplicities,
    bool UClosed,
    bool VClosed,
    bool Rational,
    double[,] Weights) : ISurface;
