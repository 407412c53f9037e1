namespace SabDecoder.Model;

/// <summary>A point in a surface's parameter space.</summary>
public readonly record struct Vec2(double U, double V);
