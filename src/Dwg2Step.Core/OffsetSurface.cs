namespace Dwg2Step.Core;

/// <summary>
/// Surface offset from another surface along its normal.
/// </summary>
public sealed record OffsetSurface(ISurface BasisSurface, double Distance, bool SelfIntersect) : ISurface;
