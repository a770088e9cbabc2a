using System;
using System.Collections.Generic;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

public record ActivityTimeInterval(DateTimeOffset Start, DateTimeOffset End)
{
    /// <summary>
    /// An end before the start gives null.
    /// </summary>
    public static ActivityTimeInterval? CreateValidOrNull(DateTimeOffset start, DateTimeOffset end) =>
        end < start ? null : new ActivityTimeInterval(start, end);

    /// <summary>
    /// The "timeInterval" field, an ISO 8601 interval such as
    /// "2020-01-02T03:04:05.0000000+01:00/2020-01-02T04:00:00.0000000+01:00".
    /// </summary>
    public KeyValuePair<string, object> CreateFieldValue() =>
        new("timeInterval", Start.ToString("o") + "/" + End.ToString("o"));
}
