/// <summary>
/// Pairs a license token with its details. Default uses the empty token.
/// </summary>
internal record SettingsRecord(LicenseToken Scope, LicenseDetails Options)
{
    public static readonly SettingsRecord Default =
        new(LicenseToken.Empty, new LicenseDetails(false, null, IntConstants.ymi(6), null));
}
