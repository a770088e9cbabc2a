using System.Collections.Generic;
using Microsoft.Extensions.Configuration;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A read of one settings scope: the stored values, and the values the server was started with.
/// </summary>
public interface IGlobalAppSettingsSnapshot
{
    IConfiguration Configuration { get; }

    T? Get<T>(string key);

    IReadOnlyCollection<string> GetAllRootKeys();
}
