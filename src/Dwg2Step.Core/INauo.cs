namespace Dwg2Step.Core;

/// <summary>
/// An assembly occurrence: parent/child association with its placement.
/// </summary>
public interface INauo
{
    IProduct Parent { get; }
    IProduct Child { get; }
    string InstanceName { get; }
    /// <summary>
    /// This placement positions the child product within the parent's frame.
    /// </summary>
    AxisPlacement Placement { get; }
}
