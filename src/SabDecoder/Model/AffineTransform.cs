using System;
using System.Globalization;

namespace SabDecoder.Model;

/// <summary>
/// A rigid/uniform-scale transform as decoded from a transform row: three original basis vectors
/// (rows of the linear part, in file units, NOT normalised) plus a translation and a uniform scale.
/// Points map as p -> rows( x ) * scale + translation.
/// </summary>
public sealed class AffineTransform
{
    public Vec3 Row0 { get; init; } = Vec3.UnitX;
    public Vec3 Row1 { get; init; } = Vec3.UnitY;
    public Vec3 Row2 { get; init; } = Vec3.UnitZ;
    public Vec3 Translation { get; init; }
    public double Scale { get; init; } = 1.0;
    public bool HasRotation { get; init; }
    public bool HasReflection { get; init; }
    public bool HasShear { get; init; }

    public static readonly AffineTransform Identity = new();

    public Vec3 ApplyToPoint(Vec3 p) => ApplyToVector(p) + Translation;

    /// <summary>Applies the linear part (includes scaling).</summary>
    public Vec3 ApplyToVector(Vec3 v) => (Row0 * v.X + Row1 * v.Y + Row2 * v.Z) * Scale;

    /// <summary>Applies the linear part and normalises (for directions / tangents).</summary>
    public Vec3 ApplyToDirection(Vec3 d) => ApplyToVector(d).Normalized();

    /// <summary>
    /// Applies the inverse-transpose of the linear part (via its cofactors, for similarity
    /// transforms) and normalises.
    /// </summary>
    public Vec3 ApplyToNormal(Vec3 n)
    {
        // The rows are scaled first so the cofactors reflect the full linear part.
        var m0 = Row0 * Scale;
        var m1 = Row1 * Scale;
        var m2 = Row2 * Scale;
        // inverse-transpose of the linear part for (uniform-)scale + rotation transforms
        var out0 = Vec3.Cross(m1, m2) * n.X + Vec3.Cross(m2, m0) * n.Y + Vec3.Cross(m0, m1) * n.Z;
        // Each cofactor term scales by the square of the scale, so normalising removes that factor
        // and keeps only the direction.
        return out0.Normalized();
    }

    /// <summary>Determinant of the linear part.</summary>
    public double Determinant
    {
        get { var (r0, r1, r2) = LinearRows; return Vec3.Dot(r0, Vec3.Cross(r1, r2)); }
    }

    /// <summary>
    /// True when the linear part is a rotation (possibly with reflection) times a uniform scale, i.e. a
    /// similarity transform: the rows are mutually orthogonal and all of equal, non-zero length.
    /// </summary>
    public bool IsSimilarity
    {
        get
        {
            var (a, b, c) = LinearRows;
            double la = a.Length, lb = b.Length, lc = c.Length;
            double max = Math.Max(la, Math.Max(lb, lc));
            // All-zero rows cannot be a similarity.
            if (max == 0) return false;   // degenerate
            // The tolerance is relative to the longest row, so large and tiny scales are judged
            // alike; dot products get an extra max factor since they grow with the square of the
            // length.
            double tol = 1e-9 * max;
            return Math.Abs(la - lb) < tol && Math.Abs(lb - lc) < tol
                && Math.Abs(Vec3.Dot(a, b)) < tol * max && Math.Abs(Vec3.Dot(b, c)) < tol * max && Math.Abs(Vec3.Dot(a, c)) < tol * max;
        }
    }

    /// <summary>Uniform scale factor (length of the first row of the linear part).</summary>
    public double UniformScale => (Row0 * Scale).Length;

    /// <summary>
    /// Compares the scaled rows, so rows of 2·UnitX with Scale 0.5 still count as the identity.
    /// </summary>
    public bool IsIdentity =>
        (Row0 * Scale - Vec3.UnitX).Length < 1e-12 &&
        (Row1 * Scale - Vec3.UnitY).Length < 1e-12 &&
        (Row2 * Scale - Vec3.UnitZ).Length < 1e-12 &&
        Translation.Length < 1e-12;

    private (Vec3 r0, Vec3 r1, Vec3 r2) LinearRows => (Row0 * Scale, Row1 * Scale, Row2 * Scale);

    /// <summary>
    /// Builds a transform from the three image vectors of the unit basis vectors.
    /// </summary>
    public static AffineTransform FromBasis(Vec3 imageOfX, Vec3 imageOfY, Vec3 imageOfZ, Vec3 translation)
    {
        var t = new AffineTransform
        {
            Row0 = imageOfX,
            Row1 = imageOfY,
            Row2 = imageOfZ,
            Translation = translation,
            Scale = 1.0,
        };
        return t.WithFlags();
    }

    public static AffineTransform TranslationOf(Vec3 t) => FromBasis(Vec3.UnitX, Vec3.UnitY, Vec3.UnitZ, t);

    public static AffineTransform Scaling(double sx, double sy, double sz) =>
        FromBasis(new Vec3(sx, 0, 0), new Vec3(0, sy, 0), new Vec3(0, 0, sz), Vec3.Zero);

    public static AffineTransform RotationZ(double radians)
    {
        double c = Math.Cos(radians), s = Math.Sin(radians);
        return FromBasis(new Vec3(c, s, 0), new Vec3(-s, c, 0), Vec3.UnitZ, Vec3.Zero);
    }

    /// <summary>Composition: applying the result equals applying <paramref name="inner"/> then <paramref name="outer"/>.</summary>
    public static AffineTransform Compose(AffineTransform outer, AffineTransform inner)
    {
        var (ia0, ia1, ia2) = inner.LinearRows;
        // image of inner basis under outer linear part:
        var r0 = outer.ApplyToVector(ia0);
        var r1 = outer.ApplyToVector(ia1);
        var r2 = outer.ApplyToVector(ia2);
        var t = outer.ApplyToPoint(inner.Translation);
        // The combined result always carries Scale 1, with any scaling folded into the rows.
        return FromBasis(r0, r1, r2, t);
    }

    public AffineTransform WithFlags()
    {
        bool similarity = IsSimilarity;
        double det = Determinant;
        var (a0, a1, a2) = LinearRows;
        // For a similarity, s is the common row length, so a pure uniform scale with no rotation
        // is not flagged as a rotation.
        double s = similarity ? a0.Length : 1;
        // Anything that is not a similarity is flagged as a rotation as well as a shear.
        bool rot = !similarity
            || (a0 - Vec3.UnitX * s).Length > 1e-12 * Math.Max(1, s)
            || (a1 - Vec3.UnitY * s).Length > 1e-12 * Math.Max(1, s)
            || (a2 - Vec3.UnitZ * s).Length > 1e-12 * Math.Max(1, s);
        return new AffineTransform
        {
            Row0 = Row0, Row1 = Row1, Row2 = Row2, Translation = Translation, Scale = Scale,
            HasRotation = rot,
            HasReflection = det < 0,
            HasShear = !similarity,
        };
    }

    public override string ToString() =>
        $"rows {Row0} {Row1} {Row2} translation {Translation} scale {Scale.ToString("R", CultureInfo.InvariantCulture)}";
}
