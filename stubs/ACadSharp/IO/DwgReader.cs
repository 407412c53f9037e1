// Stand-in for ACadSharp's DwgReader (the ACadSharp package is not served by the registry here, and no served
// package reads DWG): it reads the drawing's DXF text form, only as far as the converter looks, and refuses a
// binary DWG.
using System.Globalization;
using System.Text;
using ACadSharp.Classes;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;

namespace ACadSharp.IO;

public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

/// <summary>A note from the reader about something it passed over.</summary>
public sealed class NotificationEventArgs(string message) : EventArgs
{
    public string Message { get; } = message;
}

/// <summary>Reads a drawing into a <see cref="CadDocument"/>.</summary>
public sealed class DwgReader
{
    private readonly CadDocument _doc = new();
    private readonly NotificationEventHandler? _notify;
    private readonly Dictionary<string, Layer> _layers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DxfClass> _classes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<ulong, byte[]> _acdsData = new();
    private readonly List<(Insert Insert, string Block)> _inserts = new();

    private DwgReader(NotificationEventHandler? notify) => _notify = notify;

    /// <summary>Reads the drawing at <paramref name="filename"/>: the DXF text form of the drawing database.</summary>
    /// <exception cref="NotSupportedException">The file is a binary DWG.</exception>
    /// <exception cref="InvalidDataException">The file is not a drawing.</exception>
    public static CadDocument Read(string filename, NotificationEventHandler? notification = null)
    {
        byte[] bytes = File.ReadAllBytes(filename);
        string name = Path.GetFileName(filename);
        // A binary DWG starts with its release, e.g. "AC1032".
        if (bytes.Length >= 6 && bytes.AsSpan(0, 4).SequenceEqual("AC10"u8))
            throw new NotSupportedException($"{name} is a binary DWG ({Encoding.ASCII.GetString(bytes, 0, 6)}); this build reads only drawings saved in the DXF text form");
        List<Record> records = Records(Encoding.Latin1.GetString(bytes), name);
        var reader = new DwgReader(notification);
        reader.Load(records);
        return reader._doc;
    }

    /// <summary>The group-code/value pairs, cut into records at each code 0.</summary>
    private static List<Record> Records(string text, string name)
    {
        string[] lines = text.Split('\n');
        var records = new List<Record>();
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            if (!int.TryParse(lines[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                throw new InvalidDataException($"{name} is not a drawing: line {i + 1} is not a DXF group code");
            string value = lines[i + 1].TrimEnd('\r');
            if (code == 0)
                records.Add(new Record(value));
            else if (records.Count > 0)
                records[^1].Pairs.Add((code, value));
        }
        if (records.Count == 0 || records[0].Type != "SECTION")
            throw new InvalidDataException($"{name} is not a drawing: it does not start with a DXF section");
        return records;
    }

    private void Load(List<Record> records)
    {
        string section = "";
        BlockRecord? block = null;
        foreach (Record r in records)
        {
            switch (r.Type)
            {
                case "SECTION":
                    section = r.Text(2) ?? "";
                    if (section == "HEADER")
                        ReadHeader(r);
                    continue;
                case "ENDSEC" or "EOF" or "TABLE" or "ENDTAB":
                    continue;
            }
            switch (section)
            {
                case "CLASSES" when r.Type == "CLASS":
                    _classes[r.Text(1) ?? ""] = new DxfClass { CppClassName = r.Text(2) ?? "" };
                    break;
                case "TABLES" when r.Type == "LAYER":
                    _layers[r.Text(2) ?? ""] = new Layer { Color = ReadColor(r, 7) };
                    break;
                case "TABLES" when r.Type == "BLOCK_RECORD":
                    _doc.Block(r.Text(2) ?? "");
                    break;
                case "BLOCKS" when r.Type == "BLOCK":
                    block = _doc.Block(r.Text(2) ?? "");
                    block.BlockEntity = new Blocks.Block { BasePoint = r.Point(10) };
                    break;
                case "BLOCKS" when r.Type == "ENDBLK":
                    block = null;
                    break;
                case "BLOCKS" when block is not null:
                    block.Entities.Add(ReadEntity(r));
                    break;
                case "ENTITIES":
                    // Group 67 = 1 puts an entity in paper space.
                    _doc.Block(r.Int(67, 0) == 1 ? "*Paper_Space" : BlockRecord.ModelSpaceName).Entities.Add(ReadEntity(r));
                    break;
                case "ACDSDATA" when r.Type == "ACDSRECORD":
                    ReadAcdsRecord(r);
                    break;
            }
        }

        foreach ((Insert insert, string name) in _inserts)
        {
            insert.Block = _doc.BlockRecords.Find(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
            if (insert.Block is null)
                _notify?.Invoke(this, new NotificationEventArgs($"Insert #{insert.Handle:X}: block '{name}' not found"));
        }
        // From R2013 on the ACIS data is SAB, kept in the ACDSDATA record that names the entity.
        if (_doc.Header.Version >= ACadVersion.AC1027)
            foreach (ModelerGeometry solid in _doc.BlockRecords.SelectMany(b => b.Entities).OfType<ModelerGeometry>())
                if (solid.ProprietaryData.Length == 0 && _acdsData.TryGetValue(solid.Handle, out byte[]? data))
                    solid.ProprietaryData = new StringBuilder(Encoding.Latin1.GetString(data));
    }

    private void ReadHeader(Record r)
    {
        for (int i = 0; i + 1 < r.Pairs.Count; i++)
        {
            if (r.Pairs[i].Code != 9)
                continue;
            string value = r.Pairs[i + 1].Value.Trim();
            switch (r.Pairs[i].Value)
            {
                case "$ACADVER":
                    _doc.Header.Version = Enum.TryParse(value, out ACadVersion v) ? v : ACadVersion.Unknown;
                    break;
                case "$INSUNITS":
                    _doc.Header.InsUnits = (UnitsType)short.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case "$MEASUREMENT":
                    _doc.Header.MeasurementUnits = (Header.MeasurementUnits)short.Parse(value, CultureInfo.InvariantCulture);
                    break;
            }
        }
    }

    private Entity ReadEntity(Record r)
    {
        Entity e;
        switch (r.Type)
        {
            case "3DSOLID" or "BODY" or "REGION":
                e = new ModelerGeometry(r.Type) { ModelerFormatVersion = (short)r.Int(70, 1), ProprietaryData = AcisText(r) };
                break;
            case "INSERT":
                var insert = new Insert
                {
                    InsertPoint = r.Point(10),
                    XScale = r.Double(41, 1),
                    YScale = r.Double(42, 1),
                    ZScale = r.Double(43, 1),
                    Rotation = r.Double(50, 0) * Math.PI / 180,
                    ColumnCount = r.Int(70, 1),
                    RowCount = r.Int(71, 1),
                    ColumnSpacing = r.Double(44, 0),
                    RowSpacing = r.Double(45, 0),
                    Normal = new XYZ(r.Double(210, 0), r.Double(220, 0), r.Double(230, 1)),
                };
                _inserts.Add((insert, r.Text(2) ?? ""));
                e = insert;
                break;
            default:
                e = new UnknownEntity(r.Type) { DxfClass = _classes.GetValueOrDefault(r.Type) };
                break;
        }
        e.Handle = Handle(r.Text(5));
        e.Layer = _layers.GetValueOrDefault(r.Text(8) ?? "0");
        e.Color = ReadColor(r, 256);
        return e;
    }

    /// <summary>Group 420 (true colour) wins over group 62 (ACI; negative on a layer that is off).</summary>
    private static Color ReadColor(Record r, int byDefault)
        => r.Text(420) is { } rgb
            ? Color.FromTrueColor(int.Parse(rgb, CultureInfo.InvariantCulture))
            : new Color((short)Math.Abs(r.Int(62, byDefault)));

    /// <summary>The SAT text of groups 1 (a line) and 3 (the line continued), decoded.</summary>
    private static StringBuilder AcisText(Record r)
    {
        var text = new StringBuilder();
        foreach ((int code, string value) in r.Pairs)
        {
            if (code is not (1 or 3))
                continue;
            if (code == 1 && text.Length > 0)
                text.Append('\n');
            // DXF writes control characters as ^ and the character + 64, and ^ itself as "^ ";
            // beneath that, ACIS data has every character c but the space stored as 159 - c.
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '^' && i + 1 < value.Length)
                    c = value[++i] == ' ' ? '^' : (char)(value[i] - 64);
                text.Append(c == ' ' ? ' ' : (char)(159 - c));
            }
        }
        return text;
    }

    /// <summary>An ACDSDATA record: the entity it belongs to (group 320) and its binary data (groups 310, 94 bytes).</summary>
    private void ReadAcdsRecord(Record r)
    {
        if (r.Text(320) is not { } handle)
            return;
        var data = new List<byte>();
        foreach ((int code, string value) in r.Pairs)
            if (code == 310)
                data.AddRange(Convert.FromHexString(value.Trim()));
        int size = r.Int(94, data.Count);
        if (data.Count > 0)
            _acdsData[Handle(handle)] = data.Take(size).ToArray();
    }

    private static ulong Handle(string? hex)
        => hex is null ? 0 : ulong.Parse(hex.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    /// <summary>One entry of a section: the code 0 value and the pairs up to the next code 0.</summary>
    private sealed class Record(string type)
    {
        public string Type { get; } = type.Trim();
        public List<(int Code, string Value)> Pairs { get; } = new();

        public string? Text(int code) => Pairs.FindIndex(p => p.Code == code) is var i and >= 0 ? Pairs[i].Value : null;

        public double Double(int code, double byDefault)
            => Text(code) is { } s ? double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture) : byDefault;

        public int Int(int code, int byDefault)
            => Text(code) is { } s ? int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture) : byDefault;

        public XYZ Point(int code) => new(Double(code, 0), Double(code + 10, 0), Double(code + 20, 0));
    }
}
