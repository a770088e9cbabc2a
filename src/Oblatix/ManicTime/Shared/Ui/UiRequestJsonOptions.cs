using System.Text.Json;

namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// The UI's JSON: web defaults (camelCase names, case-insensitive reading). Default is indented;
/// DefaultNotIndented writes one line, as NDJSON needs.
/// </summary>
public static class UiRequestJsonOptions
{
    public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static readonly JsonSerializerOptions DefaultNotIndented = new(Default) { WriteIndented = false };
}
