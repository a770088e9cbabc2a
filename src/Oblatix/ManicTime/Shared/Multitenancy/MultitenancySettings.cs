using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>
/// Whether multitenancy is on, from the values the server is started with.
/// </summary>
public class MultitenancySettings(GlobalAppSettings globalAppSettings) : IMultitenancySettings
{
    public bool Enabled => globalAppSettings.GetSnapshotForGlobalScope().MultitenancyEnabled();
}
