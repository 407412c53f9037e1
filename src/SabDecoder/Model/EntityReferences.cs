/*
 * Defines entity records that carry raw integer indices read from the file, plus object references
 * that stay null until `Link` resolves them against the `SabDocument`. Each `Link` override calls
 * the base first and then looks up each index with `document.Get`, passing itself and a label for
 * the role. Navigation properties are only meaningful after linking. `CurveEntity` writes its
 * resolved reference into its pcurve geometry object, which is how `PCurve.EffectiveCurve` later
 * reaches another entity's intcurve.
 */
using SabDecoder.Binary;

namespace SabDecoder.Model;

public sealed class Wire : PatternedEntity
{
    /// <summary>
    /// -1 is the default for "no index"; `Link` turns it into the `Next` reference.
    /// </summary>
    public int NextIndex { get; init; } = -1;
    public Wire? Next { get; private set; }

    public int CoedgeIndex { get; init; } = -1;
    public Coedge? FirstCoedge { get; private set; }

    public int OwnerIndex { get; init; } = -1;
    public Entity? Owner { get; private set; }

    internal override void Link(SabDocument document)
    {
        // The base runs first so inherited references are resolved before this type's own.
        base.Link(document);
        Next = document.Get<Wire>(NextIndex, this, "next wire");
        FirstCoedge = document.Get<Coedge>(CoedgeIndex, this, "coedge");
        Owner = document.Get<Entity>(OwnerIndex, this, "owner");
    }
}

public sealed class PointEntity : PatternedEntity
{
    public Vec3 Position { get; init; }

    public override string ToString() => $"[{Index}] point {Position}";
}

public sealed class TransformEntity : Entity
{
    public AffineTransform Transform { get; init; } = AffineTransform.Identity;
}

public sealed class SurfaceEntity : PatternedEntity
{
    public Surface Geometry { get; init; } = new NullSurface();

    public override string ToString() => $"[{Index}] {Geometry}";
}

public sealed class CurveEntity : PatternedEntity
{
    public Curve Geometry { get; init; } = new NullCurve();

    internal override void Link(SabDocument document)
    {
        base.Link(document);
        // Only pcurves with a non-negative index are looked up. Under the -1 default
        // `ReferencedCurve` stays null, so a non-zero `DefinitionType` gives a null
        // `EffectiveCurve`.
        if (Geometry is PCurve { ReferencedCurveIndex: >= 0 } pcurve)
        {
            pcurve.ReferencedCurve = document.Get<CurveEntity>(pcurve.ReferencedCurveIndex, this, "referenced curve");
        }
    }

    public override string ToString() => $"[{Index}] {Geometry}";
}

public sealed class AttributeEntity : Entity
{
    public int NextIndex { get; init; } = -1;
    public AttributeEntity? Next { get; private set; }

    public int PrevIndex { get; init; } = -1;
    public AttributeEntity? Prev { get; private set; }

    public int OwnerIndex { get; init; } = -1;
    public Entity? Owner { get; private set; }

    public IReadOnlyList<SabToken> Data { get; init; } = [];
    /// <summary>
    /// Each token uses its stored text form, falling back to its default rendering, and tokens are
    /// joined with single spaces.
    /// </summary>
    public string DataText => string.Join(" ", Data.Select(t => t.TextForm ?? t.DefaultText()));

    internal override void Link(SabDocument document)
    {
        base.Link(document);
        Next = document.Get<AttributeEntity>(NextIndex, this, "next attribute");
        Prev = document.Get<AttributeEntity>(PrevIndex, this, "previous attribute");
        Owner = document.Get<Entity>(OwnerIndex, this, "owner");
    }

    public override string ToString() => $"[{Index}] {TypeName} {DataText}";
}

/// <summary>
/// Records of unrecognised type keep only the base entity data.
/// </summary>
public sealed class UnknownEntity : Entity;
