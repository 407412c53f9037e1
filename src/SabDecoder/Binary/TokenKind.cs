namespace SabDecoder.Binary;

public enum TokenKind
{
    Int,
    Double,
    String,
    LiteralString,
    Logical,
    Pointer,
    Identifier,
    IdentifierPrefix,
    SubtypeStart,
    SubtypeEnd,
    RecordEnd,
    Position,
    Vector,
    Date,
    Enum,
    /// <summary>
    /// Not produced by SabTokenReader.
    /// </summary>
    Word,
    Number,
    /// <summary>
    /// Packed triples that FieldCursor accepts in place of a position or vector; not produced by
    /// SabTokenReader.
    /// </summary>
    Vector32,
    Position64,
}
