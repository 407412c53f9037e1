using SabDecoder.Binary;

namespace SabDecoder.Model;

/// <summary>One decoded token. Fields used depend on <see cref="Kind"/>.</summary>
public sealed class SabToken
{
    public TokenKind Kind { get; }
    public long Offset { get; }

    /// <summary>
    /// Holds Int, Pointer, Enum and Date payloads; Date needs the full 64 bits.
    /// </summary>
    public long IntValue { get; set; }
    public double DoubleValue { get; set; }
    public string Text { get; set; } = "";
    public bool Flag { get; set; }
    /// <summary>
    /// Three components for Position and Vector tokens; empty otherwise.
    /// </summary>
    public double[] Numbers { get; set; } = [];

    public SabToken(TokenKind kind, long offset) => (Kind, Offset) = (kind, offset);
}

/// <summary>Thrown when a SAB stream cannot be decoded at a given offset.</summary>
public sealed class SabFormatException : Exception
{
    public long Offset { get; }
    /// <summary>
    /// The hex offset is appended to the message, so the messages given here do not repeat it.
    /// </summary>
    public SabFormatException(string message, long offset) : base($"{message} (at offset 0x{offset:X})") => Offset = offset;
}
