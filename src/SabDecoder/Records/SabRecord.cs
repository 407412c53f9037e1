using SabDecoder.Binary;

namespace SabDecoder.Records;

/// <summary>
/// One record of the stream: its type name (leading prefix identifiers and the identifier, joined
/// by '-'), then its fields from <see cref="FieldStart"/> up to the record end.
/// </summary>
public sealed class SabRecord
{
    public SabRecord(int index, IReadOnlyList<SabToken> tokens)
    {
        Index = index;
        Tokens = tokens;
        List<string> parts = [];
        int i = 0;
        while (i < tokens.Count && tokens[i].Kind == TokenKind.IdentifierPrefix)
            parts.Add(tokens[i++].Text);
        if (i < tokens.Count && tokens[i].Kind == TokenKind.Identifier)
            parts.Add(tokens[i++].Text);
        TypeName = string.Join("-", parts);
        FieldStart = i;
    }

    /// <summary>The record number that pointers use.</summary>
    public int Index { get; }
    public IReadOnlyList<SabToken> Tokens { get; }
    /// <summary>Index in <see cref="Tokens"/> of the first field after the type name.</summary>
    public int FieldStart { get; }
    public string TypeName { get; }
    public bool IsEndMarker => SabTokenReader.IsEndMarker(Tokens);

    public override string ToString() => $"[{Index}] {TypeName}";
}
