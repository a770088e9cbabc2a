namespace Oblatix.ManicTime.Server;

internal class ClientSettingsService
{
    /// <summary>
    /// The details of the licence with this name and key, or null when the key is not valid.
    /// </summary>
    public LicenseDetails? FindLicenseDetails(string? licenseName, string? licenseKey) =>
        LicenseKeyValidation.Validate(licenseName, licenseKey);
}
