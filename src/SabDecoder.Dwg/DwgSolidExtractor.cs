using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using SabDecoder.Binary;
using SabDecoder.Model;
using XYZ = CSMath.XYZ;
using Entity = ACadSharp.Entities.Entity;

namespace SabDecoder.Dwg;

/// <summary>Pulls the embedded ACIS streams out of a DWG and, when asked to, walks INSERTs down to put them in place.</summary>
public static class DwgSolidExtractor
{
    /// <summary>Maximum INSERT nesting depth followed; deeper chains are skipped.</summary>
    public const int MaxDepth = 64;

    /// <summary>The modeler stream, with ACadSharp's container header removed.
    /// <see cref="ModelerGeometry.ProprietaryData"/> holds the data as one char per byte. We rebuild a byte array and
    /// cut from the last `[prefix]BinaryFile` stream start onwards.</summary>
    public static byte[]? GetBlob(CadDocument doc, ModelerGeometry solid)
    {
        // ACadSharp keeps the stream as chars holding one byte each; the loop below narrows each
        // char back to a byte.
        StringBuilder? sb = solid.ProprietaryData;
        if (sb is null || sb.Length == 0)
            return null;

        byte[] bytes = new byte[sb.Length];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = (byte)sb[i]; // one char per byte

        // The data may hold more than one stream, or a header in front; only the last prefixed
        // stream is kept. With no prefixed marker, the whole array is returned.
        int start = LastStreamStart(bytes);
        return start > 0 ? bytes[start..] : bytes;
    }

    /// <summary>Offset of the last binary stream's header (the `ACIS ` or `ASM ` prefix before `BinaryFile`), or 0 when there is none.</summary>
    private static int LastStreamStart(byte[] bytes)
    {
        ReadOnlySpan<byte> marker = "BinaryFile"u8;
        int from = 0;
        // Starts at 1 because a prefix must precede the marker; a hit at offset 0 could not have
        // one.
        for (int i = 1; i + marker.Length <= bytes.Length; i++)
        {
            if (bytes[i] != marker[0] || !bytes.AsSpan(i, marker.Length).SequenceEqual(marker))
                continue;
            int prefix = i >= 5 && bytes.AsSpan(i - 5, 5).SequenceEqual("ACIS "u8) ? i - 5
                       : i >= 4 && bytes.AsSpan(i - 4, 4).SequenceEqual("ASM "u8) ? i - 4 : -1;
            // A prefix at offset 0 leaves from at 0, which GetBlob treats as keeping everything,
            // giving the same bytes.
            if (prefix > 0)
                from = prefix;
        }
        return from;
    }

    /// <param name="includeUninstantiatedBlocks">Also returns solids in block definitions no INSERT references, with
    /// an empty <see cref="DwgSolid.Path"/>. Their geometry exists, but where (if anywhere) it lands depends on layout,
    /// so they are flagged as not instantiated.</param>
    /// <param name="diagnostics">Filled with one line per skipped object; may be null.</param>
    public static List<DwgSolid> Extract(CadDocument doc, bool includeUninstantiatedBlocks = true,
        List<string>? diagnostics = null)
    {
        var result = new List<DwgSolid>();
        // Block names compare case-insensitively here, matching the cycle checks in Walk.
        var reached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        BlockRecord model = doc.ModelSpace;
        reached.Add(model.Name);

        // The walk fills reached, so it must run before the uninstantiated pass below reads it.
        Walk(doc, model, AffineTransform.Identity, new List<InsertStep>(), result, reached, diagnostics, 0);

        if (includeUninstantiatedBlocks)
            foreach (BlockRecord block in doc.BlockRecords)
            {
                // A block reached by any INSERT is skipped entirely, even if only some of its
                // paths were followed.
                if (reached.Contains(block.Name))
                    continue;
                foreach (ModelerGeometry solid in block.Entities.OfType<ModelerGeometry>())
                {
                    byte[]? blob = GetBlob(doc, solid);
                    if (blob is null)
                    {
                        diagnostics?.Add($"{solid.ObjectName} #{solid.Handle:X} in block '{block.Name}': no modeler data");
                        continue;
                    }
                    result.Add(Describe(doc, solid, block.Name, blob, Array.Empty<InsertStep>(),
                        AffineTransform.Identity, instantiated: false));
                }
            }
        return result;
    }

    private static DwgSolid Describe(CadDocument doc, ModelerGeometry e, string container, byte[] blob,
        IReadOnlyList<InsertStep> path, AffineTransform placement, bool instantiated,
        (byte R, byte G, byte B)? color = null)
    {
        // Anything not clearly SAB is still treated as binary unless it looks like SAT text, so
        // unknown data stays as raw bytes.
        bool isBinary = LooksLikeSab(blob) || !LooksLikeSatText(blob);
        return new DwgSolid
        {
            Handle = e.Handle,
            EntityType = e.ObjectName,
            Container = container,
            Blob = isBinary ? blob : Array.Empty<byte>(),
            TextContent = isBinary ? null : Encoding.Latin1.GetString(blob),
            IsBinaryData = isBinary,
            FormatVersion = e.ModelerFormatVersion,
            DwgVersion = doc.Header.Version.ToString(),
            Path = path,
            Placement = placement,
            IsInstantiated = instantiated,
            Color = color,
        };
    }

    private static bool LooksLikeSab(byte[] blob)
        => SabTokenReader.LooksLikeSab(blob);

    /// <remarks>The text flavour (SAT) starts with a handful of space-separated integers on one line before the first
    /// entity type name.</remarks>
    private static bool LooksLikeSatText(byte[] blob)
    {
        int i = 0;
        while (i < blob.Length && blob[i] is (byte)' ' or (byte)'\r' or (byte)'\n')
            i++;
        int start = i;
        while (i < blob.Length && blob[i] is >= (byte)'0' and <= (byte)'9')
            i++;
        // Needs at least one digit followed by a space; an empty or all-whitespace blob fails and
        // is taken as binary.
        return i > start && i < blob.Length && blob[i] == ' ';
    }

    /// <remarks>Recurses into each inserted block once per array cell; <paramref name="depth"/> bounds the chain, and
    /// INSERTs that refer back to a block on the current path are skipped.</remarks>
    private static void Walk(CadDocument doc, BlockRecord block, AffineTransform toWorld, List<InsertStep> path,
        List<DwgSolid> result, HashSet<string> reached, List<string>? diagnostics, int depth,
        List<Insert>? inserts = null)
    {
        // One list is shared down the recursion and kept parallel to path: each step pushes to
        // both and pops from both.
        inserts ??= new List<Insert>();
        foreach (Entity child in block.Entities)
        {
            switch (child)
            {
                case ModelerGeometry solid:
                    byte[]? blob = GetBlob(doc, solid);
                    if (blob is null)
                    {
                        diagnostics?.Add($"{solid.ObjectName} #{solid.Handle:X} in '{block.Name}': no modeler data");
                        continue;
                    }
                    // The path is copied because the list is changed after this solid is recorded.
                    result.Add(Describe(doc, solid, block.Name, blob, new List<InsertStep>(path), toWorld,
                        instantiated: true, ResolveColor(solid, inserts)));
                    continue;

                case Insert ins when ins.Block is not null:
                    if (depth >= MaxDepth)
                    {
                        diagnostics?.Add($"Insert #{ins.Handle:X}: nesting deeper than {MaxDepth}, skipped");
                        continue;
                    }
                    // Malformed files can form an INSERT cycle; check the whole ancestor chain, not only the blocks
                    // reached so far.
                    bool cyclic = path.Exists(s => string.Equals(s.BlockName, ins.Block.Name, StringComparison.OrdinalIgnoreCase));
                    // The chain check misses an INSERT into its own block at the top level, so the
                    // current block is compared too.
                    if (cyclic || string.Equals(ins.Block.Name, block.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        diagnostics?.Add($"Insert #{ins.Handle:X}: block '{ins.Block.Name}' references itself, skipped");
                        continue;
                    }
                    // Marked before recursing, so a block that only sits inside a skipped cycle
                    // still counts as reached.
                    reached.Add(ins.Block.Name);

                    // EXPLODE-style expansion per cell: base point subtracted, scale, offset, rotation, placement,
                    // object-coordinate-system normal.
                    if (!toWorld.IsSimilarity || !InsertTransform(ins).IsSimilarity)
                        diagnostics?.Add($"Insert #{ins.Handle:X} of '{ins.Block.Name}': non-uniform scale; analytic surfaces are only approximately transformable");
                    // A plain INSERT reports zero or one rows and columns; clamping to 1 makes it
                    // a single cell [0,0].
                    int rows = Math.Max(1, ins.RowCount);
                    int cols = Math.Max(1, ins.ColumnCount);
                    for (int r = 0; r < rows; r++)
                        for (int c = 0; c < cols; c++)
                        {
                            var step = new InsertStep
                            {
                                BlockName = ins.Block.Name,
                                InsertHandle = ins.Handle,
                                Row = r,
                                Column = c,
                                Transform = InsertTransform(ins, r, c),
                            };
                            path.Add(step);
                            inserts.Add(ins);
                            Walk(doc, ins.Block, AffineTransform.Compose(toWorld, step.Transform), path,
                                result, reached, diagnostics, depth + 1, inserts);
                            // Pops in reverse push order so the next cell starts from the same
                            // ancestor chain.
                            inserts.RemoveAt(inserts.Count - 1);
                            path.RemoveAt(path.Count - 1);
                        }
                    continue;
            }
        }
    }

    /// <summary>The object-to-world transform of one instance, the way AutoCAD's EXPLODE places it (in the
    /// <c>Unmatrix</c> order): base-point-relative scale, the array offset for instance (<paramref name="row"/>,
    /// <paramref name="column"/>), rotation, insertion point, and the object coordinate system from the normal.</summary>
    public static AffineTransform InsertTransform(Insert ins, int row = 0, int column = 0)
    {
        Vec3 basePoint = ToVec(ins.Block?.BlockEntity?.BasePoint ?? XYZ.Zero);
        // Each Compose puts the new transform outermost, so steps apply in the order written: base
        // point first, OCS last. For example, base (10,0,0), scale 2 and insert point (100,0,0)
        // map block point (10,0,0) to (100,0,0).
        AffineTransform t = AffineTransform.TranslationOf(-basePoint);
        t = AffineTransform.Compose(AffineTransform.Scaling(ins.XScale, ins.YScale, ins.ZScale), t);
        // Cell offsets are added after scaling, so spacing is in the rotated parent frame, not
        // scaled by XScale.
        if (row != 0 || column != 0)
            t = AffineTransform.Compose(
                AffineTransform.TranslationOf(new Vec3(column * ins.ColumnSpacing, row * ins.RowSpacing, 0)), t);
        t = AffineTransform.Compose(AffineTransform.RotationZ(ins.Rotation), t);
        t = AffineTransform.Compose(AffineTransform.TranslationOf(ToVec(ins.InsertPoint)), t);
        t = AffineTransform.Compose(ObjectCoordinateSystem(ToVec(ins.Normal)), t);
        return t;
    }

    /// <summary>The object coordinate system for an extrusion normal, by AutoCAD's arbitrary axis algorithm.
    /// A zero normal is taken as <c>(0,0,1)</c>.</summary>
    public static AffineTransform ObjectCoordinateSystem(Vec3 normal)
    {
        Vec3 ext = normal.Length == 0 ? Vec3.UnitZ : normal.Normalized();
        // The 1/64 threshold picks the world Y axis when the normal is nearly parallel to Z;
        // otherwise it uses Z, which avoids a near-zero cross product.
        Vec3 arbitrary = Math.Abs(ext.X) < 1.0 / 64 && Math.Abs(ext.Y) < 1.0 / 64
            ? Vec3.Cross(Vec3.UnitY, ext)
            : Vec3.Cross(Vec3.UnitZ, ext);
        Vec3 ax = arbitrary.Normalized();
        Vec3 ay = Vec3.Cross(ext, ax).Normalized();
        return AffineTransform.FromBasis(ax, ay, ext, Vec3.Zero);
    }

    /// <summary>The entity's own explicit color wins. <c>ByLayer</c> takes the color of the entity's layer.
    /// <c>ByBlock</c>, or a layer color that is itself <c>ByBlock</c>, defers to the enclosing INSERT on the
    /// drill-down path, innermost first, which resolves by the same rules.</summary>
    /// <returns>Null when no level of the chain imposed a color, or when a <c>ByLayer</c> entity has no layer.</returns>
    public static (byte R, byte G, byte B)? ResolveColor(Entity entity, IReadOnlyList<Insert> inserts)
    {
        // Index i starts past the end; each ByBlock level moves entity to the next enclosing
        // INSERT, innermost first, until i reaches 0.
        for (int i = inserts.Count; ; entity = inserts[--i])
        {
            Color color = entity.Color;
            if (color.IsByLayer)
            {
                Layer? layer = entity.Layer;
                // A ByLayer entity with no layer stops the chain at once, even if enclosing
                // INSERTs have colors.
                if (layer is null)
                    return null;
                color = layer.Color;
                // A layer color that is ByBlock falls through to the ByBlock test below and defers
                // upward.
                if (!color.IsByBlock)
                    return Rgb(color);
            }
            if (!color.IsByBlock)
                return Rgb(color);
            if (i == 0)
                return null;
        }
    }

    public static Vec3 ToVec(XYZ p) => new(p.X, p.Y, p.Z);

    internal static (byte R, byte G, byte B)? Rgb(Color c) => (c.R, c.G, c.B);
}
