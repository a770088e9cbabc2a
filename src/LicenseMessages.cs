/// <summary>
/// Trace texts of the licence helpers. DefaultMessage takes the error message and the file path.
/// </summary>
internal static class LicenseMessages
{
    public const string DefaultTitle = "Licence file error";

    public const string DefaultMessage = "{0} (file: {1})";
}
