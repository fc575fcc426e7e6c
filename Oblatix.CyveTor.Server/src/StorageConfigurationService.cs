using Autofac;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Server;

/// <summary>
/// Registers the database services of the provider named by the setting "database.provider"
/// ("PostgreSql", "MsSql"; the default when unset): the classes marked
/// [DatabaseServiceProvider(provider, databaseType)] in the loaded storage plugins.
/// </summary>
public static class StorageConfigurationService
{
    public static string GetProviderName(DynamicSettings settings, string defaultProviderName)
    {
        var provider = settings.Get<string?>("database.provider");
        return string.IsNullOrWhiteSpace(provider) ? defaultProviderName : provider;
    }

    /// <summary>
    /// Throws when no loaded storage plugin serves the provider.
    /// </summary>
    public static void Configure(ContainerBuilder builder, DynamicSettings settings, string defaultProviderName)
    {
        var providerName = GetProviderName(settings, defaultProviderName);
        var serviceProviders = FindDatabaseServiceProviders()
            .Where(p => string.Equals(p.Attribute.Provider, providerName, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (serviceProviders.Length == 0)
        {
            var known = FindDatabaseServiceProviders().Select(p => p.Attribute.Provider).Distinct(StringComparer.OrdinalIgnoreCase);
            throw new InvalidOperationException(
                $"No storage plugin provides the database provider '{providerName}' (setting database.provider). Available: {string.Join(", ", known)}.");
        }

        foreach (var (_, type) in serviceProviders)
            ((IDatabaseServiceProvider)Activator.CreateInstance(type)!).RegisterServices(builder);
    }

    /// <summary>
    /// The database service providers of the assemblies loaded in the process (the storage
    /// plugins are loaded by PluginLoadService).
    /// </summary>
    public static (DatabaseServiceProviderAttribute Attribute, Type Type)[] FindDatabaseServiceProviders()
    {
        return AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic)
            .SelectMany(GetTypes)
            .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IDatabaseServiceProvider).IsAssignableFrom(t))
            .SelectMany(t => t.GetCustomAttributes(typeof(DatabaseServiceProviderAttribute), false)
                .Cast<DatabaseServiceProviderAttribute>()
                .Select(a => (a, t)))
            .ToArray();
    }

    private static IEnumerable<Type> GetTypes(System.Reflection.Assembly assembly)
    {
        if (!assembly.GetReferencedAssemblies().Any(r => r.Name == typeof(IDatabaseServiceProvider).Assembly.GetName().Name))
            return [];
        try
        {
            return assembly.GetTypes();
        }
        catch (System.Reflection.ReflectionTypeLoadException ex)
        {
            return ex.Types.OfType<Type>();
        }
    }
}
