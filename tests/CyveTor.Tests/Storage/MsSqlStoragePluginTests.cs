using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;
using Xunit;

namespace CyveTor.Tests.Storage;

/// <summary>
/// The SQL Server storage part (no SQL Server runs here): loaded from its folder beside the server,
/// database.provider=MsSql finds a registration for every database kind that PostgreSQL has. (Its
/// SQL scripts are not in the repository, so registering them fails; see the README.)
/// </summary>
public class MsSqlStoragePluginTests
{
    [Fact]
    public void TheMsSqlProviderRegistersEveryDatabaseKind()
    {
        var bin = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var project = bin;
        while (!File.Exists(Path.Combine(project, "CyveTor.sln")))
            project = Path.GetDirectoryName(project)!;
        var source = Path.Combine(project, "007_OblatixCyveTorServer", "bin", Path.GetFileName(Path.GetDirectoryName(bin))!, Path.GetFileName(bin), "Plugins", "Storage.MsSql");
        var pluginsDir = Directory.CreateTempSubdirectory("cyvetor-mssql-plugins-").FullName;
        var pluginDir = Directory.CreateDirectory(Path.Combine(pluginsDir, "Storage.MsSql")).FullName;
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(pluginDir, Path.GetFileName(file)));
        new ServiceProviderService(new PluginManager(pluginsDir)).LoadAndRegisterServiceProviders(null, ["Storage"]).ToArray();
        PostgreSqlTestDatabase.LoadStoragePlugin();

        string[] KindsOf(string provider) => StorageConfigurationService.FindDatabaseServiceProviders()
            .Where(p => p.Attribute.Provider == provider).Select(p => p.Attribute.DatabaseType).Order().ToArray();
        Assert.Equal(KindsOf(PostgreSqlTestDatabase.PostgreSql), KindsOf("MsSql"));
    }
}
