using System.Collections.Generic;

namespace Dwg2Step.Core;

/// <summary>
/// The normalisation contract over body/component/NAUO.
/// </summary>
public interface IProduct
{
    string Name { get; }
    RepVariant Variant { get; }

    int BodyCount { get; }
    /// <summary>
    /// Valid indices run from zero to BodyCount minus one; Component and Nauo follow the same rule
    /// with their counts.
    /// </summary>
    IBrepNode Body(int i);

    int ComponentCount { get; }
    IProduct Component(int i);

    int NauoCount { get; }
    INauo Nauo(int i);

    /// <summary>
    /// Pairs are yielded in sequence, so one key may appear more than once.
    /// </summary>
    IEnumerable<KeyValuePair<string, string>> Metadata { get; }

    /// <summary>The STEP item this product was written as.</summary>
    object? WrittenAs { get; set; }
}
