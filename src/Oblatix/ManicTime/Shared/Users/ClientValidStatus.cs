/*
 * The result of a client check, written to and read from JSON by name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.ManicTime.Shared.Users;

[JsonConverter(typeof(StringEnumConverter))]
public enum ClientValidStatus
{
    Invalid,
    Valid,
    ValidButNeedsCredentials
}
