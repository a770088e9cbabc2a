/// <summary>
/// What a licence token holds: the trial (the default) or a licence name and key.
/// </summary>
internal enum LicenseKind
{
    NoLicenseKey,
    KeyValueLicenseKey
}
