/*
 * Splits a binary SAB byte array into typed tokens and groups them into records. A caller reads
 * the header first with ReadHeader, which checks the magic, keeps the bytes up to offset 31 as raw
 * bytes and then reads six header tokens. It then calls ReadRecordTokens or
 * ReadRecordTokensOrPadding repeatedly, and each call pulls tokens through ReadToken until a
 * record end or the End…data marker. All methods share one cursor, _pos, which Seek can move.
 * After a failure, FindRecordBoundary and LooksLikeRecordStart scan ahead for a restart point,
 * while PartialRecordTokens still exposes what the failed record had read.
 */
using System.Buffers.Binary;
using System.Text;
using SabDecoder.Model;

namespace SabDecoder.Binary;

public sealed class SabTokenReader
{
    private readonly byte[] _data;
    /// <summary>
    /// Index of the next unread byte; every read checks it through Need or ReadByte first, so it
    /// stays between 0 and the data length.
    /// </summary>
    private int _pos;
    /// <summary>
    /// Same list instance that ReadRecordTokens fills, so tokens read before an exception remain
    /// visible.
    /// </summary>
    private List<SabToken> _partial = [];

    /// <summary>
    /// Longest name in bytes that ReadName and LooksLikeRecordStart accept, although the length
    /// byte itself can reach 255.
    /// </summary>
    public const int MaxNameLength = 64;

    public SabTokenReader(byte[] data)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
    }

    public int Position => _pos;
    public bool AtEnd => _pos >= _data.Length;

    /// <summary>
    /// Requires more than 16 bytes and one of the two magics; nothing past the magic is examined.
    /// </summary>
    public static bool LooksLikeSab(ReadOnlySpan<byte> data) =>
        data.Length > 16
        && (data.StartsWith("ACIS BinaryFile"u8) || data.StartsWith("ASM BinaryFile"u8));

    public SabHeader ReadHeader()
    {
        string magic;
        if (_data.AsSpan().StartsWith("ACIS BinaryFile"u8))
            magic = "ACIS BinaryFile";
        else if (_data.AsSpan().StartsWith("ASM BinaryFile"u8))
            magic = "ASM BinaryFile";
        else
            throw new SabFormatException("Not a SAB stream: missing 'ACIS BinaryFile' / 'ASM BinaryFile' magic", 0);

        _pos = magic.Length;

        // The raw block ends at offset 31 for both magics: 16 bytes after the 15-byte ACIS magic,
        // 17 after the 14-byte ASM one; shorter data throws in Need.
        int rawLen = 31 - _pos;
        Need(rawLen);
        byte[] raw = _data.AsSpan(_pos, rawLen).ToArray();
        _pos += rawLen;

        // Header fields follow as ordinary tagged tokens, three strings and then three doubles in
        // this order; a token of any other kind throws with its own offset.
        string productId = ExpectString(ReadToken());
        string acisVersion = ExpectString(ReadToken());
        string date = ExpectString(ReadToken());
        double unitsScale = ExpectDouble(ReadToken());
        double resAbs = ExpectDouble(ReadToken());
        double resNor = ExpectDouble(ReadToken());

        // RecordsOffset is the position just past the last header double, where the first record's
        // tokens begin.
        return new SabHeader
        {
            Magic = magic,
            RawHeaderBytes = raw,
            ProductId = productId,
            AcisVersion = acisVersion,
            Date = date,
            UnitsScale = unitsScale,
            ResAbs = resAbs,
            ResNor = resNor,
            RecordsOffset = _pos
        };
    }

    public SabToken ReadToken()
    {
        // Offset of the tag byte itself, stored in the token and used in error messages.
        long offset = _pos;
        SabTag tag = (SabTag)ReadByte();
        switch (tag)
        {
            case SabTag.Char:
                // Char is read unsigned, giving 0..255, while Short is signed, so 0xFFFF becomes
                // -1.
                return new SabToken(TokenKind.Int, offset) { IntValue = ReadByte() };
            case SabTag.Short:
                return new SabToken(TokenKind.Int, offset) { IntValue = ReadRawInt16() };
            case SabTag.Long:
            case SabTag.Int:
                return new SabToken(TokenKind.Int, offset) { IntValue = ReadRawInt32() };
            case SabTag.Float:
                // Single precision is widened to double, so both float tags produce Double tokens.
                return new SabToken(TokenKind.Double, offset) { DoubleValue = ReadRawSingle() };
            case SabTag.Double:
                return new SabToken(TokenKind.Double, offset) { DoubleValue = ReadRawDouble() };
            // ShortString takes a one-byte length (0..255), LongString an unsigned 16-bit length
            // (0..65535), and WideString a signed 32-bit count.
            case SabTag.ShortString:
                return new SabToken(TokenKind.String, offset) { Text = ReadString(ReadByte()) };
            case SabTag.LongString:
                return new SabToken(TokenKind.String, offset) { Text = ReadString(ReadRawUInt16()) };
            // The count is in UTF-16 code units, so a count of 3 consumes 6 bytes after the 4-byte
            // length.
            case SabTag.WideString:
                return new SabToken(TokenKind.String, offset) { Text = ReadWideString(ReadRawInt32()) };
            case SabTag.True:
                return new SabToken(TokenKind.Logical, offset) { Flag = true };
            case SabTag.False:
                return new SabToken(TokenKind.Logical, offset) { Flag = false };
            case SabTag.Pointer:
                return new SabToken(TokenKind.Pointer, offset) { IntValue = ReadRawInt32() };
            case SabTag.Identifier:
                return new SabToken(TokenKind.Identifier, offset) { Text = ReadName(offset) };
            case SabTag.IdentifierPrefix:
                return new SabToken(TokenKind.IdentifierPrefix, offset) { Text = ReadName(offset) };
            case SabTag.SubtypeStart:
                return new SabToken(TokenKind.SubtypeStart, offset);
            case SabTag.SubtypeEnd:
                return new SabToken(TokenKind.SubtypeEnd, offset);
            case SabTag.RecordEnd:
                return new SabToken(TokenKind.RecordEnd, offset);
            case SabTag.LiteralString:
                // A 4-byte length, as in the transform text that AutoCAD writes.
                return new SabToken(TokenKind.LiteralString, offset) { Text = ReadString(ReadRawInt32()) };
            case SabTag.LongLiteralString:
                return new SabToken(TokenKind.LiteralString, offset) { Text = ReadString(ReadRawInt32()) };
            case SabTag.Position:
                // Three little-endian doubles, 24 bytes, for both positions and vectors.
                return new SabToken(TokenKind.Position, offset) { Numbers = ReadDoubles(3) };
            case SabTag.Vector:
                return new SabToken(TokenKind.Vector, offset) { Numbers = ReadDoubles(3) };
            case SabTag.Date:
                // The date stays as its raw 64-bit integer; no conversion is made here.
                return new SabToken(TokenKind.Date, offset) { IntValue = ReadRawInt64() };
            case SabTag.Enum:
                return new SabToken(TokenKind.Enum, offset) { IntValue = ReadRawInt32() };
            // This branch includes byte 0x00, which is why zero padding has to be recognised
            // before ReadToken is called.
            default:
                throw new SabFormatException(
                    $"Unknown SAB tag 0x{(byte)tag:X2}; bytes around it: {HexAround(offset)}",
                    offset);
        }
    }

    /// <summary>True when everything from the current position to the end of the stream is zero bytes.</summary>
    public bool RestIsZeroPadding()
    {
        for (int i = _pos; i < _data.Length; i++)
            if (_data[i] != 0) return false;
        return true;
    }

    /// <summary>
    /// Hex dump window around a stream offset, with the byte AT the offset bracketed.
    /// </summary>
    public string HexAround(long offset, int before = 16, int after = 32)
    {
        // The window is clamped to the data: offset 5 with the defaults covers bytes 0..36, and an
        // offset past the end gets no bracket.
        int from = (int)Math.Max(0, offset - before);
        int to = (int)Math.Min(_data.Length, offset + after);
        var sb = new StringBuilder();
        for (int i = from; i < to; i++)
        {
            if (i == offset) sb.Append('[');
            sb.Append(_data[i].ToString("X2"));
            if (i == offset) sb.Append(']');
            sb.Append(' ');
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Move the reader to an exact byte offset.
    /// </summary>
    public void Seek(long position)
    {
        // A position equal to the length is allowed and leaves the reader AtEnd.
        if (position < 0 || position > _data.Length)
            throw new ArgumentOutOfRangeException(nameof(position));
        _pos = (int)position;
    }

    /// <summary>
    /// Offset of the first plausible record start at or after <paramref name="from"/>, or -1.
    /// A record start is looked for right after a record-end tag byte.
    /// </summary>
    public long FindRecordBoundary(long from)
    {
        int end = _data.Length;
        // The loop bound keeps room for a tag byte, a length byte and one name byte after the
        // 0x11; candidates are the bytes following a 0x11 found at or after from, so the earliest
        // result is from + 1.
        for (int i = (int)Math.Max(0, from); i + 3 < end; i++)
        {
            if (_data[i] == (byte)SabTag.RecordEnd && LooksLikeRecordStart(i + 1))
                return i + 1;
        }
        return -1;
    }

    public bool LooksLikeRecordStart(long at)
    {
        int end = _data.Length;
        int i = (int)at;
        // A record starts with a name, optionally preceded by prefix identifiers.
        bool named = false;
        // Each pass consumes one token as tag, length byte and name bytes; a prefix keeps the loop
        // going and the first plain identifier ends it, e.g. 0E 02 'a' 'b' 0D 01 'c' 04 passes and
        // stops at the 04.
        while (!named)
        {
            // At least the tag byte and the length byte must be present.
            if (i + 2 > end) return false;
            byte tag = _data[i];
            if (tag != (byte)SabTag.Identifier && tag != (byte)SabTag.IdentifierPrefix) return false;
            int len = _data[i + 1];
            if (len < 1 || len > MaxNameLength || i + 2 + len > end) return false;
            for (int k = 0; k < len; k++)
                if (!IsNameChar(_data[i + 2 + k])) return false;
            named = tag == (byte)SabTag.Identifier;
            i += 2 + len;
        }
        // Then either the end of the data or another token.
        return i >= end || IsKnownTag(_data[i]);
    }

    /// <summary>
    /// Any documented SAB tag byte (1..23), i.e. something that can plausibly begin a token.
    /// </summary>
    public static bool IsKnownTag(byte b) => b is >= 1 and <= 23;

    /// <summary>ASCII letters, digits, and the punctuation allowed in names.</summary>
    public static bool IsNameChar(byte b) =>
        (b >= 'a' && b <= 'z') || (b >= 'A' && b <= 'Z') || (b >= '0' && b <= '9')
        || b == '_' || b == '-' || b == '.' || b == '+';

    private string ReadName(long tagOffset)
    {
        // The length must be 1..MaxNameLength and every byte a name character; errors report the
        // tag offset rather than the current position.
        int length = ReadByte();
        if (length == 0 || length > MaxNameLength)
            throw new SabFormatException(
                $"Identifier of length {length} is not a name; bytes around it: {HexAround(tagOffset)}",
                tagOffset);
        Need(length);
        for (int i = 0; i < length; i++)
        {
            if (!IsNameChar(_data[_pos + i]))
                throw new SabFormatException(
                    $"Identifier contains byte 0x{_data[_pos + i]:X2}, not a name; bytes around it: {HexAround(tagOffset)}",
                    tagOffset);
        }
        // The name bytes were checked to be ASCII, so Latin1 decoding yields the same characters.
        return ReadString(length);
    }

    /// <summary>Tokens accumulated by the in-progress record when decoding failed.</summary>
    public IReadOnlyList<SabToken> PartialRecordTokens => _partial;

    /// <summary>
    /// Zero padding that runs to the end of the data reads as a null record and
    /// moves the reader to the end.
    /// </summary>
    public List<SabToken>? ReadRecordTokensOrPadding()
    {
        // A zero byte is not a tag, so only zeros running to the very end count as padding; zeros
        // followed by other bytes fall through, and ReadToken throws on the 0x00.
        if (!AtEnd && _data[_pos] == 0 && RestIsZeroPadding())
        {
            _pos = _data.Length;
            return null;
        }
        return ReadRecordTokens();
    }

    public List<SabToken> ReadRecordTokens()
    {
        // Replacing _partial here makes PartialRecordTokens reflect only the current record,
        // including any tokens read before an exception.
        var tokens = _partial = [];
        for (;;)
        {
            // Running out of data ends the record only when the tokens already form the End…data
            // marker; an empty list at end of data throws.
            if (AtEnd)
            {
                if (IsEndMarker(tokens)) return tokens; // Final-block case: marker runs to EOF.
                throw new SabFormatException("Unexpected end of data inside a record", _pos);
            }
            var token = ReadToken();
            tokens.Add(token);
            // The end marker may finish without a RecordEnd.
            if (token.Kind == TokenKind.RecordEnd) return tokens;
            // Checked only when an identifier arrives, since the marker's last token is the data
            // identifier.
            if (token.Kind == TokenKind.Identifier && IsEndMarker(tokens)) return tokens;
        }
    }

    /// <summary>True for the end-of-stream sentinel: <c>End</c> prefix ... <c>data</c> identifier.</summary>
    public static bool IsEndMarker(IReadOnlyList<SabToken> tokens) =>
        tokens.Count >= 2
        && tokens[0].Kind == TokenKind.IdentifierPrefix && tokens[0].Text == "End"
        && tokens[^1].Kind == TokenKind.Identifier && tokens[^1].Text == "data";

    private static string ExpectString(SabToken t)
    {
        if (t.Kind != TokenKind.String) throw new SabFormatException($"Expected string in header, got {t.Kind}", t.Offset);
        return t.Text;
    }

    private static double ExpectDouble(SabToken t)
    {
        if (t.Kind != TokenKind.Double) throw new SabFormatException($"Expected double in header, got {t.Kind}", t.Offset);
        return t.DoubleValue;
    }

    // --- Raw input ---

    private byte ReadByte()
    {
        // The error offset is the position where the missing byte was expected.
        if (_pos >= _data.Length) throw new SabFormatException("Unexpected end of data", _pos);
        return _data[_pos++];
    }

    /// <summary>
    /// Each raw reader checks the remaining bytes with Need before slicing, reads little-endian,
    /// then advances _pos by the value's width.
    /// </summary>
    private short ReadRawInt16() { Need(2); short v = BinaryPrimitives.ReadInt16LittleEndian(_data.AsSpan(_pos, 2)); _pos += 2; return v; }
    private ushort ReadRawUInt16() { Need(2); ushort v = BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(_pos, 2)); _pos += 2; return v; }
    private int ReadRawInt32() { Need(4); int v = BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(_pos, 4)); _pos += 4; return v; }
    private float ReadRawSingle() { Need(4); float v = BinaryPrimitives.ReadSingleLittleEndian(_data.AsSpan(_pos, 4)); _pos += 4; return v; }
    private long ReadRawInt64() { Need(8); long v = BinaryPrimitives.ReadInt64LittleEndian(_data.AsSpan(_pos, 8)); _pos += 8; return v; }
    private double ReadRawDouble() { Need(8); double v = BinaryPrimitives.ReadDoubleLittleEndian(_data.AsSpan(_pos, 8)); _pos += 8; return v; }

    private double[] ReadDoubles(int n)
    {
        var a = new double[n];
        for (int i = 0; i < n; i++) a[i] = ReadRawDouble();
        return a;
    }

    private string ReadString(int length)
    {
        // Literal strings carry signed 32-bit lengths, so negatives are possible; Latin1 maps each
        // byte to one char, so the string length equals the byte count.
        if (length < 0) throw new SabFormatException($"Negative string length {length}", _pos);
        Need(length);
        string s = Encoding.Latin1.GetString(_data, _pos, length);
        _pos += length;
        return s;
    }

    private string ReadWideString(int length)
    {
        if (length < 0) throw new SabFormatException($"Negative string length {length}", _pos);
        // The doubled length is taken as a long, so lengths above int.MaxValue / 2 do not overflow.
        Need(2L * length);
        // Need has already shown that length * 2 fits in the remaining bytes, so this int product
        // cannot overflow.
        string s = Encoding.Unicode.GetString(_data, _pos, length * 2);
        _pos += length * 2;
        return s;
    }

    /// <summary>
    /// The reported offset is the current position, which may lie past the token's tag byte.
    /// </summary>
    private void Need(long n)
    {
        // n is compared with what is left, so a very large n cannot overflow a sum.
        if (n > _data.Length - _pos)
            throw new SabFormatException($"Unexpected end of data, needed {n} bytes", _pos);
    }
}
