/*
 * Decodes inline geometry from a token cursor into model objects: a kind word picks the surface or
 * curve layout, and spline, intersection and parameter curves each carry a numbered subtype block.
 * Every subtype block goes through ReadSubtype. It files each definition into the shared table
 * indexed by stream number and answers { ref n } blocks from that table. For a number not yet
 * defined it reserves a placeholder, and it records every reference it meets. Once everything is
 * read, ResolveForwardReferences marks the references whose slots now hold a matching definition
 * and reports the rest into the shared diagnostics list. Unrecognised kinds and trailing fields
 * are kept as raw tokens, but nested known blocks inside them are still interpreted so their slots
 * get filled.
 */
using SabDecoder.Binary;
using SabDecoder.Model;
using SabDecoder.Schema;

namespace SabDecoder.Parsing;

/// <summary>
/// Reads inline surface and curve geometry -- planes, cones, spheres, tori,
/// splines, straights, ellipses, intersection and parameter curves -- together
/// with the subtype blocks (spline surfaces, intersection curves and parameter
/// curves) that they carry.
///
/// A subtype block opens with its stream number and a type name followed by
/// its body, or is written again later as a bare { ref n } block.
/// </summary>
internal sealed class GeometryParser
{
    /// <summary>
    /// Every subtype reference encountered while reading, in encounter order.
    /// Forward references are resolved once the whole file has been read --
    /// see <see cref="ResolveForwardReferences"/>.
    /// </summary>
    public List<SubtypeReference> References { get; } = new();

    /// <summary>
    /// Position in this list is the stream number of a subtype block. Numbers not yet seen are
    /// padded with UnknownDefinition entries of kind "?". An entry may later be renamed, replaced
    /// by a definition, or turned into a placeholder.
    /// </summary>
    private readonly List<SubtypeDefinition> _subtypes;
    /// <summary>
    /// Problems that do not stop parsing are appended here: uninterpreted kinds, mismatched
    /// references and unanswered references. Format errors that make the rest of a record
    /// unreadable are thrown through c.Error instead.
    /// </summary>
    private readonly List<string> _diagnostics;

    /// <summary>
    /// Both lists are kept by reference, not copied, so growth and replacements made here are
    /// visible to the caller and to anything else sharing the same lists.
    /// </summary>
    public GeometryParser(List<SubtypeDefinition> subtypes, List<string> diagnostics)
    {
        _subtypes = subtypes;
        _diagnostics = diagnostics;
    }

    // ------------------------------------------------------------------ inline surfaces and curves

    /// <summary>Reads a surface kind name and the fields that follow it.</summary>
    public Surface ReadInlineSurface(FieldCursor c)
    {
        // The kind word comes first in the stream, so it is taken off the cursor before the
        // kind-specific fields are dispatched.
        var kind = c.ReadIdentifier();
        return ReadSurfaceFields(c, kind);
    }

    /// <summary>
    /// Reads the fields for a kind word that is already consumed, in the exact order they are
    /// written. A change to any order here shifts every later field of the record. It is public so
    /// a caller that read the kind itself can continue from that point.
    /// </summary>
    public Surface ReadSurfaceFields(FieldCursor c, string kind)
    {
        switch (kind)
        {
            // This kind carries no fields, so nothing more is read.
            case "null_surface":
                return new NullSurface();

            case "plane":
            {
                var root = c.ReadPosition();
                var normal = c.ReadVector();
                var uDirection = c.ReadVector();
                // ReadLogical is given the two words this flag can be written as, and its result
                // is stored as ReverseV.
                var reverseV = c.ReadLogical("forward_v", "reverse_v");
                var uRange = c.ReadInterval();
                var vRange = c.ReadInterval();
                return new PlaneSurface
                {
                    Root = root,
                    Normal = normal,
                    UDirection = uDirection,
                    ReverseV = reverseV,
                    URange = uRange,
                    VRange = vRange,
                };
            }

            case "cone":
            {
                var center = c.ReadPosition();
                var axis = c.ReadVector();
                var majorAxis = c.ReadVector();
                // After the ratio and the ellipse range, the sine and the cosine of the angle are
                // read as two separate stored doubles. Neither is derived from the other.
                var ratio = c.ReadDouble();
                var ellipseRange = c.ReadInterval();
                var sinAngle = c.ReadDouble();
                var cosAngle = c.ReadDouble();
                var uParamScale = c.ReadDouble();
                var reverseU = c.ReadLogical("forward", "reversed");
                var uRange = c.ReadInterval();
                var vRange = c.ReadInterval();
                return new ConeSurface
                {
                    Center = center,
                    Axis = axis,
                    MajorAxis = majorAxis,
                    Ratio = ratio,
                    EllipseRange = ellipseRange,
                    SinAngle = sinAngle,
                    CosAngle = cosAngle,
                    UParamScale = uParamScale,
                    ReverseU = reverseU,
                    URange = uRange,
                    VRange = vRange,
                };
            }

            case "sphere":
            {
                var center = c.ReadPosition();
                var radius = c.ReadDouble();
                var uvOriginDirection = c.ReadVector();
                var poleDirection = c.ReadVector();
                var reverseV = c.ReadLogical("forward_v", "reverse_v");
                var uRange = c.ReadInterval();
                var vRange = c.ReadInterval();
                return new SphereSurface
                {
                    Center = center,
                    Radius = radius,
                    UVOriginDirection = uvOriginDirection,
                    PoleDirection = poleDirection,
                    ReverseV = reverseV,
                    URange = uRange,
                    VRange = vRange,
                };
            }

            case "torus":
            {
                var center = c.ReadPosition();
                var normal = c.ReadVector();
                var majorRadius = c.ReadDouble();
                var minorRadius = c.ReadDouble();
                var uvOriginDirection = c.ReadVector();
                var reverseV = c.ReadLogical("forward_v", "reverse_v");
                var uRange = c.ReadInterval();
                var vRange = c.ReadInterval();
                return new TorusSurface
                {
                    Center = center,
                    Normal = normal,
                    MajorRadius = majorRadius,
                    MinorRadius = minorRadius,
                    UVOriginDirection = uvOriginDirection,
                    ReverseV = reverseV,
                    URange = uRange,
                    VRange = vRange,
                };
            }

            case "spline":
            {
                // The reversal flag comes before the subtype block. The block may be a full
                // definition or a { ref n }, so Definition can be an object shared with other
                // surfaces or a placeholder that is completed later.
                var reversed = c.ReadLogical("forward", "reversed");
                var definition = ReadSplineSurfaceDefinition(c);
                var uRange = c.ReadInterval();
                var vRange = c.ReadInterval();
                return new SplineSurface
                {
                    Reversed = reversed,
                    Definition = definition,
                    URange = uRange,
                    VRange = vRange,
                };
            }

            default:
                // c.Error builds the exception that is thrown here. An unknown kind ends the
                // reading of the record, because the length of its fields cannot be known.
                throw c.Error($"Unknown surface kind '{kind}'");
        }
    }

    /// <summary>Reads a curve kind name and the fields that follow it.</summary>
    public Curve ReadInlineCurve(FieldCursor c)
    {
        var kind = c.ReadIdentifier();
        return ReadCurveFields(c, kind);
    }

    /// <summary>
    /// This is the curve counterpart of ReadSurfaceFields: the kind is already consumed, and each
    /// case reads its fields in stream order.
    /// </summary>
    public Curve ReadCurveFields(FieldCursor c, string kind)
    {
        switch (kind)
        {
            // A null curve carries no fields.
            case "null_curve":
                return new NullCurve();

            case "straight":
            {
                var root = c.ReadPosition();
                var direction = c.ReadVector();
                var paramRange = c.ReadInterval();
                return new StraightCurve
                {
                    Root = root,
                    Direction = direction,
                    ParamRange = paramRange,
                };
            }

            case "ellipse":
            {
                var center = c.ReadPosition();
                var normal = c.ReadVector();
                var majorAxis = c.ReadVector();
                var ratio = c.ReadDouble();
                var paramRange = c.ReadInterval();
                return new EllipseCurve
                {
                    Center = center,
                    Normal = normal,
                    MajorAxis = majorAxis,
                    Ratio = ratio,
                    ParamRange = paramRange,
                };
            }

            case "intcurve":
            {
                // An intersection curve has the same shape as a spline surface: a flag, then a
                // subtype block or reference through ReadIntCurveDefinition, then the parameter
                // range.
                var reversed = c.ReadLogical("forward", "reversed");
                var definition = ReadIntCurveDefinition(c);
                var paramRange = c.ReadInterval();
                return new IntCurve
                {
                    Reversed = reversed,
                    Definition = definition,
                    ParamRange = paramRange,
                };
            }

            case "pcurve":
            {
                // This integer selects the layout. Zero means an inline parameter curve definition
                // follows; any other value means a pointer to another curve record follows.
                var definitionType = c.ReadInt();
                if (definitionType == 0)
                {
                    // the parameter curve is defined inline
                    var reversed = c.ReadLogical("forward", "reversed");
                    // The definition may be a full exp_par_cur block, a raw block of another kind,
                    // or a { ref n } answered from the subtype table.
                    var definition = ReadParCurveDefinition(c);
                    var offset = c.ReadParPos();
                    return new PCurve
                    {
                        DefinitionType = definitionType,
                        Reversed = reversed,
                        Definition = definition,
                        Offset = offset,
                    };
                }

                // otherwise it points at another curve record; a negative type means reversed
                var referencedCurve = c.ReadPointer();
                // The sign of the layout integer gives the reversal: for example -1 gives Reversed
                // true and 2 gives false. The pointer is stored as ReferencedCurveIndex and is not
                // followed here.
                var referencedOffset = c.ReadParPos();
                return new PCurve
                {
                    DefinitionType = definitionType,
                    Reversed = definitionType < 0,
                    ReferencedCurveIndex = referencedCurve,
                    Offset = referencedOffset,
                };
            }

            default:
                // As with surfaces, an unknown curve kind throws, because its field count is
                // unknown.
                throw c.Error($"Unknown curve kind '{kind}'");
        }
    }

    /// <summary>
    /// Resolves every forward subtype reference made while the file was read,
    /// now that every declaration has been seen.  References whose slot holds an
    /// uninterpreted block, or a placeholder that was never defined, are reported.
    /// </summary>
    public void ResolveForwardReferences()
    {
        // Only references left unresolved when they were read are revisited. Each SubtypeReference
        // object is updated in place, so the list keeps its order and its members.
        foreach (var reference in References.Where(r => !r.Resolved))
        {
            // A negative index gives a null target, which matches none of the branches below and
            // so adds no message here. ReadSubtype has already reported that case.
            var target = reference.TargetIndex >= 0 && reference.TargetIndex < _subtypes.Count
                ? _subtypes[reference.TargetIndex] : null;

            // A reference resolves only when its slot holds something that is neither an
            // UnknownDefinition nor a placeholder, and whose runtime type maps to the expected
            // family. For example, an "int_cur" reference whose slot now holds a
            // SplineSurfaceDefinition matches no branch, stays unresolved and adds no message.
            if (target is not null and not UnknownDefinition && !target.IsPlaceholder
                && FamilyName(target) == reference.ExpectedFamily)
                reference.MarkResolved(target);
            else if (target is UnknownDefinition unknown)
                _diagnostics.Add(
                    $"Subtype reference {reference.TargetIndex} points at an uninterpreted " +
                    $"'{unknown.Kind}' block; a {reference.ExpectedFamily} was expected");
            else if (target is not null && target.IsPlaceholder)
                _diagnostics.Add(
                    $"Subtype reference {reference.TargetIndex} names a block that is never defined; " +
                    $"a {reference.ExpectedFamily} was expected");
        }
    }

    // ------------------------------------------------------------------ geometry subtype blocks

    /// <summary>
    /// Reads a subtype block, or a back reference to one.  References that cannot
    /// be answered are reported and give an unresolved definition.
    /// </summary>
    private T ReadSubtype<T>(FieldCursor c, Func<FieldCursor, string, int, T> readBody, Func<T> makeUnresolved)
        where T : SubtypeDefinition
    {
        // The opening token is peeked before it is consumed because it carries the block's stream
        // number (SubtypeIndex). The definition path needs that number after the cursor has moved
        // past the opening.
        var head = c.Peek();
        c.ReadSubtypeStart();
        var keyword = c.ReadIdentifier();

        if (keyword == "ref")
        {
            // In a ref block the number follows the keyword and the block closes straight away, so
            // the terminator is consumed here rather than by a body reader.
            var refIndex = c.ReadInt();
            c.ReadSubtypeEnd();
            // The lookup happens before the table is grown below. A number past the current end
            // therefore gives null here, even though a placeholder is then created for it.
            var existing = refIndex >= 0 && refIndex < _subtypes.Count ? _subtypes[refIndex] : null;
            // Only a finished definition of the requested family can be handed back directly.
            // Fillers, named UnknownDefinition slots, placeholders and other families all go on to
            // the forward-reference handling.
            var ownerAlreadyComplete = existing is T && existing is not UnknownDefinition && !existing.IsPlaceholder;
            // Every ref is recorded, answered or not. The record index and type come from the
            // cursor's current record, or -1 and empty text when there is none.
            var reference = new SubtypeReference
            {
                RecordIndex = c.Record?.Index ?? -1,
                RecordType = c.Record?.TypeName ?? "",
                ExpectedFamily = FamilyName<T>(),
                TargetIndex = refIndex,
                Target = existing,
                Resolved = ownerAlreadyComplete,
            };
            References.Add(reference);

            // The instance already stored in the table is returned, so several geometry objects
            // can share one definition.
            if (ownerAlreadyComplete)
                return (T)existing!;

            // A forward reference: the block is written further along.  Reserve
            // its slot with a placeholder that the later declaration fills in.
            if (refIndex >= 0)
            {
                // The stream number is the slot; grow the table so it exists.
                while (_subtypes.Count <= refIndex)
                    _subtypes.Add(new UnknownDefinition { Kind = "?", SubtypeIndex = _subtypes.Count, IsInterpreted = false });

                // Example: the table has 3 entries and ref 5 arrives. Slots 3, 4 and 5 get "?"
                // fillers, then slot 5 becomes a placeholder from makeUnresolved. Its Kind stays
                // "ref", and UnresolvedReference is set from 0 to 5.
                if (_subtypes[refIndex] is UnknownDefinition { Kind: "?" })
                {
                    var placeholder = makeUnresolved();
                    placeholder.SubtypeIndex = refIndex;
                    placeholder.UnresolvedReference = refIndex;
                    placeholder.IsInterpreted = false;
                    placeholder.IsPlaceholder = true;
                    _subtypes[refIndex] = placeholder;
                    reference.Target = placeholder;
                    return placeholder;
                }

                // A later forward reference to the same number gets the placeholder already in the
                // slot. Every holder therefore has one shared object, which the declaration
                // completes when it arrives.
                if (_subtypes[refIndex] is T existingOfFamily && existingOfFamily.IsPlaceholder)
                {
                    reference.Target = existingOfFamily;
                    return existingOfFamily;
                }
            }

            // This is reached for a negative number, a slot named by EnsureSlot, or a slot of
            // another family. Existing is null only for a negative number here. Example: slot 7
            // holds an UnknownDefinition named "foo" and a par_cur is wanted, which gives "Subtype
            // reference 7 is a foo (unknown), expected par_cur".
            _diagnostics.Add(existing is null
                ? $"Subtype reference {refIndex} is out of range (table has {_subtypes.Count} entries)"
                : $"Subtype reference {refIndex} is a {existing.Kind} ({FamilyName(existing)}), expected {FamilyName<T>()}");
            // The fresh unresolved object returned here is not stored in the table.
            return makeUnresolved();
        }

        // A definition block must carry its stream number on the opening token; without it there
        // is no slot to file the result under, so the record is abandoned.
        var index = head.SubtypeIndex;
        if (index < 0)
            throw c.Error("Subtype block without a stream number");

        // Short stream keywords are mapped to their long names, so body readers and family checks
        // only ever see long names. For example, "offsur" becomes "off_spl_sur", and names without
        // an alias pass through unchanged.
        var resolvedKind = SubtypeAliases.TryGetValue(keyword, out var aliased) ? aliased : keyword;
        // The slot is made to exist before the body is read so that the indexed store below cannot
        // fall outside the table. Nested blocks read inside the body may add further entries in
        // the meantime.
        EnsureSlot(index, resolvedKind);
        // The body reader must consume everything up to and including the block's terminator,
        // because this path reads no end token itself. Each body here does that through
        // ReadRawWithNestedBlocks with untilSubtypeEnd set.
        var definition = readBody(c, resolvedKind, index);
        definition.SubtypeIndex = index;

        // a placeholder left by an earlier forward reference takes the definition over
        if (_subtypes[index] is T placed && placed.IsPlaceholder)
        {
            // The new definition is handed to the placeholder's CopyFrom. The placeholder, not the
            // new object, stays in the slot and is returned, so every earlier holder keeps the
            // same instance.
            placed.CopyFrom(definition);
            return placed;
        }
        // In every other case the slot is overwritten, whether it held a filler, a named
        // UnknownDefinition, an earlier definition or a placeholder of another family.
        _subtypes[index] = definition;
        return definition;
    }

    /// <summary>
    /// Makes sure a stream slot exists for the given subtype number.  A slot that
    /// is still an unnamed filler gets the kind; any other content is kept.
    /// </summary>
    private void EnsureSlot(int index, string kind)
    {
        // Example: Count is 2 and index is 4. Fillers are added at 2, 3 and 4, each with its own
        // SubtypeIndex, and slot 4 then takes the kind. A slot that is already named or defined
        // keeps its content, so the first name given to a slot stands.
        while (_subtypes.Count <= index)
            _subtypes.Add(new UnknownDefinition { Kind = "?", SubtypeIndex = _subtypes.Count, IsInterpreted = false });
        if (_subtypes[index] is UnknownDefinition u && u.Kind == "?")
            _subtypes[index] = new UnknownDefinition { Kind = kind, SubtypeIndex = index, IsInterpreted = false };
    }

    /// <summary>
    /// Types are compared exactly, so a derived type maps to "unknown". These strings must equal
    /// the ones FamilyOf returns and the ExpectedFamily values compared during resolution.
    /// </summary>
    private static string FamilyName<T>() => typeof(T) == typeof(SplineSurfaceDefinition) ? "spl_sur"
        : typeof(T) == typeof(IntCurveDefinition) ? "int_cur"
        : typeof(T) == typeof(ParCurveDefinition) ? "par_cur" : "unknown";

    /// <summary>
    /// GetType gives the runtime type, so UnknownDefinition and any other type map to "unknown".
    /// </summary>
    private static string FamilyName(SubtypeDefinition d) => FamilyName(d.GetType());
    private static string FamilyName(Type t) => t == typeof(SplineSurfaceDefinition) ? "spl_sur"
        : t == typeof(IntCurveDefinition) ? "int_cur"
        : t == typeof(ParCurveDefinition) ? "par_cur" : "unknown";

    /// <summary>Reads a geometry subtype's version (where the profile writes one) and its data form.</summary>
    private (int Version, string DataForm) ReadSubtypeHeader(FieldCursor c)
    {
        // The version is -1 when the profile writes none.
        var version = c.Profile.SubtypesHaveVersion ? c.ReadInt() : -1;
        var dataForm = c.ReadEnum(DataFormNames);
        // Only "full" is named, so index 0 maps to "full" and any other number keeps its digits.
        // For example, 1 becomes "1".
        var form = dataForm >= 0 && dataForm < DataFormNames.Length ? DataFormNames[dataForm] : dataForm.ToString();
        return (version, form);
    }

    /// <summary>
    /// The unresolved object has Kind "ref" and reference number 0. ReadSubtype replaces the number
    /// when it stores such an object as a placeholder.
    /// </summary>
    public SplineSurfaceDefinition ReadSplineSurfaceDefinition(FieldCursor c) =>
        ReadSubtype(c, ReadSplineSurfaceBody, () => new SplineSurfaceDefinition { Kind = "ref", UnresolvedReference = 0 });

    private SplineSurfaceDefinition ReadSplineSurfaceBody(FieldCursor c, string kind, int index)
    {
        // The version is read here directly, not through ReadSubtypeHeader, because in this layout
        // the family-specific fields sit between the version and the data form.
        var version = c.Profile.SubtypesHaveVersion ? c.ReadInt() : -1;

        // the family-specific fields precede the data form and the B-spline
        Curve? profileCurve = null, sweepPath = null;
        // Kinds that do not write a field leave it at default, Interval.Infinite or an empty list.
        // That lets one object initializer below serve every kind.
        Vec3 sweepVector = default, sweepRoot = default, axisRoot = default, axisDirection = default;
        Surface? baseSurface = null;
        BSplineCurve? parameterCurve = null;
        BlendSupport? leftSupport = null, rightSupport = null;
        Curve? spineCurve = null;
        double leftRadius = 0, rightRadius = 0;
        double offsetDistance = 0, orthoScalar = 0;
        var offsetFlags = new List<bool>();
        string? radiusForm = null;
        Interval blendRange1 = Interval.Infinite, blendRange2 = Interval.Infinite;
        int blendFlag = 0, blendTrailingInt = 0;
        double blendTolerance1 = 0, blendTolerance2 = 0;
        var sections = new List<LoftSection>();
        int loftTrailingInt = 0, loftInt1 = 0, loftInt2 = 0;
        Interval loftInterval1 = Interval.Infinite, loftInterval2 = Interval.Infinite;
        var loftFlags = new List<bool>();

        switch (kind)
        {
            case "loft_spl_sur":
                // A count is followed by that many sections; zero or a negative count reads none.
                // The trailing integer, two intervals, four flags and two integers come after the
                // sections.
                var sectionCount = c.ReadInt();
                for (int i = 0; i < sectionCount; i++)
                    sections.Add(ReadLoftSection(c));
                loftTrailingInt = c.ReadInt();
                loftInterval1 = c.ReadInterval();
                loftInterval2 = c.ReadInterval();
                for (int i = 0; i < 4; i++)
                    loftFlags.Add(c.ReadLogical("false", "true"));
                loftInt1 = c.ReadInt();
                loftInt2 = c.ReadInt();
                break;

            case "rb_blend_spl_sur":
                // Each support carries its own surface, curve, parameter curve and point. The
                // spine follows as an ordinary inline curve.
                leftSupport = ReadBlendSupport(c);
                rightSupport = ReadBlendSupport(c);
                spineCurve = ReadInlineCurve(c);
                leftRadius = c.ReadDouble();
                rightRadius = c.ReadDouble();
                radiusForm = ReadRadiusForm(c);
                blendRange1 = c.ReadInterval();
                blendRange2 = c.ReadInterval();
                blendFlag = c.ReadInt();
                blendTolerance1 = c.ReadDouble();
                blendTolerance2 = c.ReadDouble();
                blendTrailingInt = c.ReadInt();
                break;

            case "cyl_spl_sur":
                profileCurve = ReadInlineCurve(c);
                // Depending on the profile, the sweep is written either as a vector or as an
                // inline curve. In curve form only a straight curve supplies the sweep vector,
                // through its Direction. Any other curve leaves the vector at default, and the
                // curve is still kept in SweepPath.
                if (c.Profile.SweepWrittenAsVector)
                    sweepVector = c.ReadVector();
                else
                    sweepVector = (sweepPath = ReadInlineCurve(c)) is StraightCurve t ? t.Direction : default;
                sweepRoot = c.ReadPosition();
                break;

            case "sum_spl_sur":
                profileCurve = ReadInlineCurve(c);
                // This kind always writes the sweep as a curve, whatever the profile says.
                sweepVector = (sweepPath = ReadInlineCurve(c)) is StraightCurve t3 ? t3.Direction : default;
                sweepRoot = c.ReadPosition();
                break;

            case "rot_spl_sur":
                // The profile curve comes first, then the axis root and direction in whichever
                // order the stream wrote them.
                profileCurve = ReadInlineCurve(c);
                (axisRoot, axisDirection) = ReadRootAndDirection(c);
                break;

            case "ortho_spl_sur":
                baseSurface = ReadInlineSurface(c);
                profileCurve = ReadInlineCurve(c);
                // The parameter curve here is two-dimensional.
                parameterCurve = ReadBsCurve(c, 2);
                orthoScalar = c.ReadDouble();
                break;

            case "off_spl_sur":
                baseSurface = ReadInlineSurface(c);
                offsetDistance = c.ReadDouble();
                offsetFlags.Add(c.ReadLogical("forward", "reversed"));
                offsetFlags.Add(c.ReadLogical("forward", "reversed"));
                // Two flags are always present, and the profile may add two more, so OffsetFlags
                // holds 2 or 4 entries.
                if (c.Profile.OffsetSurfaceExtraFlags)
                {
                    offsetFlags.Add(c.ReadLogical("forward", "reversed"));
                    offsetFlags.Add(c.ReadLogical("forward", "reversed"));
                }
                break;

            // This kind writes no family-specific fields, so the data form follows immediately.
            case "exact_spl_sur":
                break;

            default:
                // For an unknown kind the layout is unknown, so the rest of the block and its
                // terminator are kept raw. The data form is never read, and the result is marked
                // as not interpreted.
                var tokens = ReadRawWithNestedBlocks(c, untilSubtypeEnd: true);
                _diagnostics.Add(
                    $"Spline surface subtype '{kind}' is not interpreted ({tokens.Count} tokens kept raw)");
                return new SplineSurfaceDefinition
                {
                    Kind = kind,
                    Version = version,
                    IsInterpreted = false,
                    ExtraTokens = tokens,
                };
        }

        // The data form arrives as a word or as an "enum:n" rendering, and "enum:0" is normalised
        // to "full". The comparison ignores case, so "FULL" takes the full path but DataForm keeps
        // the "FULL" spelling.
        var dataForm = c.ReadEnumOrWord();
        if (dataForm == "enum:0") dataForm = "full";
        if (!string.Equals(dataForm, "full", StringComparison.OrdinalIgnoreCase))
        {
            // A non-full form carries no B-spline surface, so Surface stays null. Summary ranges,
            // forms and singularities are stored as read, as text.
            var summaryU = c.ReadInterval();
            var summaryV = c.ReadInterval();
            var summaryUForm = c.ReadEnumOrWord();
            var summaryVForm = c.ReadEnumOrWord();
            var summaryUSing = c.ReadEnumOrWord();
            var summaryVSing = c.ReadEnumOrWord();
            var uDisc = ReadDiscontinuities(c);
            var vDisc = ReadDiscontinuities(c);
            // Whatever follows the discontinuities is kept raw, and the block terminator is
            // consumed.
            var extra = ReadRawWithNestedBlocks(c, untilSubtypeEnd: true);
            return new SplineSurfaceDefinition
            {
                Kind = kind,
                Version = version,
                DataForm = dataForm,
                Surface = null,
                UDiscontinuities = uDisc,
                VDiscontinuities = vDisc,
                ExtraTokens = extra,
                SummaryURange = summaryU,
                SummaryVRange = summaryV,
                SummaryUForm = summaryUForm,
                SummaryVForm = summaryVForm,
                SummaryUSingularity = summaryUSing,
                SummaryVSingularity = summaryVSing,
                ProfileCurve = profileCurve,
                SweepVector = sweepVector,
                SweepRoot = sweepRoot,
                SweepPath = sweepPath,
                AxisRoot = axisRoot,
                AxisDirection = axisDirection,
                BaseSurface = baseSurface,
                ParameterCurve = parameterCurve,
                OrthoScalar = orthoScalar,
                OffsetDistance = offsetDistance,
                OffsetFlags = offsetFlags,
                LeftSupport = leftSupport,
                RightSupport = rightSupport,
                SpineCurve = spineCurve,
                LeftRadius = leftRadius,
                RightRadius = rightRadius,
                RadiusForm = radiusForm,
                BlendRange1 = blendRange1,
                BlendRange2 = blendRange2,
                BlendFlag = blendFlag,
                BlendTolerance1 = blendTolerance1,
                BlendTolerance2 = blendTolerance2,
                BlendTrailingInt = blendTrailingInt,
                Sections = sections,
                LoftTrailingInt = loftTrailingInt,
                LoftInterval1 = loftInterval1,
                LoftInterval2 = loftInterval2,
                LoftFlags = loftFlags,
                LoftInt1 = loftInt1,
                LoftInt2 = loftInt2,
            };
        }

        // ReadBsSurface returns null for "nullbs", so Surface can be null even on the full path.
        // The fit tolerance and the u then v discontinuities follow the surface.
        var surface = ReadBsSurface(c);
        var fitTolerance = c.ReadDouble();
        var uDisc1 = ReadDiscontinuities(c);
        var vDisc1 = ReadDiscontinuities(c);

        // whatever follows up to the block's end is kept raw
        var tail = ReadRawWithNestedBlocks(c, untilSubtypeEnd: true);

        return new SplineSurfaceDefinition
        {
            Kind = kind,
            Version = version,
            DataForm = dataForm,
            Surface = surface,
            FitTolerance = fitTolerance,
            UDiscontinuities = uDisc1,
            VDiscontinuities = vDisc1,
            ExtraTokens = tail,
            ProfileCurve = profileCurve,
            SweepVector = sweepVector,
            SweepRoot = sweepRoot,
            SweepPath = sweepPath,
            AxisRoot = axisRoot,
            AxisDirection = axisDirection,
            BaseSurface = baseSurface,
            ParameterCurve = parameterCurve,
            OrthoScalar = orthoScalar,
            OffsetDistance = offsetDistance,
            OffsetFlags = offsetFlags,
            LeftSupport = leftSupport,
            RightSupport = rightSupport,
            SpineCurve = spineCurve,
            LeftRadius = leftRadius,
            RightRadius = rightRadius,
            RadiusForm = radiusForm,
            BlendRange1 = blendRange1,
            BlendRange2 = blendRange2,
            BlendFlag = blendFlag,
            BlendTolerance1 = blendTolerance1,
            BlendTolerance2 = blendTolerance2,
            BlendTrailingInt = blendTrailingInt,
            Sections = sections,
            LoftTrailingInt = loftTrailingInt,
            LoftInterval1 = loftInterval1,
            LoftInterval2 = loftInterval2,
            LoftFlags = loftFlags,
            LoftInt1 = loftInt1,
            LoftInt2 = loftInt2,
        };
    }

    private BlendSupport ReadBlendSupport(FieldCursor c)
    {
        // The keyword is read as a string rather than an identifier. The two short forms are
        // mapped to long names, and any other text is kept as written.
        var keyword = c.ReadString();
        var resolved = BlendSupportAliases.TryGetValue(keyword, out var aliased) ? aliased : keyword;
        var surface = ReadInlineSurface(c);
        var curve = ReadInlineCurve(c);
        // The support's parameter curve is two-dimensional.
        var pcurve = ReadBsCurve(c, 2);
        var point = c.ReadPosition();

        // some profiles write two extra B-spline curves and an integer after the point
        BSplineCurve? extra1 = null, extra2 = null;
        int extraInt = 0;
        // When the profile has no extra fields, both extra curves stay null and ExtraInt stays 0.
        if (c.Profile.BlendSupportExtraFields)
        {
            extra1 = ReadBsCurve(c, 2);
            extraInt = c.ReadInt();
            extra2 = ReadBsCurve(c, 2);
        }

        return new BlendSupport
        {
            Kind = resolved,
            Surface = surface,
            Curve = curve,
            ParameterCurve = pcurve,
            Point = point,
            ExtraParameterCurve1 = extra1,
            ExtraInt = extraInt,
            ExtraParameterCurve2 = extra2,
        };
    }

    private LoftSection ReadLoftSection(FieldCursor c)
    {
        // A section is a fixed run of twenty fields read in stream order. Reading one field too
        // many or too few would misalign every later section and the loft fields that follow them.
        var parameter = c.ReadDouble();
        var int1 = c.ReadInt();
        var int2 = c.ReadInt();
        var curve = ReadInlineCurve(c);
        var surface = ReadInlineSurface(c);
        var pcurve = ReadBsCurve(c, 2);
        var flag = c.ReadLogical("false", "true");
        var code = c.ReadInt();
        var int3 = c.ReadInt();
        var int4 = c.ReadInt();
        var double1 = c.ReadDouble();
        var double2 = c.ReadDouble();
        var rangeStart = c.ReadDouble();
        var rangeEnd = c.ReadDouble();
        var length1 = c.ReadDouble();
        var length2 = c.ReadDouble();
        var flag2 = c.ReadLogical("false", "true");
        var curve2 = ReadInlineCurve(c);
        var int5 = c.ReadInt();
        var int6 = c.ReadInt();
        return new LoftSection
        {
            Parameter = parameter,
            Int1 = int1,
            Int2 = int2,
            Curve = curve,
            Surface = surface,
            ParameterCurve = pcurve,
            Flag1 = flag,
            Code = code,
            Int3 = int3,
            Int4 = int4,
            Double1 = double1,
            Double2 = double2,
            RangeStart = rangeStart,
            RangeEnd = rangeEnd,
            Length1 = length1,
            Length2 = length2,
            Flag2 = flag2,
            Curve2 = curve2,
            Int5 = int5,
            Int6 = int6,
        };
    }

    /// <summary>
    /// Reads the radius form of a "rb_blend_spl_sur": a named word or an
    /// "enum:&lt;n&gt;" rendering, where -1 means there is no radius.
    /// </summary>
    private static string? ReadRadiusForm(FieldCursor c)
    {
        var form = c.ReadEnumOrWord();
        // Example: "enum:-1" becomes "no_radius", while "enum:2" or a named word is returned
        // unchanged.
        return form == "enum:-1" ? "no_radius" : form;
    }

    /// <summary>
    /// Reads a root position and a direction, which may be written in either order.
    /// </summary>
    private static (Vec3 First, Vec3 Second) ReadRootAndDirection(FieldCursor c)
    {
        // Each value is read as a vector or as a position according to what PeekIsVector sees. The
        // pair is swapped only when a vector is followed by a position. For example, vector then
        // position gives (position, vector), while two values of the same kind, or a position then
        // a vector, are kept as read.
        var firstIsVector = c.PeekIsVector();
        var first = firstIsVector ? c.ReadVector() : c.ReadPosition();
        var secondIsVector = c.PeekIsVector();
        var second = secondIsVector ? c.ReadVector() : c.ReadPosition();

        return firstIsVector && !secondIsVector ? (second, first) : (first, second);
    }

    /// <summary>
    /// This mirrors ReadSplineSurfaceDefinition for intersection curves: ReadSubtype handles the
    /// block or reference, and ReadIntCurveBody reads the contents.
    /// </summary>
    public IntCurveDefinition ReadIntCurveDefinition(FieldCursor c) =>
        ReadSubtype(c, ReadIntCurveBody, () => new IntCurveDefinition { Kind = "ref", UnresolvedReference = 0 });

    private IntCurveDefinition ReadIntCurveBody(FieldCursor c, string kind, int index)
    {
        // Kinds outside IntCurveKinds are kept raw without reading a header, because their layout
        // is not known.
        if (!IntCurveKinds.Contains(kind))
        {
            var raw = ReadRawWithNestedBlocks(c, untilSubtypeEnd: true);
            _diagnostics.Add(
                $"Intersection curve subtype '{kind}' is not interpreted ({raw.Count} tokens kept raw)");
            return new IntCurveDefinition { Kind = kind, IsInterpreted = false, ExtraTokens = raw };
        }

        // Unlike spline surfaces, intersection curves write the version and data form first. The
        // three-dimensional curve, fit tolerance, two surfaces, two 2D curves, range and
        // discontinuities then follow in that order.
        var (version, dataForm) = ReadSubtypeHeader(c);
        var curve = ReadBsCurve(c, 3);
        var fitTolerance = c.ReadDouble();
        var surface1 = ReadInlineSurface(c);
        // the second defining surface is written before the parameter curves
        var surface2 = ReadInlineSurface(c);
        var pcurve1 = ReadBsCurve(c, 2);
        var pcurve2 = ReadBsCurve(c, 2);
        var range = c.ReadInterval();
        var discontinuities = ReadDiscontinuities(c);
        // The trailing integer is -1 when the profile does not write one.
        var trailingInt = c.Profile.IntCurHasTrailingInt ? c.ReadInt() : -1;

        string? definingSurface = null;
        bool? secondFlag = null;
        if (kind == "par_int_cur")
        {
            // par_int_cur names its defining surface, either as two logicals or as a word
            if (c.Profile.ParIntCurSurfaceAsLogicals)
            {
                // In the logical form, true gives "surf1" and false gives "surf2", and the second
                // logical goes into SecondSurfaceFlag. In the word form, the identifier is stored
                // as written and SecondSurfaceFlag stays null.
                definingSurface = c.ReadLogical("false", "true") ? "surf1" : "surf2";
                secondFlag = c.ReadLogical("false", "true");
            }
            else
            {
                definingSurface = c.ReadIdentifier();
            }
        }

        // Any remaining fields are kept raw, and the block terminator is consumed.
        var extra = ReadRawWithNestedBlocks(c, untilSubtypeEnd: true);

        return new IntCurveDefinition
        {
            Kind = kind,
            Version = version,
            DataForm = dataForm,
            Curve = curve,
            FitTolerance = fitTolerance,
            Surface1 = surface1,
            Surface2 = surface2,
            PCurve1 = pcurve1,
            PCurve2 = pcurve2,
            SafeRange = range,
            Discontinuities = discontinuities,
            TrailingInt = trailingInt,
            DefiningSurface = definingSurface,
            SecondSurfaceFlag = secondFlag,
            ExtraTokens = extra,
        };
    }

    /// <summary>
    /// This works like the other two definition readers, but for parameter curves.
    /// </summary>
    public ParCurveDefinition ReadParCurveDefinition(FieldCursor c) =>
        ReadSubtype(c, ReadParCurveBody, () => new ParCurveDefinition { Kind = "ref", UnresolvedReference = 0 });

    private ParCurveDefinition ReadParCurveBody(FieldCursor c, string kind, int index)
    {
        // Only exp_par_cur is interpreted, and it carries no version or data form. Every other
        // kind is kept raw.
        if (kind != "exp_par_cur")
        {
            // other parameter curve forms are kept as raw tokens
            var raw = ReadRawWithNestedBlocks(c, untilSubtypeEnd: true);
            _diagnostics.Add(
                $"Parameter curve subtype '{kind}' is not interpreted ({raw.Count} tokens kept raw)");
            return new ParCurveDefinition { Kind = kind, IsInterpreted = false, ExtraTokens = raw };
        }

        // A two-dimensional curve is followed by its fit tolerance and an inline surface.
        var curve = ReadBsCurve(c, 2);
        var fitTolerance = c.ReadDouble();
        var surface = ReadInlineSurface(c);
        var extra = ReadRawWithNestedBlocks(c, untilSubtypeEnd: true);
        return new ParCurveDefinition
        {
            Kind = kind,
            Curve = curve,
            FitTolerance = fitTolerance,
            Surface = surface,
            ExtraTokens = extra,
        };
    }

    /// <summary>Reads a B-spline curve: nubs/nurbs/nullbs with all quantities inline.</summary>
    public BSplineCurve? ReadBsCurve(FieldCursor c, int dimension)
    {
        // For "nullbs" nothing more is read and null is returned, so every caller must accept a
        // null curve.
        var topology = c.ReadIdentifier();
        if (topology == "nullbs")
            return null;
        if (topology != "nubs" && topology != "nurbs")
            throw c.Error($"Expected nubs/nurbs/nullbs, got '{topology}'");
        // "nurbs" means a weight follows each control point, and "nubs" means none does.
        var rational = topology == "nurbs";

        var degree = c.ReadInt();
        var form = (SplineForm)c.ReadEnum(SplineFormNames);
        var knotCount = c.ReadInt();
        var knots = new double[knotCount];
        var multiplicities = new int[knotCount];
        // Knots and multiplicities are written as interleaved pairs, not as two separate lists.
        for (int i = 0; i < knotCount; i++)
        {
            knots[i] = c.ReadDouble();
            multiplicities[i] = c.ReadInt();
        }

        // The control point count is not written in the stream; it is derived from the degree and
        // multiplicities. A result of zero or less aborts the record.
        var controlPointCount = BSplineCurve.ControlPointCountFor(degree, multiplicities);
        if (controlPointCount <= 0)
            throw c.Error($"B-spline knot data implies {controlPointCount} control points");

        var points = new List<double[]>(controlPointCount);
        List<double>? weights = rational ? new List<double>(controlPointCount) : null;
        // Example: a 2D nurbs curve with 4 control points reads 4 × (2 + 1) = 12 doubles, as x, y,
        // weight per point. The same curve as nubs reads 8.
        for (int i = 0; i < controlPointCount; i++)
        {
            var point = new double[dimension];
            for (int d = 0; d < dimension; d++) point[d] = c.ReadDouble();
            points.Add(point);
            if (rational) weights!.Add(c.ReadDouble());
        }

        return new BSplineCurve
        {
            Dimension = dimension,
            Rational = rational,
            Degree = degree,
            Form = form,
            Knots = knots,
            Multiplicities = multiplicities,
            ControlPoints = points,
            Weights = weights is null ? Array.Empty<double>() : weights,
        };
    }

    /// <summary>Reads a B-spline surface: nubs/nurbs/nullbs with both knot sets inline.</summary>
    public BSplineSurface? ReadBsSurface(FieldCursor c)
    {
        var topology = c.ReadIdentifier();
        if (topology == "nullbs")
            return null;
        if (topology != "nubs" && topology != "nurbs")
            throw c.Error($"Expected nubs/nurbs/nullbs, got '{topology}'");
        var rational = topology == "nurbs";

        // Both degrees come first. The rational-direction enum is written only for nurbs, so a
        // nubs surface keeps None.
        var uDegree = c.ReadInt();
        var vDegree = c.ReadInt();
        var rationalIn = RationalDirections.None;
        if (rational)
            rationalIn = (RationalDirections)c.ReadEnum(RationalNames);

        var uForm = (SplineForm)c.ReadEnum(SplineFormNames);
        var vForm = (SplineForm)c.ReadEnum(SplineFormNames);
        var uSing = (SplineSingularity)c.ReadEnum(SingularityNames);
        var vSing = (SplineSingularity)c.ReadEnum(SingularityNames);

        // Both knot counts precede both knot lists. The whole u list is read before the v list,
        // each as value and multiplicity pairs.
        var uKnotCount = c.ReadInt();
        var vKnotCount = c.ReadInt();
        var uKnots = new double[uKnotCount];
        var uMults = new int[uKnotCount];
        for (int i = 0; i < uKnotCount; i++)
        {
            uKnots[i] = c.ReadDouble();
            uMults[i] = c.ReadInt();
        }
        var vKnots = new double[vKnotCount];
        var vMults = new int[vKnotCount];
        for (int i = 0; i < vKnotCount; i++)
        {
            vKnots[i] = c.ReadDouble();
            vMults[i] = c.ReadInt();
        }

        // Each direction's count is derived separately from its own degree and multiplicities, and
        // the grid holds their product.
        var numU = BSplineCurve.ControlPointCountFor(uDegree, uMults);
        var numV = BSplineCurve.ControlPointCountFor(vDegree, vMults);
        if (numU <= 0 || numV <= 0)
            throw c.Error($"B-spline surface knot data implies {numU}x{numV} control points");

        // control points, u varies fastest
        var points = new List<Vec3>(numU * numV);
        List<double>? weights = rational ? new List<double>(numU * numV) : null;
        // Example: with numU 3 and numV 2, six 3D positions are read, and with nurbs each position
        // is directly followed by its weight.
        for (int i = 0; i < numU * numV; i++)
        {
            points.Add(c.ReadPosition());
            if (rational) weights!.Add(c.ReadDouble());
        }

        return new BSplineSurface
        {
            Rational = rational,
            RationalIn = rationalIn,
            UDegree = uDegree,
            VDegree = vDegree,
            UForm = uForm,
            VForm = vForm,
            USingularity = uSing,
            VSingularity = vSing,
            UKnots = uKnots,
            UMultiplicities = uMults,
            VKnots = vKnots,
            VMultiplicities = vMults,
            NumU = numU,
            NumV = numV,
            ControlPoints = points,
            Weights = weights is null ? Array.Empty<double>() : weights,
        };
    }

    /// <summary>
    /// The three lists are read in the order C1, C2, C3, each prefixed by its own count.
    /// </summary>
    public DiscontinuityInfo ReadDiscontinuities(FieldCursor c) => new()
    {
        C1 = ReadDoubleList(c),
        C2 = ReadDoubleList(c),
        C3 = ReadDoubleList(c),
    };

    private static double[] ReadDoubleList(FieldCursor c)
    {
        var count = c.ReadInt();
        // A zero count gives an empty array. A negative count or one above a million aborts the
        // record.
        if (count < 0 || count > 1_000_000)
            throw c.Error($"Implausible list length {count}");
        var result = new double[count];
        for (int i = 0; i < count; i++) result[i] = c.ReadDouble();
        return result;
    }

    /// <summary>
    /// ReadEnum returns a position in these lists, and the readers above cast that number straight
    /// to SplineForm, SplineSingularity or RationalDirections. These lists and those enums
    /// therefore have to stay in the same order.
    /// </summary>
    private static readonly string[] SplineFormNames = { "open", "closed", "periodic" };
    private static readonly string[] SingularityNames = { "none", "low", "high", "both" };
    private static readonly string[] RationalNames = { "none", "u", "v", "both" };
    /// <summary>
    /// With a single name here, only index 0 turns into a word in ReadSubtypeHeader.
    /// </summary>
    private static readonly string[] DataFormNames = { "full" };

    // Short subtype keywords written into the binary stream, mapped to their textual names.
    private static readonly Dictionary<string, string> SubtypeAliases = new()
    {
        ["exppc"] = "exp_par_cur",
        ["surfintcur"] = "int_int_cur",
        ["parcur"] = "par_int_cur",
        ["exactcur"] = "exact_int_cur",
        ["projcur"] = "proj_int_cur",
        ["exactsur"] = "exact_spl_sur",
        ["sumsur"] = "sum_spl_sur",
        ["orthosur"] = "ortho_spl_sur",
        ["rotsur"] = "rot_spl_sur",
        ["offsur"] = "off_spl_sur",
        ["rbblnsur"] = "rb_blend_spl_sur",
        ["loftsur"] = "loft_spl_sur",
        ["offintcur"] = "off_int_cur",
        ["offsurfintcur"] = "off_surf_int_cur",
        ["bldcur"] = "blend_int_cur",
    };

    /// <summary>
    /// Used by FamilyOf: a nested block whose kind is listed here is read through
    /// ReadSplineSurfaceDefinition instead of being kept raw.
    /// </summary>
    private static readonly HashSet<string> SplineSurfaceKinds = new()
    {
        "exact_spl_sur", "cyl_spl_sur", "rot_spl_sur", "ortho_spl_sur",
        "off_spl_sur", "rb_blend_spl_sur", "loft_spl_sur", "sum_spl_sur",
    };

    /// <summary>
    /// This set also gates ReadIntCurveBody. Listed kinds get the full intersection-curve layout,
    /// and any other name is kept raw.
    /// </summary>
    private static readonly HashSet<string> IntCurveKinds = new()
    {
        "int_int_cur", "par_int_cur", "exact_int_cur", "proj_int_cur",
        "off_int_cur", "off_surf_int_cur", "blend_int_cur", "law_int_cur",
    };

    /// <summary>
    /// Only these two short forms are mapped; other support keywords are kept as written.
    /// </summary>
    private static readonly Dictionary<string, string> BlendSupportAliases = new()
    {
        ["blendsupsur"] = "blend_support_surface",
        ["blendsupcur"] = "blend_support_curve",
    };

    /// <summary>
    /// Registers a stream slot, named by the keyword that follows, for every
    /// subtype block that opens in a raw token list.
    /// </summary>
    public void RegisterRawBlocks(IReadOnlyList<SabToken> tokens)
    {
        // The list is flat, so blocks nested inside other blocks are reached by the same scan.
        for (int i = 0; i < tokens.Count; i++)
        {
            if (tokens[i].Kind != TokenKind.SubtypeStart || tokens[i].SubtypeIndex < 0)
                continue;

            // The name comes from the token right after the opening, if that token is an
            // identifier or a word, and is otherwise "?". A "?" name leaves the slot as an unnamed
            // filler, so a later forward reference can still put a placeholder there.
            string name = i + 1 < tokens.Count
                && tokens[i + 1].Kind is TokenKind.Identifier or TokenKind.Word
                ? tokens[i + 1].Text ?? "?"
                : "?";

            name = SubtypeAliases.TryGetValue(name, out var aliased) ? aliased : name;
            // EnsureSlot names only unnamed fillers, so slots already holding a definition or a
            // name are untouched. Seeing the same number twice is harmless.
            EnsureSlot(tokens[i].SubtypeIndex, name);
        }
    }

    /// <summary>
    /// Reads every field of the current subtype block (or, when
    /// <paramref name="untilSubtypeEnd"/> is false, of the rest of the record)
    /// without interpreting it, consuming the block's terminator and preserving
    /// the tokens -- including nested subtype blocks -- so nothing is lost.
    /// </summary>
    /// <remarks>
    /// Nested spline surface, intersection curve and parameter curve blocks are
    /// interpreted so that their stream slots are filled; only their opening
    /// token is kept in the list.
    /// </remarks>
    public List<SabToken> ReadRawWithNestedBlocks(FieldCursor c, bool untilSubtypeEnd)
    {
        var tokens = new List<SabToken>();
        while (true)
        {
            // In block mode the loop stops at the block's end and consumes the terminator. In
            // record mode it stops at the end of the record.
            if (untilSubtypeEnd ? c.PeekSubtypeEnd() : c.AtRecordEnd)
            {
                if (untilSubtypeEnd)
                    c.ReadSubtypeEnd();
                break;
            }
            // This can only be reached in block mode, because record mode has already stopped at
            // the record end.
            if (c.AtRecordEnd)
                throw c.Error("Record ended inside a subtype block");

            if (c.PeekSubtypeStart())
            {
                var blockStart = c.Peek();
                // The keyword is looked up without moving the cursor, so a definition reader
                // called below can still consume the opening itself.
                var nestedKeyword = KeywordAfter(c);
                var nestedKind = SubtypeAliases.TryGetValue(nestedKeyword, out var nestedAliased) ? nestedAliased : nestedKeyword;

                // a back reference is kept as raw tokens, not read as a definition
                if (nestedKeyword != "ref" && FamilyOf(nestedKind) is { } family)
                {
                    // The reader consumes the whole nested block, from its opening through its
                    // end, and stores it in its slot. Only the opening token goes into the raw
                    // list, marking where the block sat.
                    switch (family)
                    {
                        case "spl_sur": ReadSplineSurfaceDefinition(c); break;
                        case "int_cur": ReadIntCurveDefinition(c); break;
                        default: ReadParCurveDefinition(c); break;
                    }
                    tokens.Add(blockStart);
                    continue;
                }

                // Other blocks, such as refs, unknown kinds or an empty keyword, are flattened.
                // The opening is consumed and kept, the slot is named unless the block is a ref,
                // and the contents are appended. The recursive call consumes the nested end
                // without adding it.
                c.ReadSubtypeStart();
                tokens.Add(blockStart);
                if (nestedKeyword != "ref")
                    EnsureSlot(blockStart.SubtypeIndex, nestedKind);
                tokens.AddRange(ReadRawWithNestedBlocks(c, untilSubtypeEnd: true));
                continue;
            }

            // Plain tokens are taken one at a time. TextForm is filled from DefaultText when it is
            // missing, so every kept token carries text.
            var token = c.Next();
            token.TextForm ??= token.DefaultText();
            tokens.Add(token);
        }
        return tokens;
    }

    /// <summary>
    /// Record mode: everything left in the current record is kept, and nested blocks are handled
    /// the same way as in block mode.
    /// </summary>
    public List<SabToken> ReadRawFields(FieldCursor c) => ReadRawWithNestedBlocks(c, untilSubtypeEnd: false);

    /// <summary>
    /// The keyword that follows the subtype opening at the cursor, read straight
    /// off the record's token list.  Empty when the next token is not a word.
    /// </summary>
    private static string KeywordAfter(FieldCursor c)
    {
        // This indexes the record's token list at the cursor position plus one. It returns "" when
        // there is no record, no next token or a non-word, and "" matches no family, so such a
        // block is kept raw.
        var tokens = c.Record?.Tokens;
        var next = c.Position + 1;
        return tokens is not null && next < tokens.Count
            && tokens[next].Kind is TokenKind.Identifier or TokenKind.Word
            ? tokens[next].Text ?? "" : "";
    }

    /// <summary>
    /// The resolver family a subtype kind belongs to, or <c>null</c> when it is
    /// not a spline surface, intersection curve or parameter curve kind.
    /// </summary>
    private static string? FamilyOf(string kind) => kind switch
    {
        _ when SplineSurfaceKinds.Contains(kind) => "spl_sur",
        _ when IntCurveKinds.Contains(kind) => "int_cur",
        "exp_par_cur" => "par_cur",
        _ => null,
    };
}
