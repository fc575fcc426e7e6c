using Oblatix.CyveTor.Shared;

namespace Shared.Storage.Sqlite.DatabaseRegistry;

public static class DatabaseRegistryScripts
{
	/// <summary>
	/// Loaded once, when the type is first used, from an embedded resource.
	/// </summary>
	public static readonly string CreateDatabaseRegistry = ResourceHelper.GetStringResource("DatabaseRegistry.Scripts.CreateDatabaseRegistry.sql");
}
