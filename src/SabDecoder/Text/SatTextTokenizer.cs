/*
 * Parses the three header lines, then cuts the rest of the text into per-record token lists.
 * ReadHeader moves the same position that ReadRecordTokens continues from, so the header must be
 * read first. A record's first non-pointer word becomes its type name. Later words become
 * pointers, numbers or words, and '#' closes the record. Numbers keep their source text.
 */
using System.Globalization;
using SabDecoder.Binary;
using SabDecoder.Records;

namespace SabDecoder.Text;

/// <summary>Tokenizer for the .sat text encoding. Numbers are kept as their original
/// text so a record can be re-rendered losslessly.</summary>
public sealed class SatTextTokenizer
{
	private readonly string _s;
	private int _pos;

	public SatTextTokenizer(string text)
	{
		_s = text ?? throw new ArgumentNullException(nameof(text));
	}

	public FileHeader ReadHeader()
	{
		// Needs at least four integers: version, record count, body count and flags. Any extra
		// integers are ignored, and int.Parse throws on non-numeric text.
		string[] ints = ReadLine().Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (ints.Length < 4)
			throw new SabFormatException("SAT header line 1 must have four integers", 0);
		string strings = ReadLine();
		int p = 0;
		// The three counted strings are read in fixed order from the second line.
		string product = ReadCountedString(strings, ref p);
		string acis = ReadCountedString(strings, ref p);
		string date = ReadCountedString(strings, ref p);
		// Missing values on the third line fall back to 1.0, 1e-6 and 1e-10 in turn.
		string[] doubles = ReadLine().Split(' ', StringSplitOptions.RemoveEmptyEntries);
		CultureInfo inv = CultureInfo.InvariantCulture;
		return new FileHeader
		{
			IsBinary = false,
			VersionNumber = int.Parse(ints[0], inv),
			DeclaredRecordCount = int.Parse(ints[1], inv),
			DeclaredBodyCount = int.Parse(ints[2], inv),
			Flags = int.Parse(ints[3], inv),
			ProductId = product,
			AcisVersion = acis,
			Date = date,
			UnitsScale = doubles.Length > 0 ? double.Parse(doubles[0], inv) : 1.0,
			ResAbs = doubles.Length > 1 ? double.Parse(doubles[1], inv) : 1e-6,
			ResNor = doubles.Length > 2 ? double.Parse(doubles[2], inv) : 1e-10
		};
	}

	/// <summary>
	/// Returns null when only whitespace remains. start receives the offset of the record's first
	/// character.
	/// </summary>
	public List<SabToken>? ReadRecordTokens(out long start)
	{
		SkipWhitespace();
		start = _pos;
		if (_pos >= _s.Length)
			return null;
		List<SabToken> tokens = new();
		bool expectType = true;
		while (true)
		{
			SkipWhitespace();
			if (_pos >= _s.Length)
			{
				// Text may end after an end-marker record that has no '#'. Any other unfinished
				// record throws.
				if (tokens.Count > 0 && SabTokenReader.IsEndMarker(tokens))
					return tokens;
				if (tokens.Count == 0)
					return null;
				throw new SabFormatException("Unexpected end of text inside a record", _pos);
			}

			long offset = _pos;
			char c = _s[_pos];
			switch (c)
			{
				case '#':
					_pos++;
					tokens.Add(new SabToken(TokenKind.RecordEnd, offset));
					return tokens;
				case '{':
					_pos++;
					tokens.Add(new SabToken(TokenKind.SubtypeStart, offset));
					continue;
				case '}':
					_pos++;
					tokens.Add(new SabToken(TokenKind.SubtypeEnd, offset));
					continue;
				case '@':
				{
					_pos++;
					// For "@5 hello", the digit count is read, then one space is skipped, then
					// exactly 5 characters are taken verbatim. Those characters may include
					// spaces, '#' or braces.
					int n = (int)ReadIntegerDigits();
					if (_pos < _s.Length && _s[_pos] == ' ')
						_pos++;
					if (_pos + n > _s.Length)
						throw new SabFormatException("Literal string runs past end of text", offset);
					string str = _s.Substring(_pos, n);
					_pos += n;
					tokens.Add(new SabToken(TokenKind.LiteralString, offset) { Text = str });
					continue;
				}
			}

			string w = ReadWord();
			if (w.Length == 0)
				throw new SabFormatException($"Unexpected character '{c}'", offset);
			if (w[0] == '$')
			{
				// "$12" gives 12 and "$-1" gives -1. A pointer never uses up the type-name slot.
				if (!long.TryParse(w.AsSpan(1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long pv))
					throw new SabFormatException("Bad pointer '" + w + "'", offset);
				tokens.Add(new SabToken(TokenKind.Pointer, offset) { IntValue = pv });
			}
			else if (expectType)
			{
				// Hyphens split the type word, so "a-b-c" yields prefixes a and b and the
				// identifier c.
				string[] parts = w.Split('-');
				for (int i = 0; i < parts.Length - 1; i++)
					tokens.Add(new SabToken(TokenKind.IdentifierPrefix, offset) { Text = parts[i] });
				tokens.Add(new SabToken(TokenKind.Identifier, offset) { Text = parts[^1] });
				expectType = false;
			}
			else if (IsNumber(w, out double d))
			{
				tokens.Add(new SabToken(TokenKind.Number, offset) { Text = w, DoubleValue = d });
			}
			else
			{
				tokens.Add(new SabToken(TokenKind.Word, offset) { Text = w });
			}
		}
	}

	private static bool IsNumber(string w, out double d)
	{
		// Only words starting with a digit, sign or dot are tried as numbers. So words such as "I"
		// or "F" stay Word tokens, and a lone "-" fails to parse and becomes a Word.
		char c = w[0];
		if (!char.IsDigit(c) && c != '-' && c != '+' && c != '.')
		{
			d = 0;
			return false;
		}
		return double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
	}

	private string ReadWord()
	{
		int start = _pos;
		while (_pos < _s.Length)
		{
			char c = _s[_pos];
			// Delimiters end a word without a space, so "1#" splits into the word "1" and a record
			// end.
			if (char.IsWhiteSpace(c) || c == '#' || c == '{' || c == '}')
				break;
			_pos++;
		}
		return _s.Substring(start, _pos - start);
	}

	private long ReadIntegerDigits()
	{
		int start = _pos;
		while (_pos < _s.Length && char.IsDigit(_s[_pos]))
			_pos++;
		return long.Parse(_s.AsSpan(start, _pos - start), NumberStyles.None, CultureInfo.InvariantCulture);
	}

	private void SkipWhitespace()
	{
		while (_pos < _s.Length && char.IsWhiteSpace(_s[_pos]))
			_pos++;
	}

	private string ReadLine()
	{
		int start = _pos;
		while (_pos < _s.Length && _s[_pos] != '\n')
			_pos++;
		// TrimEnd removes the '\r' of CRLF line endings.
		string line = _s.Substring(start, _pos - start).TrimEnd('\r');
		if (_pos < _s.Length)
			_pos++;
		return line;
	}

	private static string ReadCountedString(string line, ref int p)
	{
		while (p < line.Length && line[p] == ' ')
			p++;
		// From version 7.0 on the count is written as "@33".
		if (p < line.Length && line[p] == '@')
			p++;
		int start = p;
		while (p < line.Length && char.IsDigit(line[p]))
			p++;
		// No digits at the cursor gives an empty string and leaves p unchanged.
		if (p == start)
			return "";
		int count = int.Parse(line.AsSpan(start, p - start), NumberStyles.None, CultureInfo.InvariantCulture);
		if (p < line.Length && line[p] == ' ')
			p++;
		// A count larger than the rest of the line is clipped to what remains.
		int take = Math.Min(count, line.Length - p);
		string result = line.Substring(p, take);
		p += take;
		return result;
	}
}
