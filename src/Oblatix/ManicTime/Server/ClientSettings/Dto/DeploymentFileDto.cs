namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The settings file that client computers are set up with.
/// </summary>
public class DeploymentFileDto
{
    public string? _override { get; set; }
    public ClientSettingsServerDto? Server { get; set; }
}
