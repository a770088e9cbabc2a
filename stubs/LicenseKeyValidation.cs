// Stand-in for the licence key validation, whose key data is not part of this source. It refuses
// every key: no name, key, setting or date gets past it.
internal static class LicenseKeyValidation
{
    public static LicenseDetails? Validate(string? licenseName, string? licenseKey) => null;
}
