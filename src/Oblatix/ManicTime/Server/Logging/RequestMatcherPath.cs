/*
 * Holds one configured path pattern and tests request paths against it. The pattern is either
 * exact or a prefix that ends in '*'.
 */
namespace Oblatix.ManicTime.Server.Logging;

public record RequestMatcherPath(string Path, string? StartsWithPath)
{
    public static RequestMatcherPath Parse(string path)
    {
        if (path.Length > 0 && path[^1] == '*')
        {
            return new RequestMatcherPath(path[..^1].TrimEnd('/'), path[..^1]);
        }

        return new RequestMatcherPath(path.TrimEnd('/'), null);
    }

    public bool Matches(string path) => Path == path || (StartsWithPath != null && path.StartsWith(StartsWithPath));
}
