/*
 * Tag byte values that start each token in a SAB stream; ReadToken switches on them, and
 * IsKnownTag accepts their whole range, 0x01 to 0x17.
 */
namespace SabDecoder.Binary;

public enum SabTag : byte
{
    Char = 0x01,
    Short = 0x02,
    Long = 0x03,
    Int = 0x04,
    Float = 0x05,
    Double = 0x06,
    ShortString = 0x07,
    LongString = 0x08,
    WideString = 0x09,
    True = 0x0A,
    False = 0x0B,
    Pointer = 0x0C,
    Identifier = 0x0D,
    IdentifierPrefix = 0x0E,
    SubtypeStart = 0x0F,
    SubtypeEnd = 0x10,
    RecordEnd = 0x11,
    LiteralString = 0x12,
    Position = 0x13,
    Vector = 0x14,
    Enum = 0x15,
    LongLiteralString = 0x16,
    Date = 0x17,
}
