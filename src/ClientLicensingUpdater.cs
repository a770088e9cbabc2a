/*
 * Checks a license token and saves it in the global client settings. A key-value license key must
 * first match license details held by the client settings service. The token is then formatted
 * into a licensing DTO, written into the global settings under a fixed key, and committed through
 * a global-scope updater.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using System;
using System.Threading;
using System.Threading.Tasks;

internal class ClientLicensingUpdater(
    GlobalAppSettings globalAppSettings,
    ClientSettingsService clientSettingsService)
{
    public async Task UpdateLicensingAsync(LicenseToken token, CancellationToken cancellationToken = default)
    {
        if (token.Kind == LicenseKind.KeyValueLicenseKey)
        {
            var licenseDetails = clientSettingsService.FindLicenseDetails(token.Prefix, token.Suffix);
            if (licenseDetails == null)
            {
                throw new InvalidOperationException(StringConstants.Get(34813));
            }
        }

        var licensing = new ClientSettingsLicensingDto
        {
            License = token.Format()
        };

        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var clientSettings = updater.GetClientSettings();
        // The `with` copy replaces only Global, so other client settings stay as they were. The
        // global JSON is parsed, its licensing entry is replaced, and it is serialized again.
        updater.SetClientSettings(clientSettings with
        {
            Global = new DynamicSettings(clientSettings.Global).Update(StringConstants.Get(34774), licensing).Serialize()
        });
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
