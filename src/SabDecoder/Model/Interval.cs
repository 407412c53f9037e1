namespace SabDecoder.Model;

/// <summary>A parameter range; a null end is infinite.</summary>
public readonly record struct Interval(double? Start, double? End)
{
    public static readonly Interval Infinite = new(null, null);

    public bool IsStartInfinite => Start is null;
    public bool IsEndInfinite => End is null;
}
