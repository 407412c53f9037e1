/*
 * Builds a STEP DATA section as numbered entity lines, with id n stored at list index n-1. Reserve
 * and Fill let a caller take an id before its body is known, and the static helpers format body
 * values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Dwg2Step.Core;

namespace Dwg2Step.Step;

/// <summary>
/// Collects the entity lines of a STEP file's DATA section.
/// References are numbered strictly ascending. Equal entities can be
/// deduplicated and places reserved in advance.
/// </summary>
internal sealed class StepBuilder
{
    private readonly List<string> _lines = new();            // Index = id-1
    private readonly Dictionary<string, int> _dedup = new(StringComparer.Ordinal);
    private int _nextId = 1;

    public int Add(string body)
    {
        int id = _nextId++;
        _lines.Add($"#{id}={body};");
        return id;
    }

    public int Reserve()
    {
        int id = _nextId++;
        _lines.Add($"#{id}=__RESERVED__;");
        return id;
    }

    /// <summary>
    /// Valid only for ids from Add or Reserve; the line is replaced in place, so it keeps its
    /// output position.
    /// </summary>
    public void Fill(int id, string body) => _lines[id - 1] = $"#{id}={body};";

    public int AddDedup(string body)
    {
        // Matches on the exact body text, and only bodies that went through AddDedup are known
        // here.
        if (_dedup.TryGetValue(body, out int existing)) return existing;
        int id = Add(body);
        _dedup[body] = id;
        return id;
    }

    public int EntityCount => _lines.Count;

    public void WriteDataSection(StringBuilder sb)
    {
        foreach (var l in _lines) sb.Append(l).Append('\n');
    }

    // ------------------------------------------------------------------ helpers

    public static string Num(double d)
    {
        if (d == 0) return "0.";
        // G15 keeps 15 significant digits; an exponent result is rewritten, so 1E+20 becomes
        // 1.E20.
        string s = d.ToString("G15", CultureInfo.InvariantCulture);
        int e = s.IndexOfAny(new[] { 'E', 'e' });
        if (e >= 0)
        {
            string mant = s[..e];
            string exp = s[(e + 1)..];
            if (!mant.Contains('.')) mant += ".";
            bool neg = exp.StartsWith("-");
            if (neg || exp.StartsWith("+")) exp = exp[1..];
            exp = exp.TrimStart('0'); if (exp.Length == 0) exp = "0";
            return mant + "E" + (neg ? "-" : "") + exp;
        }
        // STEP reals need a decimal point, so 3 becomes "3.".
        if (!s.Contains('.')) s += ".";
        return s;
    }

    /// <summary>
    /// Quotes are doubled, so it's becomes 'it''s', and null gives ''.
    /// </summary>
    public static string Str(string? s) => "'" + (s ?? "").Replace("'", "''") + "'";

    public static string Refs(IEnumerable<int> ids)
        => "(" + string.Join(",", ids.Select(i => "#" + i)) + ")";
}
