using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A JSON object of named entries, changed one entry at a time and serialized back.
/// </summary>
public class DynamicSettings(string? json)
{
    private readonly JObject _settings = string.IsNullOrWhiteSpace(json) ? new JObject() : JObject.Parse(json);

    public DynamicSettings Update(string key, object value)
    {
        _settings[key] = JToken.FromObject(value);
        return this;
    }

    public string Serialize() => _settings.ToString(Formatting.None);
}
