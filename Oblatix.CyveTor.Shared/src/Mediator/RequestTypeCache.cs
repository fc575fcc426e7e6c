using System.Reflection;

namespace Oblatix.CyveTor.Shared.Mediator;

/// <summary>
/// Finds a request type by its class name (the name the web app posts to ui-api/requests/{name})
/// among the request types of the given assemblies.
/// </summary>
public class RequestTypeCache
{
    private readonly Lazy<IReadOnlyDictionary<string, Type>> _types;

    public RequestTypeCache(IEnumerable<Assembly> assemblies)
    {
        var assemblyList = assemblies.Distinct().ToArray();
        _types = new Lazy<IReadOnlyDictionary<string, Type>>(() => Load(assemblyList));
    }

    /// <summary>
    /// Returns null for a name that no request type has.
    /// </summary>
    public Type? GetType(string requestName)
    {
        if (string.IsNullOrEmpty(requestName)) return null;
        return _types.Value.TryGetValue(requestName, out var type) ? type : null;
    }

    public static bool IsRequestType(Type type) =>
        type is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false } || type is { IsValueType: true, IsGenericTypeDefinition: false }
            ? type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>))
            : false;

    private static IReadOnlyDictionary<string, Type> Load(IEnumerable<Assembly> assemblies)
    {
        var types = new Dictionary<string, Type>(StringComparer.Ordinal);
        foreach (var type in assemblies.SelectMany(GetLoadableTypes).Where(IsRequestType))
        {
            // Two request types of one name: the one marked as a UI request wins.
            if (!types.TryGetValue(type.Name, out var existing) ||
                (existing.GetCustomAttribute<Ui.UiRequestAttribute>() is null && type.GetCustomAttribute<Ui.UiRequestAttribute>() is not null))
                types[type.Name] = type;
        }
        return types;
    }

    private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.Where(t => t is not null)!;
        }
    }
}
