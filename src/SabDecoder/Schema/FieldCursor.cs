/*
 * Walks one token list from a start index. Each Read method consumes one or more tokens, checks
 * their kind, and writes a canonical TextForm back onto the token, which SatWriter.RenderRecord
 * later emits. Reads accept both the tagged kinds of binary files and the Number/Word kinds of
 * text files. Failures throw SabFormatException with the record name and a source offset. Peek
 * methods look without consuming, so callers branch on a Peek and then call the matching Read.
 */
using System.Globalization;
using SabDecoder.Binary;
using SabDecoder.Model;
using SabDecoder.Records;

namespace SabDecoder.Schema;

/// <summary>Reads the tokens of one record in source order. Type-tolerant like the
/// ACIS reader: integers may read as doubles and vice versa, enumerators as their index
/// or their text. Every value read records its canonical text so records round-trip.</summary>
public sealed class FieldCursor
{
	private readonly IReadOnlyList<SabToken> _tokens;
	/// <summary>
	/// Index of the next unread token. It only moves forward and starts at the record's FieldStart.
	/// </summary>
	private int _pos;

	public FieldCursor(SabRecord record, FormatProfile profile)
		: this(record.Tokens, record.FieldStart, profile)
	{
		Record = record;
	}

	public FieldCursor(IReadOnlyList<SabToken> tokens, int start, FormatProfile profile)
	{
		_tokens = tokens;
		_pos = start;
		Profile = profile;
	}

	public FormatProfile Profile { get; }
	public SabRecord? Record { get; }
	public int Position => _pos;
	/// <summary>
	/// Also true past the end of the list, so a token list with no RecordEnd token still stops
	/// loops.
	/// </summary>
	public bool AtRecordEnd => _pos >= _tokens.Count || _tokens[_pos].Kind == TokenKind.RecordEnd;

	public SabToken Peek()
	{
		if (_pos >= _tokens.Count)
			throw Error("Unexpected end of record");
		return _tokens[_pos];
	}

	public SabToken Next()
	{
		if (_pos >= _tokens.Count)
			throw Error("Unexpected end of record");
		return _tokens[_pos++];
	}

	public int ReadPointer()
	{
		SabToken t = Next();
		if (t.Kind != TokenKind.Pointer)
			throw Error("Expected pointer, got " + Describe(t), t);
		// A pointer renders as "$" plus its value, for example 12 gives "$12" and -1 gives "$-1".
		t.TextForm = "$" + t.IntValue.ToString(CultureInfo.InvariantCulture);
		return (int)t.IntValue;
	}

	public int ReadInt()
	{
		SabToken t = Next();
		// A text Number counts as an integer only when its text has no '.', 'e' or 'E'. So "3"
		// reads as 3 and "3.0" throws. The text form is rewritten in decimal, so "+3" renders as
		// "3".
		int v = t.Kind switch
		{
			TokenKind.Int => (int)t.IntValue,
			TokenKind.Number when IsIntegral(t) => (int)t.DoubleValue,
			_ => throw Error("Expected integer, got " + Describe(t), t)
		};
		t.TextForm = v.ToString(CultureInfo.InvariantCulture);
		return v;
	}

	public double ReadDouble()
	{
		SabToken t = Next();
		double v = t.Kind switch
		{
			TokenKind.Double => t.DoubleValue,
			TokenKind.Int => t.IntValue,
			TokenKind.Number => t.DoubleValue,
			_ => throw Error("Expected number, got " + Describe(t), t)
		};
		// Text Number tokens keep their original spelling so they round-trip exactly. Binary Int
		// and Double values are formatted by FormatDouble.
		t.TextForm = t.Kind == TokenKind.Number ? t.Text : SabToken.FormatDouble(v);
		return v;
	}

	public bool ReadLogical(string falseWord, string trueWord)
	{
		SabToken t = Next();
		bool v;
		// A text word must equal one of the two words exactly, with case mattering. Any other word
		// throws.
		if (t.Kind == TokenKind.Logical)
			v = t.Flag;
		else if (t.Kind is TokenKind.Identifier or TokenKind.Word)
		{
			if (t.Text == falseWord)
				v = false;
			else if (t.Text == trueWord)
				v = true;
			else
				throw Error($"Expected '{falseWord}' or '{trueWord}', got '{t.Text}'", t);
		}
		else
			throw Error($"Expected logical ({falseWord}/{trueWord}), got {Describe(t)}", t);
		t.TextForm = v ? trueWord : falseWord;
		return v;
	}

	/// <summary>Reads an enumerator value. <paramref name="names"/> maps its numeric index
	/// to the keyword used in SAT text. Returns the index.</summary>
	public int ReadEnum(params string[] names)
	{
		SabToken t = Next();
		int idx;
		// A numeric index is accepted without a range check against names.
		if (t.Kind is TokenKind.Int or TokenKind.Enum)
			idx = (int)t.IntValue;
		else if (t.Kind is TokenKind.Identifier or TokenKind.Word)
		{
			idx = Array.IndexOf(names, t.Text);
			if (idx < 0)
				throw Error($"Unknown enumerator '{t.Text}' (expected one of {string.Join("/", names)})", t);
		}
		else
			throw Error("Expected enumerator, got " + Describe(t), t);
		// The name is used when the index is in range and the entry is not null; otherwise the
		// decimal index is used. With names {"a","b"}, index 1 renders "b" and index 5 renders
		// "5".
		t.TextForm = idx >= 0 && idx < names.Length && names[idx] is { } s ? s : idx.ToString(CultureInfo.InvariantCulture);
		return idx;
	}

	/// <summary>Reads a token that is either a keyword (identifier/word) or an enumerator,
	/// returning its canonical text form for round-trip rendering. Used for fields whose
	/// SAT encoding shows labels in binary files and bare indices in text files.</summary>
	public string ReadEnumOrWord()
	{
		// Keywords come back as their text. Numeric tokens come back as "enum:" plus the index, so
		// Enum 2 returns "enum:2" but renders "2". Callers tell the two cases apart by that
		// prefix.
		SabToken t = Peek();
		if (t.Kind is TokenKind.Identifier or TokenKind.Word)
			return ReadIdentifier();
		if (t.Kind is TokenKind.Int or TokenKind.Enum)
		{
			Next();
			t.TextForm = t.IntValue.ToString(CultureInfo.InvariantCulture);
			return "enum:" + t.IntValue.ToString(CultureInfo.InvariantCulture);
		}
		throw Error("Expected a keyword or enumerator, got " + Describe(t), t);
	}

	public string ReadIdentifier()
	{
		SabToken t = Next();
		if (t.Kind is not (TokenKind.Identifier or TokenKind.Word))
			throw Error("Expected keyword, got " + Describe(t), t);
		t.TextForm = t.Text;
		return t.Text ?? "";
	}

	public string? PeekIdentifier()
	{
		if (_pos >= _tokens.Count)
			return null;
		SabToken t = _tokens[_pos];
		return t.Kind is TokenKind.Identifier or TokenKind.Word ? t.Text : null;
	}

	public bool TryReadIdentifier(string expected)
	{
		// Consumes only on an exact match; otherwise the cursor does not move.
		if (PeekIdentifier() != expected)
			return false;
		ReadIdentifier();
		return true;
	}

	public string ReadString()
	{
		SabToken t = Next();
		if (t.Kind is not (TokenKind.String or TokenKind.LiteralString))
			throw Error("Expected string, got " + Describe(t), t);
		string v = t.Text ?? "";
		// Rendered in the same "@length text" form the text tokenizer reads, so "abc" becomes "@3
		// abc".
		t.TextForm = "@" + v.Length.ToString(CultureInfo.InvariantCulture) + " " + v;
		return v;
	}

	public bool PeekIsVector() => _pos < _tokens.Count && _tokens[_pos].Kind == TokenKind.Vector;

	public Vec3 ReadPosition() => ReadTriple(TokenKind.Position);
	public Vec3 ReadVector() => ReadTriple(TokenKind.Vector);

	private Vec3 ReadTriple(TokenKind tagged)
	{
		SabToken p = Peek();
		// One tagged triple token is taken if present; Vector32 and Position64 are accepted for
		// either request. Otherwise three scalar doubles are read, as text files store them.
		if (p.Kind == tagged || p.Kind is TokenKind.Vector32 or TokenKind.Position64)
		{
			Next();
			p.TextForm = p.DefaultText();
			return new Vec3(p.Numbers[0], p.Numbers[1], p.Numbers[2]);
		}
		return new Vec3(ReadDouble(), ReadDouble(), ReadDouble());
	}

	public Vec2 ReadParPos()
	{
		double p1 = ReadDouble();
		double p2 = ReadDouble();
		return new Vec2(p1, p2);
	}

	public Interval ReadInterval()
	{
		double? low = ReadIntervalBound();
		double? high = ReadIntervalBound();
		return new Interval(low, high);
	}

	private double? ReadIntervalBound()
	{
		SabToken t = Next();
		bool finite;
		if (t.Kind == TokenKind.Logical)
			finite = t.Flag;
		else if (t.Kind is TokenKind.Identifier or TokenKind.Word)
		{
			if (t.Text == "I")
				finite = false;
			else if (t.Text == "F")
				finite = true;
			else
				throw Error("Expected interval bound 'I' or 'F', got '" + t.Text + "'", t);
		}
		else
			throw Error("Expected interval bound, got " + Describe(t), t);
		t.TextForm = finite ? "F" : "I";
		return finite ? ReadDouble() : null;
	}

	public bool PeekSubtypeStart() => _pos < _tokens.Count && _tokens[_pos].Kind == TokenKind.SubtypeStart;
	public bool PeekSubtypeEnd() => _pos < _tokens.Count && _tokens[_pos].Kind == TokenKind.SubtypeEnd;

	public void ReadSubtypeStart()
	{
		SabToken t = Next();
		if (t.Kind != TokenKind.SubtypeStart)
			throw Error("Expected '{', got " + Describe(t), t);
		t.TextForm = "{";
	}

	public void ReadSubtypeEnd()
	{
		SabToken t = Next();
		if (t.Kind != TokenKind.SubtypeEnd)
			throw Error("Expected '}', got " + Describe(t), t);
		t.TextForm = "}";
	}

	/// <summary>Reads tokens up to the matching sub-field-list close bracket, consuming
	/// it and leaving its text form set to the delimiter. Nested field lists count depth.</summary>
	public List<SabToken> ReadUntilSubtypeEnd()
	{
		// Depth counts nested '{' so that inner '}' tokens are kept in the list. Only the matching
		// close is consumed without being added. For a { b } } the list is a, {, b, }.
		List<SabToken> list = new();
		int depth = 0;
		while (true)
		{
			SabToken t = Next();
			if (t.Kind == TokenKind.RecordEnd)
				throw Error("Record ended inside a subtype block", t);
			if (t.Kind == TokenKind.SubtypeStart)
				depth++;
			if (t.Kind == TokenKind.SubtypeEnd)
			{
				if (depth == 0)
				{
					t.TextForm = "}";
					break;
				}
				depth--;
			}
			// The ??= keeps any text form already set by an earlier typed read.
			t.TextForm ??= t.DefaultText();
			list.Add(t);
		}
		return list;
	}

	/// <summary>Reads remaining fields as raw tokens without consuming the record end.</summary>
	public List<SabToken> ReadRest()
	{
		List<SabToken> rest = new();
		// Stops before the RecordEnd token so that ExpectRecordEnd can still consume it.
		while (!AtRecordEnd)
		{
			SabToken t = Next();
			t.TextForm ??= t.DefaultText();
			rest.Add(t);
		}
		return rest;
	}

	public void ExpectRecordEnd()
	{
		// Running off the end of the token list is accepted as the record end.
		if (_pos >= _tokens.Count)
			return;
		SabToken t = Next();
		if (t.Kind != TokenKind.RecordEnd)
			throw Error("Unexpected extra field " + Describe(t), t);
		t.TextForm = "#";
	}

	private static bool IsIntegral(SabToken t)
	{
		return t.Text != null && !t.Text.Contains('.') && !t.Text.Contains('e') && !t.Text.Contains('E');
	}

	private static string Describe(SabToken t)
	{
		return $"{t.Kind} '{t}'";
	}

	public SabFormatException Error(string message, SabToken? at = null)
	{
		string where = Record != null ? $" in record {Record.Index} ({Record.TypeName})" : "";
		// The offset comes from the given token, else from the next unread token, else -1.
		long offset = at?.Offset ?? (_pos < _tokens.Count ? _tokens[_pos].Offset : -1);
		return new SabFormatException(message + where, offset);
	}
}
