/*
 * Finds one attribute of type T on a type, and searches its base classes too when inherit is true.
 */
using System;
using System.Reflection;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class TypeExtensions
{
    public static T? GetCustomAttribute<T>(this Type type, bool inherit) where T : Attribute =>
        CustomAttributeExtensions.GetCustomAttribute<T>(type, inherit);
}
