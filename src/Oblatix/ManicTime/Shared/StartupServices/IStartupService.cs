using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// A service that the start runs before the server answers requests.
/// </summary>
public interface IStartupService
{
    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
