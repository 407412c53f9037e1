namespace Dwg2Step.Core;

/// <summary>
/// Surface of revolution formed by rotating a profile curve around an axis.
/// </summary>
public sealed record RevolutionSurface(ICurve Profile, AxisPlacement Axis) : ISurface;
