// Stand-in for ACadSharp's CadHeader (the ACadSharp package is not served by the registry here).
using ACadSharp.Types.Units;

namespace ACadSharp.Header;

/// <summary>The header variables the converter reads.</summary>
public sealed class CadHeader
{
    /// <summary><c>$ACADVER</c>.</summary>
    public ACadVersion Version { get; set; } = ACadVersion.Unknown;

    /// <summary><c>$INSUNITS</c>.</summary>
    public UnitsType InsUnits { get; set; } = UnitsType.Unitless;

    /// <summary><c>$MEASUREMENT</c>.</summary>
    public MeasurementUnits MeasurementUnits { get; set; } = MeasurementUnits.English;
}

/// <summary><c>$MEASUREMENT</c>: 0 imperial, 1 metric.</summary>
public enum MeasurementUnits : short
{
    English = 0,
    Metric = 1,
}
