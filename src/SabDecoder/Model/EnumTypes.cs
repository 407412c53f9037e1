/*
 * Spline form, singularity and rational-direction enums; in both flag enums, Both is the
 * combination 1 | 2.
 */
namespace SabDecoder.Model;

public enum SplineForm
{
    Open = 0,
    Closed = 1,
    Periodic = 2,
}

[Flags]
public enum SplineSingularity
{
    None = 0,
    Low = 1,
    High = 2,
    Both = 3,
}

[Flags]
public enum RationalDirections
{
    None = 0,
    U = 1,
    V = 2,
    Both = 3,
}
