using System;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The values that the server is started with.
/// </summary>
public static class GlobalAppSettingsExtensions
{
    public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Configuration["DataDir"]!;

    public static string LogsDir(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Configuration["LogsDir"]!;

    public static string Url(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Configuration["Url"] ?? "http://127.0.0.1:8080";

    public static string AuthenticationType(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Configuration["AuthenticationType"] ?? UserType.ManicTime;

    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot snapshot) => string.Equals(snapshot.Configuration["MultitenancyEnabled"], "true", StringComparison.OrdinalIgnoreCase);

    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot snapshot) =>
        DateTime.TryParse(snapshot.Configuration["MinActivityDate"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date) ? date : null;
}
