using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public static class DeploymentContentExtensions
{
    /// <summary>
    /// The stored client deployment content, or null when none is stored.
    /// </summary>
    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<DeploymentFileDto>("DeploymentContent");
}
