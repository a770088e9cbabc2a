using System;

namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// Marks a UI request type and says who may send it.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute(UiRequestAccess access) : Attribute
{
    public UiRequestAccess Access { get; } = access;
}
