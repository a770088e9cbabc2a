using System;
using System.Globalization;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A change timestamp: a sequence number within a store marked by a random id, so sequences of
/// different stores never compare equal.
/// </summary>
public record RandomSequence(Guid Random, long Sequence)
{
    /// <summary>
    /// URL-safe text, e.g. "0f8fad5bd9cb469fa16570867728950e-42".
    /// </summary>
    public string Format() => Random.ToString("N") + "-" + Sequence.ToString(CultureInfo.InvariantCulture);
}
