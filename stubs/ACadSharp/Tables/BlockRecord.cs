// Stand-in for ACadSharp's BlockRecord, Layer and Block (the ACadSharp package is not served by the registry here).
using ACadSharp.Entities;

namespace ACadSharp.Tables;

/// <summary>A block definition, model space included, with the entities it holds.</summary>
public sealed class BlockRecord(string name)
{
    public const string ModelSpaceName = "*Model_Space";

    public string Name { get; } = name;

    public List<Entity> Entities { get; } = new();

    /// <summary>The BLOCK entity that opens the definition; null when the drawing has none.</summary>
    public Blocks.Block? BlockEntity { get; set; }
}

/// <summary>A layer, with its colour.</summary>
public sealed class Layer
{
    public Color Color { get; set; } = new(7);
}
