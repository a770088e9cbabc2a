using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Looks after the stored screenshots, kept in one folder for each user id.
/// </summary>
public class ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
{
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            var userDir = Path.Combine(ScreenshotStorageConfigurationService.GetScreenshotsDir(globalAppSettings.GetSnapshot()), userId);
            if (Directory.Exists(userDir))
                Directory.Delete(userDir, true);
        }, cancellationToken);
}
