using System;

namespace Oblatix.ManicTime.Shared.Users;

public enum EActiveDirectoryStringComparison
{
    OrdinalIgnoreCase
}

public static class ActiveDirectoryStringExtensions
{
    /// <summary>
    /// Compares directory values such as security identifiers.
    /// </summary>
    public static bool Equals(this string value, string? other, EActiveDirectoryStringComparison comparison) =>
        string.Equals(value, other, comparison switch
        {
            EActiveDirectoryStringComparison.OrdinalIgnoreCase => StringComparison.OrdinalIgnoreCase,
            _ => throw new ArgumentOutOfRangeException(nameof(comparison))
        });
}
