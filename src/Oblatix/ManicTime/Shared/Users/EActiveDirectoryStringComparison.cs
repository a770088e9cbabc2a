using System;

namespace Oblatix.ManicTime.Shared.Users;

public enum EActiveDirectoryStringComparison
{
    OrdinalIgnoreCase
}

public static class ActiveDirectoryStringExtensions
{
    /// <summary>
    /// Compares directory values such as security identifiers; ignoring case is the one comparison.
    /// </summary>
    public static bool Equals(this string value, string? other, EActiveDirectoryStringComparison comparison) =>
        string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
}
