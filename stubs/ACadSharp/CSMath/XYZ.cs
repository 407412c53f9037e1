// Stand-in for CSMath's XYZ (shipped with the ACadSharp package, which the registry here does not serve).
namespace CSMath;

/// <summary>A point or vector in 3D.</summary>
public readonly record struct XYZ(double X, double Y, double Z)
{
    public static readonly XYZ Zero = new(0, 0, 0);
}
