using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The settings shared with client computers. Global is a JSON object of named entries.
/// </summary>
public record ClientSettings(string? Global)
{
    /// <summary>
    /// Null when no global entries are stored.
    /// </summary>
    public ClientSettingsGlobalDto? DeserializeGlobal() =>
        string.IsNullOrWhiteSpace(Global)
            ? null
            : new ClientSettingsGlobalDto
            {
                // The key that ClientLicensingUpdater writes the licensing entry under.
                Licensing = JObject.Parse(Global)[StringConstants.Get(34774)]?.ToObject<ClientSettingsLicensingDto>()
            };
}
