using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

public static class UserEmailReportSettingsExtensions
{
    private const string UserEmailReportsKey = "UserEmailReports";

    /// <summary>
    /// Removes the e-mail reports of a user who no longer exists.
    /// </summary>
    public static void CollectUserEmailReportGarbage(this IGlobalAppSettingsUpdater settings, int userId, ILogger logger)
    {
        var reports = settings.Get<List<UserEmailReport>>(UserEmailReportsKey);
        // A missing list counts as zero removed, so nothing is written.
        var removed = reports?.RemoveAll(r => r.UserId == userId) ?? 0;
        if (removed > 0)
        {
            // Written back only when something was removed, so an unchanged list is never set
            // again.
            settings.Set(UserEmailReportsKey, reports);
            logger.LogInformation("Removed {Count} e-mail reports of user {UserId}", removed, userId);
        }
    }
}

public record UserEmailReport(int UserId);
