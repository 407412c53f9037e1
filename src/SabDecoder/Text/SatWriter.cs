/*
 * Rebuilds SAT text from a document. The header's record and body counts are recomputed from the
 * document rather than copied. Each non-end-marker record is written on its own line from its
 * tokens' TextForm values, falling back to DefaultText, and a closing end line follows.
 */
using System.Globalization;
using System.Text;
using SabDecoder.Binary;
using SabDecoder.Records;

namespace SabDecoder.Text;

/// <summary>Serializes a document back to .sat text. Unknown tokens keep their
/// original text.</summary>
public static class SatWriter
{
	public static string Write(SabDocument doc)
	{
		StringBuilder sb = new();
		CultureInfo inv = CultureInfo.InvariantCulture;
		FileHeader h = doc.Header;
		int recordCount = doc.Records.Count(r => !r.IsEndMarker);
		int bodyCount = doc.Bodies.Count();
		// A version of zero or less is written as 700.
		int version = h.VersionNumber > 0 ? h.VersionNumber : 700;
		sb.Append(version.ToString(inv)).Append(' ')
			.Append(recordCount.ToString(inv)).Append(' ')
			.Append(bodyCount.ToString(inv)).Append(' ')
			.Append(h.Flags.ToString(inv)).Append('\n');
		// Counted("abc") gives "3 abc " with no '@'. ReadCountedString accepts both that form and
		// the '@' form.
		sb.Append(Counted(h.ProductId)).Append(Counted(h.AcisVersion)).Append(Counted(h.Date)).Append('\n');
		sb.Append(SabToken.FormatDouble(h.UnitsScale)).Append(' ').Append(SabToken.FormatDouble(h.ResAbs)).Append(' ')
			.Append(SabToken.FormatDouble(h.ResNor)).Append('\n');
		foreach (SabRecord r in doc.Records)
		{
			if (r.IsEndMarker)
				continue;
			sb.Append(RenderRecord(r)).Append('\n');
		}
		// The "ASM" end line is chosen only for binary sources whose magic starts with "ASM".
		sb.Append(h.IsBinary && h.Magic.StartsWith("ASM") ? "End-of-ASM-data" : "End-of-ACIS-data").Append('\n');
		return sb.ToString();
	}

	public static string RenderRecord(SabRecord r)
	{
		StringBuilder sb = new();
		sb.Append(r.TypeName);
		// Starts at FieldStart because the type name is already written from TypeName. Output
		// stops at the first RecordEnd and ends with exactly one " #".
		for (int i = r.FieldStart; i < r.Tokens.Count; i++)
		{
			SabToken t = r.Tokens[i];
			if (t.Kind == TokenKind.RecordEnd)
				break;
			sb.Append(' ').Append(t.TextForm ?? t.DefaultText());
		}
		sb.Append(" #");
		return sb.ToString();
	}

	private static string Counted(string s) =>
		s.Length.ToString(CultureInfo.InvariantCulture) + " " + s + " ";
}
