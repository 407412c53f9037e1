using System.Buffers.Binary;
using SabDecoder.Binary;
using SabDecoder.Text;

namespace SabDecoder.Records;

/// <summary>A file split into its header and records, up to and including the end marker.</summary>
public sealed class SabFile
{
    private SabFile(FileHeader header, List<SabRecord> records)
    {
        Header = header;
        Records = records;
        NumberSubtypes();
    }

    public FileHeader Header { get; }
    public IReadOnlyList<SabRecord> Records { get; }

    public static SabFile FromBinary(byte[] data)
    {
        SabTokenReader reader = new(data);
        SabHeader h = reader.ReadHeader();
        // The four integers (version, records, bodies, flags) are the last 16 bytes before offset 31.
        ReadOnlySpan<byte> ints = h.RawHeaderBytes.AsSpan(h.RawHeaderBytes.Length - 16);
        FileHeader header = new()
        {
            IsBinary = true,
            Magic = h.Magic,
            VersionNumber = BinaryPrimitives.ReadInt32LittleEndian(ints),
            DeclaredRecordCount = BinaryPrimitives.ReadInt32LittleEndian(ints[4..]),
            DeclaredBodyCount = BinaryPrimitives.ReadInt32LittleEndian(ints[8..]),
            Flags = BinaryPrimitives.ReadInt32LittleEndian(ints[12..]),
            ProductId = h.ProductId,
            AcisVersion = h.AcisVersion,
            Date = h.Date,
            UnitsScale = h.UnitsScale,
            ResAbs = h.ResAbs,
            ResNor = h.ResNor
        };
        List<SabRecord> records = [];
        while (!reader.AtEnd && reader.ReadRecordTokensOrPadding() is { } tokens && Add(records, tokens))
        {
        }
        return new SabFile(header, records);
    }

    public static SabFile FromText(string text)
    {
        SatTextTokenizer tokenizer = new(text);
        FileHeader header = tokenizer.ReadHeader();
        List<SabRecord> records = [];
        while (tokenizer.ReadRecordTokens(out _) is { } tokens && Add(records, tokens))
        {
        }
        return new SabFile(header, records);
    }

    /// <summary>Adds a record; false once the end marker is reached.</summary>
    private static bool Add(List<SabRecord> records, List<SabToken> tokens)
    {
        SabRecord r = new(records.Count, tokens);
        records.Add(r);
        return !r.IsEndMarker;
    }

    /// <summary>
    /// Numbers the subtype blocks that open a definition (not a "{ ref n }" block) in stream order,
    /// the numbers that later "ref" blocks name.
    /// </summary>
    private void NumberSubtypes()
    {
        int next = 0;
        foreach (SabRecord r in Records)
        {
            for (int i = 0; i < r.Tokens.Count - 1; i++)
            {
                SabToken t = r.Tokens[i], name = r.Tokens[i + 1];
                if (t.Kind == TokenKind.SubtypeStart && name.Kind is TokenKind.Identifier or TokenKind.Word
                    && name.Text != "ref")
                    t.SubtypeIndex = next++;
            }
        }
    }
}
