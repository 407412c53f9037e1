using System;
using SabDecoder.Binary;
using SabDecoder.Records;

namespace SabDecoder.Model;

/// <summary>
/// A pointer to another subtype instance, recorded verbatim and checked
/// against <see cref="ExpectedFamily"/> once the index has been built.
/// </summary>
public sealed class SubtypeReference
{
    public string RecordType { get; internal set; } = "";

    public int RecordIndex { get; internal set; }

    /// <summary>"curve" or "surface".</summary>
    public string ExpectedFamily { get; internal set; } = "";

    /// <summary>Index into the subtype index; <c>-1</c> for the null reference.</summary>
    public int TargetIndex { get; internal set; }

    /// <returns>
    /// The target, or null for a null reference or an unresolvable one.
    /// </returns>
    public SubtypeDefinition? Target { get; internal set; }

    /// <returns>
    /// True when the target exists and is of <see cref="ExpectedFamily"/>.
    /// </returns>
    public bool Resolved { get; internal set; }

    /// <summary>
    /// Target and Resolved are set together here; a reference with a Target but Resolved false is
    /// one pointing at the wrong family.
    /// </summary>
    internal void MarkResolved(SubtypeDefinition target)
    {
        Target = target;
        Resolved = true;
    }

    public override string ToString() =>
        $"record {RecordIndex} ({RecordType}) expects {ExpectedFamily} -> ref {TargetIndex}: " +
        (Target is null ? "unresolved" : $"{Target.Kind} ({(Resolved ? "ok" : "WRONG KIND")})");
}

public sealed class UnknownDefinition : SubtypeDefinition
{
    public override string ToString() => $"{Kind} (uninterpreted, {ExtraTokens.Count} tokens)";
}
