namespace Dwg2Step.Core;

/// <summary>
/// Helical surface swept by rotating a profile about an axis while translating along it.
/// </summary>
public sealed record HelicalSurface(ICurve Profile, AxisPlacement Axis, double Pitch) : ISurface;
