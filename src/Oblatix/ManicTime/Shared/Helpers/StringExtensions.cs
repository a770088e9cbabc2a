using System;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringExtensions
{
    /// <summary>
    /// Lower-cases the first character only, so ToPascalCase gives the text back.
    /// </summary>
    public static string ToCamelCase(this string text) =>
        text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text[1..];

    public static string ToPascalCase(this string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    public static bool EqualsIgnoringCase(this string? text, string? other) =>
        string.Equals(text, other, StringComparison.OrdinalIgnoreCase);
}
