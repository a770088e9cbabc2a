using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// The field values of one change-log entity, by camelCase field name.
/// </summary>
public class EntityValues(IDictionary<string, object> values) : ReadOnlyDictionary<string, object>(values)
{
    /// <summary>
    /// Null values are left out; of two values with one name the later wins.
    /// </summary>
    public static EntityValues CreateNonNullValues(IEnumerable<KeyValuePair<string, object>> values)
    {
        var nonNullValues = new Dictionary<string, object>();
        foreach (var (key, value) in values)
        {
            if (value != null)
            {
                nonNullValues[key] = value;
            }
        }

        return new EntityValues(nonNullValues);
    }
}
