using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Server;

internal static class FlagSetter
{
    /// <summary>
    /// Tells the compiler's null analysis that the value is not null; checks nothing at run time.
    /// </summary>
    public static void NotNull<T>([NotNull] T? value) where T : class
    {
    }
}
