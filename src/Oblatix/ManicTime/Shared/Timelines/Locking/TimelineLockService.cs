/*
 * Gives each timeline key its own one-slot semaphore, so updates to one timeline run one at a time
 * while different keys run in parallel. The returned object releases the semaphore when disposed.
 */
using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Shared.Timelines.Locking;

/// <summary>
/// One lock per timeline key, held by one updater at a time.
/// </summary>
public class TimelineLockService
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // A semaphore is kept for each key ever locked.
        var semaphore = _locks.GetOrAdd(timelineKey, _ => new SemaphoreSlim(1, 1));
        if (!await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
        {
            // A wait longer than the timeout throws. The lock is not reentrant, so a holder that
            // asks again for the same key waits.
            throw new TimeoutException("Timeline " + timelineKey + " stayed locked for " + timeout + ".");
        }

        return new Lock(semaphore);
    }

    private sealed class Lock(SemaphoreSlim semaphore) : IDisposable
    {
        public void Dispose() => semaphore.Release();
    }
}
