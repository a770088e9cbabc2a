namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsLicensingDto
{
    /// <summary>
    /// A formatted LicenseToken.
    /// </summary>
    public string? License { get; set; }
}
