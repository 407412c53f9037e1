namespace Dwg2Step.Core;

/// <summary>
/// The optional hint interfaces a normalised node may implement.
/// </summary>
public interface IClosedHint { bool Closed { get; } }

/// <summary>
/// Null means no colour was given, which is distinct from black (0, 0, 0).
/// </summary>
public interface IColorHint { (byte R, byte G, byte B)? Color { get; } }

public interface IUvHint
{
    /// <summary>Source-side UV range (uMin, uMax, vMin, vMax).</summary>
    (double UMin, double UMax, double VMin, double VMax)? UvRange { get; }
}

public interface ISidedHint { bool DoubleSided { get; } }

/// <summary>
/// The argument is matched against an ISurfaceRecord value, so a node holds one pcurve per surface
/// record.
/// </summary>
public interface IPCurveCarrier
{
    /// <summary>
    /// The pcurve of this node on the given surface record; null where it has none.
    /// </summary>
    BSplineCurve? PCurveOn(int surfaceRecord);
}

public interface ISurfaceRecord { int SurfaceRecord { get; } }
