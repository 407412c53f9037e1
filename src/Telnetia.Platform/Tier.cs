namespace Telnetia.Platform;

public enum Tier
{
    /// <summary>
    /// Only Free is treated specially by the reporter. The tier name is sent lower-cased, so
    /// renaming a member changes the report.
    /// </summary>
    Free = 0,
    Trial = 1,
    Pro = 2,
    Advanced = 3,
    /// <summary>A stored licence that the service refused.</summary>
    Unlicensed = 4
}
