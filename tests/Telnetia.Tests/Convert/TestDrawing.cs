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

    /// <summary>SAT text (version 700) of an axis-aligned box from the origin to (s, s, s): 6 planar faces,
    /// 12 straight edges, 8 vertices.</summary>
    public static string BoxSat(double s)
    {
        const int Faces = 3, Loops = 9, Surfaces = 15, Coedges = 21, Edges = 45, Vertices = 57, Curves = 65, Points = 77;
        var inv = CultureInfo.InvariantCulture;
        string P(double[] v) => string.Join(' ', v.Select(d => d.ToString("R", inv)));
        double[] Corner(int v) => [(v & 1) * s, (v >> 1 & 1) * s, (v >> 2 & 1) * s];

        var faces = new List<string>(); var loops = new List<string>(); var surfaces = new List<string>();
        var coedges = new List<string>(); var edgeOf = new Dictionary<(int, int), int>();
        var edgeEnds = new List<(int Start, int End, int Coedge)>();
        var partner = new Dictionary<int, int>();
        var cornerLists = new List<int[]>();
        for (int f = 0; f < 6; f++)
        {
            int a = f / 2, side = f % 2, ua = (a + 1) % 3, wa = (a + 2) % 3;
            int V(int cu, int cw) => side << a | cu << ua | cw << wa;
            int[] corners = [V(0, 0), V(1, 0), V(1, 1), V(0, 1)];
            if (side == 0) Array.Reverse(corners);
            cornerLists.Add(corners);
            for (int k = 0; k < 4; k++)
            {
                int from = corners[k], to = corners[(k + 1) % 4], c = Coedges + 4 * f + k;
                var key = (Math.Min(from, to), Math.Max(from, to));
                if (edgeOf.TryGetValue(key, out int e)) { partner[c] = edgeEnds[e].Coedge; partner[edgeEnds[e].Coedge] = c; }
                else { edgeOf[key] = edgeEnds.Count; edgeEnds.Add((from, to, c)); }
            }
        }
        for (int f = 0; f < 6; f++)
        {
            int a = f / 2, side = f % 2;
            double[] normal = [0, 0, 0], udir = [0, 0, 0];
            normal[a] = side == 0 ? -1 : 1;
            udir[(a + 1) % 3] = 1;
            faces.Add($"face $-1 -1 $-1 ${(f < 5 ? Faces + f + 1 : -1)} ${Loops + f} $2 $-1 ${Surfaces + f} forward single #");
            loops.Add($"loop $-1 -1 $-1 $-1 ${Coedges + 4 * f} ${Faces + f} #");
            surfaces.Add($"plane-surface $-1 -1 $-1 {P(Corner(cornerLists[f][0]))} {P(normal)} {P(udir)} forward_v I I I I #");
            for (int k = 0; k < 4; k++)
            {
                int c = Coedges + 4 * f + k, from = cornerLists[f][k], to = cornerLists[f][(k + 1) % 4];
                int e = edgeOf[(Math.Min(from, to), Math.Max(from, to))];
                string sense = edgeEnds[e].Start == from ? "forward" : "reversed";
                coedges.Add($"coedge $-1 -1 $-1 ${Coedges + 4 * f + (k + 1) % 4} ${Coedges + 4 * f + (k + 3) % 4} ${partner[c]} ${Edges + e} {sense} ${Loops + f} $-1 #");
            }
        }
        var edges = edgeEnds.Select((x, e) => $"edge $-1 -1 $-1 ${Vertices + x.Start} 0 ${Vertices + x.End} {s.ToString("R", inv)} ${x.Coedge} ${Curves + e} forward @7 unknown #");
        var vertices = Enumerable.Range(0, 8).Select(v => $"vertex $-1 -1 $-1 ${Edges + edgeEnds.FindIndex(x => x.Start == v || x.End == v)} ${Points + v} #");
        var curves = edgeEnds.Select(x => $"straight-curve $-1 -1 $-1 {P(Corner(x.Start))} {P(Corner(x.End).Zip(Corner(x.Start), (p, q) => (p - q) / s).ToArray())} I I #");
        var points = Enumerable.Range(0, 8).Select(v => $"point $-1 -1 $-1 {P(Corner(v))} #");
        return string.Join('\n', [
            "700 0 1 0 ", "@8 Telnetia @12 ACIS 32.0 NT @24 Mon Dec 14 12:00:00 2026 ", "1 9.9999999999999995e-007 1e-010 ",
            "body $-1 -1 $-1 $1 $-1 $-1 #", "lump $-1 -1 $-1 $-1 $2 $0 #", "shell $-1 -1 $-1 $-1 $-1 $3 $-1 $1 #",
            .. faces, .. loops, .. surfaces, .. coedges, .. edges, .. vertices, .. curves, .. points, "End-of-ACIS-data "]) + "\n";
    }
}
