/*
 * Global client settings payload; it holds only optional licensing settings.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsGlobalDto
{
    public ClientSettingsLicensingDto? Licensing { get; set; }
}
