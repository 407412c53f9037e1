// Stand-in for ACadSharp's CadDocument, ACadVersion and Color (the ACadSharp package is not served by the
// registry here); filled by the stand-in DwgReader from a drawing's DXF text form.
using ACadSharp.Header;
using ACadSharp.Tables;

namespace ACadSharp;

/// <summary>A read drawing: its header and its block records (model space among them).</summary>
public sealed class CadDocument
{
    public CadHeader Header { get; } = new();

    public List<BlockRecord> BlockRecords { get; } = new();

    public BlockRecord ModelSpace => Block(BlockRecord.ModelSpaceName);

    /// <summary>The block record of that name, added when the drawing has none yet.</summary>
    internal BlockRecord Block(string name)
    {
        BlockRecord? record = BlockRecords.Find(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
        if (record is null)
            BlockRecords.Add(record = new BlockRecord(name));
        return record;
    }
}

/// <summary>Drawing releases by their <c>$ACADVER</c> names, oldest first.</summary>
public enum ACadVersion
{
    Unknown,
    AC1009,
    AC1012,
    AC1014,
    AC1015,
    AC1018,
    AC1021,
    AC1024,
    AC1027,
    AC1032,
}

/// <summary>An entity or layer colour: ByBlock, ByLayer, a colour index (ACI) or a true colour.</summary>
public readonly struct Color
{
    // ACI 1..255 by the standard palette: 1..9 named, 10..249 24 hues x 5 shades x full/half
    // saturation, 250..255 greys.
    private static readonly byte[] Shades = [255, 204, 153, 127, 76];
    private static readonly byte[] Greys = [51, 91, 132, 173, 214, 255];
    private static readonly int[] Named = [0, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0];

    private readonly short _index;
    private readonly int _rgb;

    public static readonly Color ByLayer = new(256);

    /// <summary>An ACI colour: 0 ByBlock, 256 ByLayer, else the palette's entry.</summary>
    public Color(short index)
    {
        _index = index;
        _rgb = index is > 0 and < 256 ? Palette(index) : 0;
    }

    private Color(int rgb, bool _) { _index = -1; _rgb = rgb & 0xFFFFFF; }

    /// <summary>A true colour, 0xRRGGBB (DXF group 420).</summary>
    public static Color FromTrueColor(int rgb) => new(rgb, true);

    public bool IsByLayer => _index == 256;
    public bool IsByBlock => _index == 0;
    public byte R => (byte)(_rgb >> 16);
    public byte G => (byte)(_rgb >> 8);
    public byte B => (byte)_rgb;

    private static int Palette(int i)
    {
        if (i < 10) return Named[i];
        if (i >= 250) return Greys[i - 250] * 0x010101;
        int hue = (i - 10) / 10, k = (i - 10) % 10;
        double v = Shades[k / 2], lo = k % 2 == 1 ? Shades[k / 2] / 2 : 0;
        double h = hue * 15 / 60.0, f = h - Math.Floor(h);
        byte up = (byte)(lo + (v - lo) * f), down = (byte)(lo + (v - lo) * (1 - f)), max = (byte)v, min = (byte)lo;
        (byte r, byte g, byte b) = (int)h switch
        {
            0 => (max, up, min),
            1 => (down, max, min),
            2 => (min, max, up),
            3 => (min, down, max),
            4 => (up, min, max),
            _ => (max, min, down),
        };
        return r << 16 | g << 8 | b;
    }
}
