using System.Globalization;

namespace Telnetia.Platform;

public static class Sizes
{
    private static readonly string[] Units = ["bytes", "KB", "MB", "GB", "TB"];

    /// <summary>A byte count as a person reads it, in powers of 1000: 10,000,000 is "10 MB".</summary>
    public static string Format(long bytes)
    {
        double value = bytes;
        int unit = 0;
        while (Math.Abs(value) >= 1000 && unit < Units.Length - 1)
        {
            value /= 1000;
            unit++;
        }
        return value.ToString(unit == 0 ? "N0" : "0.#", CultureInfo.InvariantCulture) + " " + Units[unit];
    }
}
