using System.Globalization;
using System.Text;

namespace Telnetia.Tests.Convert;

/// <summary>Writes a small drawing in the DXF text form: layers, blocks, 3DSOLIDs holding a box and INSERTs.</summary>
internal sealed class TestDrawing
{
    private readonly StringBuilder _layers = new(), _blocks = new(), _entities = new();
    private int _handle = 0x100;

    public string Version { get; init; } = "AC1024";
    public int InsUnits { get; init; } = 4;

    public TestDrawing Layer(string name, int color)
    {
        _layers.Append(Pairs(0, "LAYER", 2, name, 70, 0, 62, color));
        return this;
    }

    public TestDrawing Block(string name, (double X, double Y, double Z) basePoint, params string[] entities)
    {
        _blocks.Append(Pairs(0, "BLOCK", 5, Handle(), 8, "0", 2, name, 70, 0, 10, basePoint.X, 20, basePoint.Y, 30, basePoint.Z));
        foreach (string e in entities) _blocks.Append(e);
        _blocks.Append(Pairs(0, "ENDBLK", 5, Handle()));
        return this;
    }

    public TestDrawing Model(params string[] entities)
    {
        foreach (string e in entities) _entities.Append(e);
        return this;
    }

    /// <summary>A 3DSOLID holding a box of the given size with a corner at the origin; colour 256 = ByLayer, 0 = ByBlock.</summary>
    public string Solid(int color = 256, string layer = "0", double size = 10)
    {
        var sb = new StringBuilder(Pairs(0, "3DSOLID", 5, Handle(), 8, layer, 62, color, 100, "AcDbModelerGeometry", 70, 1));
        foreach (string line in BoxSat(size).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            sb.Append(Pairs(1, Encode(line)));
        return sb.ToString();
    }

    public string Insert(string block, int color = 256, double x = 0, double y = 0, double rotation = 0,
        int columns = 1, int rows = 1, double columnSpacing = 0, double rowSpacing = 0)
        => Pairs(0, "INSERT", 5, Handle(), 8, "0", 62, color, 2, block, 10, x, 20, y, 30, 0, 50, rotation,
            70, columns, 71, rows, 44, columnSpacing, 45, rowSpacing);

    public string Write(string path)
    {
        var sb = new StringBuilder();
        sb.Append(Pairs(0, "SECTION", 2, "HEADER", 9, "$ACADVER", 1, Version, 9, "$INSUNITS", 70, InsUnits, 9, "$MEASUREMENT", 70, 1, 0, "ENDSEC"));
        sb.Append(Pairs(0, "SECTION", 2, "TABLES", 0, "TABLE", 2, "LAYER")).Append(Pairs(0, "LAYER", 2, "0", 70, 0, 62, 7)).Append(_layers);
        sb.Append(Pairs(0, "ENDTAB", 0, "ENDSEC"));
        sb.Append(Pairs(0, "SECTION", 2, "BLOCKS")).Append(_blocks).Append(Pairs(0, "ENDSEC"));
        sb.Append(Pairs(0, "SECTION", 2, "ENTITIES")).Append(_entities).Append(Pairs(0, "ENDSEC", 0, "EOF"));
        File.WriteAllText(path, sb.ToString(), Encoding.Latin1);
        return path;
    }

    private string Handle() => (_handle++).ToString("X");

    private static string Pairs(params object[] codeValues)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < codeValues.Length; i += 2)
            sb.Append(CultureInfo.InvariantCulture, $"{codeValues[i],3}\n{System.Convert.ToString(codeValues[i + 1], CultureInfo.InvariantCulture)}\n");
        return sb.ToString();
    }

    /// <summary>DXF's form of ACIS text: every character c but the space as 159 - c, and ^ written "^ ".</summary>
    private static string Encode(string line)
        => string.Concat(line.Select(c => c == ' ' ? " " : (char)(159 - c) == '^' ? "^ " : ((char)(159 - c)).ToString()));

    /// <summary>SAT text of an axis-aligned box from the origin to (s, s, s): 6 planar faces, 12 straight edges,
    /// 8 vertices (corner v at bit 0 = x, bit 1 = y, bit 2 = z).</summary>
    public static string BoxSat(double s) => Geometry.SatText.Planar(
        Enumerable.Range(0, 8).Select(v => ((v & 1) * s, (v >> 1 & 1) * s, (v >> 2 & 1) * s)).ToArray(),
        [[0, 2, 3, 1]], [[4, 5, 7, 6]], [[0, 1, 5, 4]], [[2, 6, 7, 3]], [[0, 4, 6, 2]], [[1, 3, 7, 5]]);
}
