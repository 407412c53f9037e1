/*
 * A value type for model-space points and directions, with vector arithmetic, dot and cross
 * products, and a normalisation that returns zero for a zero vector instead of dividing by zero.
 * ToString uses the invariant culture and round-trip formatting, so the text does not depend on
 * the current culture.
 */
using System.Globalization;

namespace SabDecoder.Model;

/// <summary>A point or direction in model space.</summary>
public readonly record struct Vec3(double X, double Y, double Z)
{
    public static readonly Vec3 Zero = new(0, 0, 0);
    public static readonly Vec3 UnitX = new(1, 0, 0);
    public static readonly Vec3 UnitY = new(0, 1, 0);
    public static readonly Vec3 UnitZ = new(0, 0, 1);

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>
    /// The unit vector in this direction; a zero vector stays zero.
    /// </summary>
    public Vec3 Normalized()
    {
        double l = Length;
        return l == 0 ? Zero : new Vec3(X / l, Y / l, Z / l);
    }

    public static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>
    /// Right-handed: Cross(UnitX, UnitY) gives UnitZ, and swapping the arguments gives -UnitZ.
    /// </summary>
    public static Vec3 Cross(Vec3 a, Vec3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator -(Vec3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vec3 operator *(Vec3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);

    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"({X:R}, {Y:R}, {Z:R})");
}
