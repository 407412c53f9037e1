using ACadSharp.Header;
using ACadSharp.Types.Units;
using SabDecoder.Model;

namespace SabDecoder.Dwg;

/// <summary>Unit handling for embedded ACIS: resolves the drawing's length unit and its size in millimetres.</summary>
public static class DwgUnits
{
    /// <summary>The declared <c>$INSUNITS</c>, or millimetres when the drawing declares none
    /// (<see cref="UnitsType.Unitless"/>, 0). The note describes a fallback, or is null when the declared units
    /// stand.</summary>
    public static UnitsType Resolve(CadHeader header, out string? note)
    {
        note = null;
        UnitsType units = header.InsUnits;
        // Unitless is the 0 value; it is never returned, so callers always get a unit with some
        // length.
        if (units == UnitsType.Unitless)
        {
            note = "the drawing declares no units; taken as millimetres";
            return UnitsType.Millimeters;
        }

        // $MEASUREMENT (1 = metric, 0 = imperial) is the drawing's own statement of intent. An imperial $INSUNITS in a
        // drawing that calls itself metric is taken as millimetres.
        if (IsImperial(units) && header.MeasurementUnits == ACadSharp.Header.MeasurementUnits.Metric)
        {
            note = $"the drawing declares {units} but calls itself metric; taken as millimetres";
            return UnitsType.Millimeters;
        }
        return units;
    }

    private static bool IsImperial(UnitsType u)
        => u is UnitsType.Inches or UnitsType.Feet or UnitsType.Miles
            or UnitsType.Microinches or UnitsType.Mils or UnitsType.Yards;

    // Millimetres per unit; null for units without a fixed length here.
    public static double? Millimetres(UnitsType u) => u switch
    {
        UnitsType.Millimeters => 1,
        UnitsType.Centimeters => 10,
        UnitsType.Decimeters => 100,
        UnitsType.Meters => 1000,
        UnitsType.Decameters => 10000,
        UnitsType.Hectometers => 100000,
        UnitsType.Kilometers => 1000000,
        UnitsType.Microns => 0.001,
        UnitsType.Nanometers => 0.000001,
        UnitsType.Angstroms => 0.0000001,
        UnitsType.Inches => 25.4,
        UnitsType.Feet => 304.8,
        UnitsType.Yards => 914.4,
        UnitsType.Miles => 1609344,
        UnitsType.Mils => 0.0254,
        UnitsType.Microinches => 0.0000254,
        _ => null,
    };
}
