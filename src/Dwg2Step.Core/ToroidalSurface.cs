namespace Dwg2Step.Core;

/// <summary>Toroidal surface defined by axis, major radius, and minor radius.</summary>
public sealed record ToroidalSurface(AxisPlacement Axis, double MajorRadius, double MinorRadius) : ISurface;
