using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server;

public static class StorageStartupServiceRegistryExtensions
{
    /// <summary>
    /// The storage startup: the configured provider's services, then the database schemas, the
    /// document stores and the settings kept in the database.
    /// </summary>
    public static IStartupServiceRegistry AddStorageServices(this IStartupServiceRegistry startupServiceRegistry)
    {
        return startupServiceRegistry
            .Add<StorageConfigurationStartupService>()
            .Add<DatabaseInitializationStartupService>();
    }
}
