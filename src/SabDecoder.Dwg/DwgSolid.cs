using System;
using System.Collections.Generic;
using SabDecoder.Binary;
using SabDecoder.Model;

namespace SabDecoder.Dwg;

/// <summary>An ACIS solid (<c>3DSOLID</c>/<c>BODY</c>/<c>REGION</c>) pulled out of a DWG, with its place in the drawing.
/// Instantiated solids carry the drill-down <see cref="Path"/> to the entity and the accumulated
/// <see cref="Placement"/>. Solids inside blocks that were never instantiated carry an empty path and identity. They
/// are flagged with <see cref="IsInstantiated"/>=<c>false</c>, since where they land, if anywhere, depends on layout
/// left unspecified.</summary>
public sealed class DwgSolid
{
    /// <summary>
    /// The solid entity's own handle, shown in hex in Description; the enclosing INSERT handles sit
    /// in Path.
    /// </summary>
    public ulong Handle { get; init; }

    /// <summary>Entity type name, e.g. <c>3DSOLID</c>, <c>BODY</c>, <c>REGION</c>.</summary>
    public string EntityType { get; init; } = "";

    /// <summary>The container the solid itself is defined in: the model space or a block.</summary>
    public string Container { get; init; } = "";

    /// <summary>Raw bytes of the embedded stream, exactly as the file stores them.</summary>
    public byte[] Blob { get; init; } = Array.Empty<byte>();

    /// <summary>Text form, if the stream is the text flavour (no <c>BinaryFile</c> signature).</summary>
    public string? TextContent { get; init; }

    /// <summary>DWG release, e.g. <c>AC1032</c>.</summary>
    public string DwgVersion { get; init; } = "";

    /// <summary>ACIS version the data was written with, e.g. <c>40101</c>; the stream also repeats it inside.</summary>
    public short FormatVersion { get; init; }

    /// <summary>
    /// False only when the stream passes neither the SAB check nor fails the SAT text check; then
    /// TextContent holds the Latin-1 text and Blob is empty.
    /// </summary>
    public bool IsBinaryData { get; init; } = true;

    /// <summary><c>INSERT</c>s from the model space down to the solid's container; empty when <see cref="IsInstantiated"/> is false.</summary>
    public IReadOnlyList<InsertStep> Path { get; init; } = Array.Empty<InsertStep>();

    /// <summary>Object->world placement (rotation, scale, translation); identity when <see cref="IsInstantiated"/> is false.</summary>
    public AffineTransform Placement { get; init; } = AffineTransform.Identity;

    /// <summary>False when the solid sits in a block no <c>INSERT</c> references. Its Blob is still extracted, but
    /// there is no transform to put it somewhere.</summary>
    public bool IsInstantiated { get; init; }

    /// <summary>The entity's effective color. An explicit color on the solid wins. <c>ByLayer</c> takes the layer's
    /// color. <c>ByBlock</c> defers to the <c>INSERT</c>s above it on the drill-down path, innermost first, so two
    /// instantiations of the same definition may each carry their own color.
    /// Null when no level of the chain imposes a color.</summary>
    public (byte R, byte G, byte B)? Color { get; init; }

    /// <summary>A human-readable coordinate: <c>Model &gt; INSERT#1A8 &gt; INSERT#2F2 &gt; BODY #1F9</c>.</summary>
    public string Description
        => $"{(IsInstantiated ? "" : "(definition only) ")}{(Path.Count == 0 ? Container : string.Join(" > ", Path) + " > " + Container)} / {EntityType} #{Handle:X}";

    /// <summary>Decodes the embedded stream into SAB entities.</summary>
    public SabDocument Decode()
    {
        // Text takes priority because Blob is left empty whenever TextContent is set.
        SabDocument document = TextContent is not null
            ? SabDocument.FromText(TextContent)
            : SabDocument.FromBinary(Blob);
        // Definition-only solids get identity here, so their geometry stays in block coordinates.
        document.SetPlacement(Placement);
        return document;
    }
}
