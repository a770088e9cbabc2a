using System.Globalization;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class SettingsScopes
{
    public static readonly SettingsScope Global = new("Global");

    public static SettingsScope User(int userId) => new("User:" + userId.ToString(CultureInfo.InvariantCulture));
}
