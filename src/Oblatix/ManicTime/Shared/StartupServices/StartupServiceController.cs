using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.StartupServices;

public class StartupServiceController(IEnumerable<IStartupService> startupServices)
{
    public async Task StartAllServicesAsync(CancellationToken cancellationToken)
    {
        foreach (var startupService in startupServices)
        {
            await startupService.StartAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Stops the services in the reverse order of their start, each within what is left of the
    /// timeout.
    /// </summary>
    public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        foreach (var startupService in startupServices.Reverse())
        {
            await startupService.StopAsync(timeoutSource.Token).ConfigureAwait(false);
        }
    }
}
