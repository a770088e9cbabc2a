using System.Reflection;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// The server's web host: Kestrel on the URL from the settings.
/// </summary>
public interface IWebHost
{
    string Url { get; }

    void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter)
        where TStartup : class;

    bool Start();

    void Stop(string reason);
}
