using System;

namespace SabDecoder.Binary;

/// <summary>
/// Exception raised for malformed SAB input. Carries the byte offset at which
/// the problem was detected when available.
/// </summary>
public sealed class SabFormatException : Exception
{
    public long Offset { get; }

    /// <summary>
    /// A negative offset means unknown and leaves the message unchanged; otherwise it is appended
    /// in hex, e.g. 26 becomes "(at byte offset 0x1A)".
    /// </summary>
    public SabFormatException(string message, long offset = -1)
        : base(offset >= 0 ? $"{message} (at byte offset 0x{offset:X})" : message)
    {
        // Kept unformatted so callers can read the position without parsing the message.
        Offset = offset;
    }
}

/// <summary>
/// The parsed SAB file header: identification strings plus scalar values such as
/// the unit scale and resolution parameters.
/// </summary>
public sealed class SabHeader
{
    /// <summary>The magic token.</summary>
    public string Magic { get; init; } = "";

    /// <summary>The product identification string as stored in the file.</summary>
    public string ProductId { get; init; } = "";

    /// <summary>The ACIS version number as stored in the file.</summary>
    public string AcisVersion { get; init; } = "";

    /// <summary>The creation date string as stored in the file.</summary>
    public string Date { get; init; } = "";

    /// <summary>Unit scale of the model space.</summary>
    public double UnitsScale { get; init; }

    /// <summary>Absolute resolution tolerance.</summary>
    public double ResAbs { get; init; }

    /// <summary>Normal resolution tolerance.</summary>
    public double ResNor { get; init; }

    /// <summary>The raw header bytes.</summary>
    public byte[] RawHeaderBytes { get; init; } = Array.Empty<byte>();

    /// <summary>Byte offset at which the record stream begins.</summary>
    public long RecordsOffset { get; init; }
}
