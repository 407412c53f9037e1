/*
 * Reads each record of a SabFile as a typed entity according to a FormatProfile. Subtype
 * definitions, diagnostics and geometry references are gathered in lists that this parser shares
 * with a GeometryParser. Parse keeps one slot per record, with null for end markers, so each
 * entity's position matches its record. Once all records are read, it resolves geometry forward
 * references, builds the document and only then links each entity. ParseRecord reads the fields
 * every record has and then chooses a layout by type name; the profile's flags decide which
 * optional fields each layout reads.
 */
using SabDecoder.Binary;
using SabDecoder.Model;
using SabDecoder.Records;
using SabDecoder.Schema;
using SabDecoder.Text;

namespace SabDecoder.Parsing;

/// <summary>
/// Turns every record of a file into its entity, then builds the document and links the entities.
/// A record that cannot be read is reported in the diagnostics and kept as an
/// <see cref="UnknownEntity"/>; decoding goes on with the next record.
/// </summary>
internal sealed class EntityParser
{
    private readonly SabFile _file;
    private readonly FormatProfile _profile;
    /// <summary>
    /// This list and _diagnostics are handed to the GeometryParser, so both parsers add to the same
    /// lists that end up in the document.
    /// </summary>
    private readonly List<SubtypeDefinition> _subtypes = [];
    private readonly List<string> _diagnostics = [];
    private readonly GeometryParser _geometry;

    public EntityParser(SabFile file, FormatProfile profile)
    {
        _file = file;
        _profile = profile;
        _geometry = new GeometryParser(_subtypes, _diagnostics);
    }

    public SabDocument Parse()
    {
        List<Entity> entities = new(_file.Records.Count);
        foreach (SabRecord record in _file.Records)
        {
            if (record.IsEndMarker)
            {
                // The null slot keeps list positions aligned with records; the e?. below skips it
                // when linking.
                entities.Add(null!);
                continue;
            }
            Entity entity;
            try
            {
                entity = ParseRecord(record);
            }
            catch (SabFormatException ex)
            {
                _diagnostics.Add(ex.Message);
                // The failed record's tokens still go to the geometry parser before the record is
                // replaced by an UnknownEntity.
                _geometry.RegisterRawBlocks(record.Tokens);
                entity = new UnknownEntity();
            }
            // Index and Record are set after the try, so an UnknownEntity created for a failed
            // record carries them too.
            entity.Index = record.Index;
            entity.Record = record;
            entities.Add(entity);
        }
        // Resolving only after every record is read lets geometry refer to records that come later
        // in the file.
        _geometry.ResolveForwardReferences();

        SabDocument doc = new(_file, _profile, entities, _subtypes, _geometry.References, _diagnostics);
        // Linking waits until the document holds every entity, so any record can be the target of
        // a link.
        foreach (Entity e in entities)
            e?.Link(doc);
        return doc;
    }

    private Entity ParseRecord(SabRecord record)
    {
        FieldCursor c = new(record, _profile);
        // The attribute pointer always comes first; the id follows only when the profile has one,
        // and is -1 otherwise.
        int attribute = c.ReadPointer();
        int id = _profile.HasEntityId ? c.ReadInt() : -1;
        string type = record.TypeName;

        // Arms are tried in order. "pcurve" has no dash, so it is listed by name rather than
        // matched by the "-curve" suffix. Any other type keeps only the common fields, and its
        // remaining fields end up in ExtraTokens.
        Entity entity = type switch
        {
            "asmheader" => new AsmHeaderEntity { AttributeIndex = attribute, Id = id, Version = c.ReadString() },
            "transform" => ReadTransform(c, attribute, id),
            _ when type.EndsWith("attrib", StringComparison.Ordinal) => new AttributeEntity
            {
                AttributeIndex = attribute, Id = id,
                NextIndex = c.ReadPointer(), PrevIndex = c.ReadPointer(), OwnerIndex = c.ReadPointer(),
                Data = _geometry.ReadRawFields(c),
            },
            "body" or "lump" or "shell" or "subshell" or "face" or "loop" or "coedge" or "tcoedge-coedge"
                or "edge" or "tedge-edge" or "vertex" or "tvertex-vertex" or "wire" or "point" or "pcurve"
                => ReadPatterned(c, type, attribute, id),
            _ when type.EndsWith("-surface", StringComparison.Ordinal) || type.EndsWith("-curve", StringComparison.Ordinal)
                => ReadPatterned(c, type, attribute, id),
            _ => new UnknownEntity { AttributeIndex = attribute, Id = id },
        };
        // Fields left after the type's layout are kept raw, and the cursor is then checked for the
        // record's end.
        entity.ExtraTokens = _geometry.ReadRawFields(c);
        c.ExpectRecordEnd();
        return entity;
    }

    private Entity ReadPatterned(FieldCursor c, string type, int attribute, int id)
    {
        // The pattern pointer sits before every patterned layout only when the profile has one;
        // otherwise -1 is stored and no field is read.
        int pattern = _profile.HasPatternPointer ? c.ReadPointer() : -1;
        switch (type)
        {
            case "body":
                return new Body
                {
                    AttributeIndex = attribute, Id = id, PatternIndex = pattern,
                    LumpIndex = c.ReadPointer(), WireIndex = c.ReadPointer(), TransformIndex = c.ReadPointer(),
                };
            case "lump":
                return new Lump
                {
                    AttributeIndex = attribute, Id = id, PatternIndex = pattern,
                    NextIndex = c.ReadPointer(), ShellIndex = c.ReadPointer(), BodyIndex = c.ReadPointer(),
                };
            case "shell":
                return new Shell
                {
                    AttributeIndex = attribute, Id = id, PatternIndex = pattern,
                    NextIndex = c.ReadPointer(), SubshellIndex = c.ReadPointer(), FaceIndex = c.ReadPointer(),
                    WireIndex = c.ReadPointer(), LumpIndex = c.ReadPointer(),
                };
            case "subshell":
                return new Subshell { AttributeIndex = attribute, Id = id, PatternIndex = pattern };
            case "face":
            {
                int next = c.ReadPointer(), loop = c.ReadPointer(), shell = c.ReadPointer(),
                    subshell = c.ReadPointer(), surface = c.ReadPointer();
                // ReadLogical takes the false word first: "reversed" gives true and "forward"
                // gives false.
                bool reversed = c.ReadLogical("forward", "reversed");
                bool doubleSided = c.ReadLogical("single", "double");
                return new Face
                {
                    AttributeIndex = attribute, Id = id, PatternIndex = pattern,
                    NextIndex = next, LoopIndex = loop, ShellIndex = shell, SubshellIndex = subshell,
                    SurfaceIndex = surface, Reversed = reversed, DoubleSided = doubleSided,
                    ContainmentIn = doubleSided ? c.ReadLogical("out", "in") : null,
                };
            }
            case "loop":
                return new Loop
                {
                    AttributeIndex = attribute, Id = id, PatternIndex = pattern,
                    NextIndex = c.ReadPointer(), CoedgeIndex = c.ReadPointer(), FaceIndex = c.ReadPointer(),
                };
            case "coedge":
            case "tcoedge-coedge":
            {
                int next = c.ReadPointer(), prev = c.ReadPointer(), partner = c.ReadPointer(), edge = c.ReadPointer();
                bool reversed = c.ReadLogical("forward", "reversed");
                int loop = c.ReadPointer();
                // The extra int sits between the loop and pcurve pointers only for profiles that
                // have it; otherwise 0 is stored.
                int extra = _profile.CoedgeAndVertexHaveInt ? c.ReadInt() : 0;
                int pcurve = c.ReadPointer();
                // Object initializers run left to right, so a tcoedge's curve pointer and its two
                // parameters are read after the pcurve pointer, in that order.
                return type == "coedge"
                    ? new Coedge
                    {
                        AttributeIndex = attribute, Id = id, PatternIndex = pattern,
                        NextIndex = next, PrevIndex = prev, PartnerIndex = partner, EdgeIndex = edge,
                        Reversed = reversed, LoopIndex = loop, ExtraInt = extra, PCurveIndex = pcurve,
                    }
                    : new TCoedge
                    {
                        AttributeIndex = attribute, Id = id, PatternIndex = pattern,
                        NextIndex = next, PrevIndex = prev, PartnerIndex = partner, EdgeIndex = edge,
                        Reversed = reversed, LoopIndex = loop, ExtraInt = extra, PCurveIndex = pcurve,
                        CurvePointerIndex = c.ReadPointer(), StartParam = c.ReadDouble(), EndParam = c.ReadDouble(),
                    };
            }
            case "edge":
            case "tedge-edge":
            {
                // Without edge parameters, each vertex pointer is followed directly by the next
                // field, the parameters are stored as 0 and the convexity as "unknown".
                bool withParameters = _profile.EdgeHasParameters;
                int start = c.ReadPointer();
                double startParam = withParameters ? c.ReadDouble() : 0;
                int end = c.ReadPointer();
                double endParam = withParameters ? c.ReadDouble() : 0;
                int coedge = c.ReadPointer(), curve = c.ReadPointer();
                bool reversed = c.ReadLogical("forward", "reversed");
                string convexity = withParameters ? c.ReadString() : "unknown";
                return type == "edge"
                    ? new Edge
                    {
                        AttributeIndex = attribute, Id = id, PatternIndex = pattern,
                        StartVertexIndex = start, StartParam = startParam, EndVertexIndex = end, EndParam = endParam,
                        CoedgeIndex = coedge, CurveIndex = curve, Reversed = reversed, Convexity = convexity,
                    }
                    : new TEdge
                    {
                        AttributeIndex = attribute, Id = id, PatternIndex = pattern,
                        StartVertexIndex = start, StartParam = startParam, EndVertexIndex = end, EndParam = endParam,
                        CoedgeIndex = coedge, CurveIndex = curve, Reversed = reversed, Convexity = convexity,
                        Tolerance = c.ReadDouble(),
                    };
            }
            case "vertex":
            case "tvertex-vertex":
            {
                int edge = c.ReadPointer();
                int extra = _profile.CoedgeAndVertexHaveInt ? c.ReadInt() : 0;
                int point = c.ReadPointer();
                return type == "vertex"
                    ? new Vertex
                    {
                        AttributeIndex = attribute, Id = id, PatternIndex = pattern,
                        EdgeIndex = edge, ExtraInt = extra, PointIndex = point,
                    }
                    : new TVertex
                    {
                        AttributeIndex = attribute, Id = id, PatternIndex = pattern,
                        EdgeIndex = edge, ExtraInt = extra, PointIndex = point,
                        StoredTolerance1 = c.ReadDouble(),
                    };
            }
            case "wire":
                return new Wire
                {
                    AttributeIndex = attribute, Id = id, PatternIndex = pattern,
                    NextIndex = c.ReadPointer(), CoedgeIndex = c.ReadPointer(), OwnerIndex = c.ReadPointer(),
                };
            case "point":
                return new PointEntity
                {
                    AttributeIndex = attribute, Id = id, PatternIndex = pattern, Position = c.ReadPosition(),
                };
            case "pcurve":
                return new CurveEntity
                {
                    AttributeIndex = attribute, Id = id, PatternIndex = pattern,
                    Geometry = _geometry.ReadCurveFields(c, "pcurve"),
                };
            default:
            {
                // "<kind>-surface" or "<kind>-curve": the geometry follows in the kind's layout.
                int dash = type.LastIndexOf('-');
                string kind = type[..dash];
                return type.EndsWith("-surface", StringComparison.Ordinal)
                    ? new SurfaceEntity
                    {
                        AttributeIndex = attribute, Id = id, PatternIndex = pattern,
                        Geometry = _geometry.ReadSurfaceFields(c, kind),
                    }
                    : new CurveEntity
                    {
                        AttributeIndex = attribute, Id = id, PatternIndex = pattern,
                        Geometry = _geometry.ReadCurveFields(c, kind),
                    };
            }
        }
    }

    /// <summary>
    /// A transform is three rows, the translation, the scale and three flags. Binary files hold the
    /// same fields as one string of SAT text, which is read the same way.
    /// </summary>
    private TransformEntity ReadTransform(FieldCursor c, int attribute, int id)
    {
        FieldCursor f = c;
        // A string token in place of the first row means the fields are held as SAT text.
        if (c.Peek().Kind is TokenKind.String or TokenKind.LiteralString)
        {
            // Wrapping the text as "transform … #" lets the SAT tokenizer read it as one whole
            // record; a null result throws an error for this record.
            List<SabToken> tokens = new SatTextTokenizer("transform " + c.ReadString() + " #").ReadRecordTokens(out _)
                ?? throw c.Error("Empty transform text");
            // The new cursor keeps this record's index while reading the text's tokens with the
            // same profile.
            f = new FieldCursor(new SabRecord(c.Record!.Index, tokens), _profile);
        }
        return new TransformEntity
        {
            AttributeIndex = attribute,
            Id = id,
            Transform = new AffineTransform
            {
                Row0 = f.ReadVector(), Row1 = f.ReadVector(), Row2 = f.ReadVector(),
                Translation = f.ReadPosition(), Scale = f.ReadDouble(),
                HasRotation = f.ReadLogical("no_rotate", "rotate"),
                HasReflection = f.ReadLogical("no_reflect", "reflect"),
                HasShear = f.ReadLogical("no_shear", "shear"),
            },
        };
    }
}
