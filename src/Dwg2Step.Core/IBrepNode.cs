using System.Collections.Generic;

namespace Dwg2Step.Core;

/// <summary>
/// The normalisation contract over geometry/topology records.
/// </summary>
public interface IBrepNode
{
    /// <summary>
    /// Kind is the discriminant to read before casting a node to a narrower interface such as
    /// ISolid.
    /// </summary>
    GeomKind Kind { get; }

    /// <summary>Topology/parametric sub-records as (node, orientation) pairs.</summary>
    IReadOnlyList<(IBrepNode Node, Orientation Sense)> Children { get; }

    /// <summary>
    /// The emitted STEP item for this node; null until emitted.
    /// </summary>
    object? WrittenAs { get; set; }
}

/// <summary>
/// A solid body with its own body frame.
/// </summary>
public interface ISolid : IBrepNode
{
    AxisPlacement BodyFrame { get; }
}
