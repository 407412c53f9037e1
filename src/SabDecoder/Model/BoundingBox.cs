/*
 * Grows an axis-aligned box one point at a time through Add, starting inverted at infinities so
 * the first point sets both corners.
 */
using System;

namespace SabDecoder.Model;

/// <summary>Axis-aligned bounding box.</summary>
public sealed class BoundingBox
{
    public Vec3 Min { get; private set; } = new(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
    public Vec3 Max { get; private set; } = new(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
    /// <summary>
    /// Checking X suffices because Add updates every axis together.
    /// </summary>
    public bool IsEmpty => Min.X > Max.X;

    public void Add(Vec3 p)
    {
        Min = new Vec3(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
        Max = new Vec3(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
    }

    public override string ToString() => IsEmpty ? "(empty)" : $"{Min} .. {Max}";
}
