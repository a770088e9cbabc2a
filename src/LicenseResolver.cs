/*
 * Reads the global client settings' licensing value, parses it into a token, and turns that token
 * into a settings record. The no-key token yields the default record without any lookup. A key
 * token's prefix and suffix are passed to the client settings service, and its result is combined
 * with the token. Resolve returns null whenever parsing or that lookup yields nothing.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseResolver
{
    public LicenseResolver(
        GlobalAppSettings globalAppSettings,
        ClientSettingsService clientSettingsService )
    {
        _globalAppSettings = globalAppSettings;
        _clientSettingsService = clientSettingsService;
    }
    
    
    public SettingsRecord? Resolve()
    {
        // ClientSettingsLicensingDto
        var rawJsonString = _globalAppSettings.GetSnapshotForGlobalScope().GetClientSettings().DeserializeGlobal()?.Licensing;
        FlagSetter.NotNull( rawJsonString );
        
        
        // A null licensing object passes null into Parse, which returns null for null or
        // whitespace input, so Resolve returns null too.
        var licenceRequestDetails = LicenseToken.Parse( rawJsonString?.License );
        // Protection on manual database input
        if ( licenceRequestDetails is null ) return null;

        
        if ( licenceRequestDetails.Kind == LicenseKind.NoLicenseKey ) return SettingsRecord.Default;
        
        
        // Parts may be empty: "abc:" parses to prefix "abc" and an empty suffix, and both are
        // still passed to the lookup.
        var licenceRequestData = _clientSettingsService.FindLicenseDetails( licenceRequestDetails.Prefix, licenceRequestDetails.Suffix );
        // Protection on manual database input or extraction result
        if ( licenceRequestData is null ) return null;
        
        
        return new SettingsRecord( licenceRequestDetails, licenceRequestData );
    }
    
    
    #region Private
    
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ClientSettingsService _clientSettingsService;
    
    #endregion
}
