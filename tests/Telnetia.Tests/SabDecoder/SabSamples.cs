/*
 * Builds ACIS test inputs in code. Disc writes the SAT text of a single disc body, adding the
 * fields each file version carries. ToSab re-encodes any SAT text as SAB bytes: it parses the text
 * with SabFile and writes each token with its binary tag. Tests decode both forms and expect the
 * same body, so the two methods must describe one model.
 */
using System.Globalization;
using System.Text;
using SabDecoder.Binary;
using SabDecoder.Records;

namespace Telnetia.Tests.Sab;

/// <summary>Small ACIS inputs the SabDecoder tests make for themselves.</summary>
internal static class SabSamples
{
    /// <summary>
    /// A sheet body: one planar face bounded by a full circle of radius 5 (one coedge, edge, vertex),
    /// placed by a transform, written as a file of the given version would hold it.
    /// </summary>
    public static string Disc(int version = 700, double radius = 5)
    {
        // From 700 every record gains an id after its attribute pointer, and every record but the
        // transform gains a pattern pointer. From 21800 coedges and vertices also gain an integer
        // after their loop or edge pointer.
        bool v7 = version >= 700, asm = version >= 21800;
        string id = v7 ? " -1" : "", pattern = v7 ? " $-1" : "", extra = asm ? " 0" : "";
        // Invariant formatting keeps the decimal point whatever the test machine's culture.
        string r = radius.ToString(CultureInfo.InvariantCulture);
        // From version 500 the edge also carries its parameter range, 0 to 2π for the full circle,
        // and a length-prefixed word.
        string edge = version >= 500 ? "$9 0 $9 6.2831853071795862 $7 $10 forward @7 unknown" : "$9 $9 $7 $10 forward";
        // Version 700 strings carry an @ before each length; older files write the bare length.
        string strings = v7
            ? "@8 Telnetia @12 ACIS 32.0 NT @24 Mon Dec 14 12:00:00 2026"
            : "8 Telnetia 12 ACIS 32.0 NT 24 Mon Dec 14 12:00:00 2026";
        // $n points to the nth record, counting from 0 at body, and $-1 is a null pointer; # ends
        // each record.
        return $"""
            {version} 0 1 0
            {strings}
            1 9.9999999999999995e-007 1e-010
            body $-1{id}{pattern} $1 $-1 $2 #
            lump $-1{id}{pattern} $-1 $3 $0 #
            transform $-1{id} 1 0 0 0 1 0 0 0 1 10 20 30 1 no_rotate no_reflect no_shear #
            shell $-1{id}{pattern} $-1 $-1 $4 $-1 $1 #
            face $-1{id}{pattern} $-1 $5 $3 $-1 $6 forward single #
            loop $-1{id}{pattern} $-1 $7 $4 #
            plane-surface $-1{id}{pattern} 0 0 0 0 0 1 1 0 0 forward_v I I I I #
            coedge $-1{id}{pattern} $7 $7 $-1 $8 forward $5{extra} $-1 #
            edge $-1{id}{pattern} {edge} #
            vertex $-1{id}{pattern} $8{extra} $11 #
            ellipse-curve $-1{id}{pattern} 0 0 0 0 0 1 {r} 0 0 1 I I #
            point $-1{id}{pattern} {r} 0 0 #
            End-of-ACIS-data
            """;
    }

    /// <summary>
    /// The two arrays pair by position: a word is written as a false logical, and its counterpart
    /// at the same index as true.
    /// </summary>
    private static readonly string[] FalseWords = ["forward", "forward_v", "single", "out", "I", "no_rotate", "no_reflect", "no_shear"];
    private static readonly string[] TrueWords = ["reversed", "reverse_v", "double", "in", "F", "rotate", "reflect", "shear"];

    /// <summary>
    /// The SAB bytes of a SAT text: integers and doubles tagged, keywords as logicals, and a
    /// transform's fields as one literal string, as AutoCAD writes them.
    /// </summary>
    public static byte[] ToSab(string sat)
    {
        // Parsing with SabFile reuses the decoder's tokenizer, so the bytes follow the same token
        // split the text decoder sees.
        SabFile file = SabFile.FromText(sat);
        FileHeader h = file.Header;
        using MemoryStream stream = new();
        using BinaryWriter w = new(stream, Encoding.Latin1);
        // Raw magic bytes come first, then four-byte integers for the header numbers.
        w.Write("ACIS BinaryFile"u8);
        w.Write(h.VersionNumber);
        w.Write(0);
        w.Write(h.DeclaredBodyCount);
        w.Write(h.Flags);
        foreach (string s in new[] { h.ProductId, h.AcisVersion, h.Date })
            Text(w, SabTag.ShortString, s);
        foreach (double d in new[] { h.UnitsScale, h.ResAbs, h.ResNor })
        {
            w.Write((byte)SabTag.Double);
            w.Write(d);
        }
        foreach (SabRecord r in file.Records)
        {
            // Tokens before FieldStart, the type name and any prefix, are written as identifiers,
            // with the prefix kind kept apart.
            for (int i = 0; i < r.FieldStart; i++)
                Text(w, r.Tokens[i].Kind == TokenKind.IdentifierPrefix ? SabTag.IdentifierPrefix : SabTag.Identifier, r.Tokens[i].Text);
            // A transform's attribute pointer and id are written tagged, then its remaining fields
            // go out as one literal string with a four-byte length.
            if (r.TypeName == "transform")
            {
                Text(w, SabTag.Pointer, null, -1);
                w.Write((byte)SabTag.Int);
                w.Write(-1);
                // Skip drops the two leading fields already written above, and SkipLast drops the
                // closing #.
                string fields = string.Join(" ", r.Tokens.Skip(r.FieldStart + 2).SkipLast(1).Select(t => t.Text));
                w.Write((byte)SabTag.LiteralString);
                w.Write(fields.Length);
                w.Write(Encoding.Latin1.GetBytes(fields));
                // The record end is written here because the # was left out of the literal.
                w.Write((byte)SabTag.RecordEnd);
                continue;
            }
            foreach (SabToken t in r.Tokens.Skip(r.FieldStart))
                Token(w, t);
        }
        return stream.ToArray();
    }

    private static void Token(BinaryWriter w, SabToken t)
    {
        switch (t.Kind)
        {
            case TokenKind.Pointer:
                Text(w, SabTag.Pointer, null, (int)t.IntValue);
                break;
            // Numbers that parse as integers take the Int tag; the rest, those with a decimal
            // point or exponent, become eight-byte doubles.
            case TokenKind.Number when int.TryParse(t.Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int n):
                Text(w, SabTag.Int, null, n);
                break;
            case TokenKind.Number:
                w.Write((byte)SabTag.Double);
                w.Write(t.DoubleValue);
                break;
            // Known keywords become bare logical tags with no payload.
            case TokenKind.Word when FalseWords.Contains(t.Text):
                w.Write((byte)SabTag.False);
                break;
            case TokenKind.Word when TrueWords.Contains(t.Text):
                w.Write((byte)SabTag.True);
                break;
            case TokenKind.Word:
                Text(w, SabTag.Identifier, t.Text);
                break;
            case TokenKind.LiteralString:
                Text(w, SabTag.ShortString, t.Text);
                break;
            default:
                // Of the remaining kinds, subtype braces keep their own tags and anything else is
                // written as a record end.
                w.Write((byte)(t.Kind switch
                {
                    TokenKind.SubtypeStart => SabTag.SubtypeStart,
                    TokenKind.SubtypeEnd => SabTag.SubtypeEnd,
                    _ => SabTag.RecordEnd,
                }));
                break;
        }
    }

    /// <summary>A tag, then a string with its one-byte length or a four-byte value.</summary>
    private static void Text(BinaryWriter w, SabTag tag, string? s, int value = 0)
    {
        w.Write((byte)tag);
        if (s is null)
        {
            w.Write(value);
            return;
        }
        w.Write((byte)s.Length);
        w.Write(Encoding.Latin1.GetBytes(s));
    }
}
