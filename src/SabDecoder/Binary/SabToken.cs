/*
 * Holds one decoded token, tagged with its kind and stream offset, and turns it into text. The
 * payload property that matters depends on the kind. DefaultText gives the plain form, and
 * ToString builds on it with extra markers for some kinds.
 */
using System.Globalization;

namespace SabDecoder.Binary;

public sealed record SabToken(TokenKind Kind, long Offset)
{
    public long IntValue { get; init; }
    public double DoubleValue { get; init; }
    public string Text { get; init; } = null!;
    public double[] Numbers { get; init; } = null!;
    public bool Flag { get; init; }
    public string? TextForm { get; set; }
    public int SubtypeIndex { get; set; } = -1;

    /// <summary>
    /// Double is not counted here, while Number is.
    /// </summary>
    public bool IsNumeric => Kind is TokenKind.Int or TokenKind.Enum or TokenKind.Number;

    /// <summary>
    /// The round-trip format with invariant culture writes a value that parses back to the same
    /// double whatever the locale, so 0.1 gives "0.1".
    /// </summary>
    public static string FormatDouble(double d)
        => d.ToString("R", CultureInfo.InvariantCulture);

    public string DefaultText()
    {
        var ci = CultureInfo.InvariantCulture;
        return Kind switch
        {
            TokenKind.Int => IntValue.ToString(ci),
            TokenKind.Enum => IntValue.ToString(ci),
            TokenKind.Double => FormatDouble(DoubleValue),
            TokenKind.Number => Text ?? "",
            TokenKind.String or TokenKind.LiteralString => $"@{Text?.Length ?? 0} {Text}",
            TokenKind.Logical => Flag ? "true" : "false",
            TokenKind.Pointer => $"${IntValue.ToString(ci)}",
            TokenKind.Identifier or TokenKind.Word => Text ?? "",
            TokenKind.IdentifierPrefix => Text + "-",
            TokenKind.SubtypeStart => "{",
            TokenKind.SubtypeEnd => "}",
            TokenKind.RecordEnd => "#",
            TokenKind.Position or TokenKind.Vector => string.Join(" ", Numbers.Select(FormatDouble)),
            TokenKind.Date => IntValue.ToString(ci),
            _ => Kind.ToString()
        };
    }

    public override string ToString()
    {
        return Kind switch
        {
            TokenKind.Enum => "enum:" + IntValue.ToString(CultureInfo.InvariantCulture),
            TokenKind.String => "'" + Text + "'",
            TokenKind.Position => "P(" + DefaultText() + ")",
            TokenKind.Vector => "V(" + DefaultText() + ")",
            TokenKind.Date => "date:" + IntValue.ToString(CultureInfo.InvariantCulture),
            _ => DefaultText()
        };
    }
}
