namespace Oblatix.ManicTime.Server.AppSettings;

/// <summary>
/// Values of the AuthenticationType setting.
/// </summary>
public static class AuthenticationType
{
    public const string Windows = "Windows";
}
