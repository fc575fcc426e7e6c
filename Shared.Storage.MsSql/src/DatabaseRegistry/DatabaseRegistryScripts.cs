/*
 * Holds the registry table creation script, read by resource name through ResourceHelper when the
 * class initializes.
 */
using Oblatix.CyveTor.Shared;

namespace Shared.Storage.MsSql.DatabaseRegistry
{
    public static class DatabaseRegistryScripts
    {
        public static readonly string CreateDatabaseRegistry = ResourceHelper.GetStringResource("DatabaseRegistry.Scripts.CreateDatabaseRegistry.sql");
    }
}
