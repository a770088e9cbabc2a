using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// The UI request types of an assembly, those marked with UiRequestAttribute, by type name,
/// ignoring case.
/// </summary>
public class RequestTypeCache(Assembly assembly)
{
    private readonly Dictionary<string, Type> _types = assembly.GetTypes()
        .Where(t => t.IsDefined(typeof(UiRequestAttribute), false))
        .ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

    public Type? GetType(string name) => _types.GetValueOrDefault(name);
}
