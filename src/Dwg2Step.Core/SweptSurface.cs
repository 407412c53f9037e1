namespace Dwg2Step.Core;

/// <summary>
/// Surface formed by sweeping a profile along an arbitrary curve.
/// </summary>
public sealed record SweptSurface(ICurve Profile, ICurve PathCurve) : ISurface;
