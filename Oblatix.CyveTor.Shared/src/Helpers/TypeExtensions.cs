using System.Reflection;

namespace Oblatix.CyveTor.Shared.Helpers;

public static class TypeExtensions
{
    /// <summary>True when the type implements the interface (an open generic interface matches any of its forms).</summary>
    public static bool ImplementsInterface<TInterface>(this Type type) => type.ImplementsInterface(typeof(TInterface));

    public static bool ImplementsInterface(this Type type, Type interfaceType) =>
        interfaceType.IsGenericTypeDefinition
            ? type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == interfaceType)
            : interfaceType.IsAssignableFrom(type) && interfaceType.IsInterface;

    /// <summary>The attribute of the type, or null; with <paramref name="inherit"/>, base types count too.</summary>
    public static T? GetCustomAttribute<T>(this TypeInfo type, bool inherit = true) where T : Attribute =>
        CustomAttributeExtensions.GetCustomAttribute<T>(type, inherit);
}
