namespace Dwg2Step.Core;

/// <summary>
/// Exposes the key identifying a shared instance.
/// </summary>
public interface IInstance
{
    /// <summary>
    /// Instances with equal keys are treated as one shared instance.
    /// </summary>
    object InstanceKey { get; }
}
