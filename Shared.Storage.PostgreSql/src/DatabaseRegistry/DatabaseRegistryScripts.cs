/*
 * Loads the registry table's creation script from an embedded resource once, when the class is
 * first used.
 */
using System.Reflection;
using Oblatix.CyveTor.Shared;

namespace Shared.Storage.PostgreSql.DatabaseRegistry;

public static class DatabaseRegistryScripts
{
	public static readonly string CreateDatabaseRegistry = ResourceHelper.GetStringResource("DatabaseRegistry.Scripts.CreateDatabaseRegistry.sql", (Assembly)null);
}
