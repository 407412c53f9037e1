using System.Collections.Generic;
using SabDecoder.Binary;

namespace SabDecoder.Model;

/// <summary>
/// One declared subtype instance from the preamble.
/// </summary>
/// <remarks>
/// A default definition preserves the preamble tokens verbatim; a typed one
/// additionally decodes the subtype's geometry.
/// </remarks>
public abstract class SubtypeDefinition
{
    /// <summary>Subtype kind, e.g. "intcurve::intcurve" or "ref_vert".</summary>
    public string Kind { get; internal set; } = "";

    /// <remarks>
    /// The instance's index within its own family (curve or surface), which
    /// entity references point at. Unrelated to the preamble position.
    /// </remarks>
    public int SubtypeIndex { get; set; } = -1;

    /// <summary>Instance version.</summary>
    public int Version { get; internal set; } = -1;

    /// <summary>
    /// Preamble tokens that do not fit the common head/tail shape of their
    /// known layout. For unknown subtypes it is everything, verbatim.
    /// </summary>
    public IReadOnlyList<SabToken> ExtraTokens { get; internal set; } = [];

    /// <summary>
    /// Instance index of a pointer this subtype encodes against the reference
    /// array instead of its own instance list, or <c>-1</c>.
    /// </summary>
    public int UnresolvedReference { get; internal set; } = -1;

    /// <remarks>
    /// True for a placeholder instance whose geometry is absent.
    /// </remarks>
    public bool IsPlaceholder { get; internal set; }

    /// <remarks>
    /// False for a subtype whose geometry is not interpreted.
    /// </remarks>
    public bool IsInterpreted { get; internal set; } = true;

    /// <summary>
    /// Clears UnresolvedReference and IsPlaceholder instead of copying them, so the copy is treated
    /// as a real, already-resolved instance.
    /// </summary>
    internal virtual void CopyFrom(SubtypeDefinition other)
    {
        Kind = other.Kind;
        SubtypeIndex = other.SubtypeIndex;
        Version = other.Version;
        ExtraTokens = other.ExtraTokens;
        UnresolvedReference = -1;
        IsPlaceholder = false;
        IsInterpreted = other.IsInterpreted;
    }
}
