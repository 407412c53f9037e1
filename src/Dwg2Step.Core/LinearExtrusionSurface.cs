namespace Dwg2Step.Core;

/// <summary>
/// Surface formed by linearly sweeping a profile curve along a direction vector.
/// </summary>
public sealed record LinearExtrusionSurface(ICurve Profile, (double X, double Y, double Z) Direction) : ISurface;
