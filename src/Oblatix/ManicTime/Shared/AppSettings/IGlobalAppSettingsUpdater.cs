using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Changes a copy of one settings scope; only CommitAsync stores the changes.
/// </summary>
public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    void Set<T>(string key, T value);

    void Delete(string key);

    Task CommitAsync(CancellationToken cancellationToken = default);
}
