using System.Reflection;

namespace Oblatix.CyveTor.Shared.Mediator;

public static class RequestTypeExtensions
{
    /// <summary>
    /// The type's attribute of type T (inherited ones included), or null.
    /// </summary>
    public static T? GetCustomAttribute<T>(this Type type) where T : Attribute =>
        type.GetTypeInfo().GetCustomAttribute<T>(inherit: true);

    /// <summary>
    /// The closed forms of an open generic interface (such as IAsyncEnumerable&lt;&gt;) that the type
    /// implements or is; for a closed interface, that interface if the type implements it.
    /// </summary>
    public static IEnumerable<Type> EnumerateInterfaceTypes(this Type type, Type interfaceType)
    {
        var interfaces = type.IsInterface ? type.GetInterfaces().Prepend(type) : type.GetInterfaces();
        return interfaceType.IsGenericTypeDefinition
            ? interfaces.Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == interfaceType)
            : interfaces.Where(i => i == interfaceType);
    }
}
