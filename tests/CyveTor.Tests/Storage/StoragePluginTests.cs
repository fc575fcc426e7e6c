using Autofac;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared;
using Xunit;

namespace CyveTor.Tests.Storage;

public class StoragePluginTests
{
    [Fact]
    public void TheStoragePluginIsLoadedFromItsFolderAndTheConfiguredProviderIsChosen()
    {
        var loaded = PostgreSqlTestDatabase.LoadStoragePlugin();
        Assert.Subset(loaded.Select(a => a.GetName().Name).ToHashSet(), new HashSet<string?> { "Shared.Storage.PostgreSql", "Shared.Storage.Sqlite" });

        // The provider name matches ignoring case; the default applies when the setting is unset.
        StorageConfigurationService.Configure(new ContainerBuilder(), DynamicSettings.Empty.Update("database.provider", "postgresql"), "SQLite");
        StorageConfigurationService.Configure(new ContainerBuilder(), DynamicSettings.Empty, "SQLite");

        var error = Assert.Throws<InvalidOperationException>(() =>
            StorageConfigurationService.Configure(new ContainerBuilder(), DynamicSettings.Empty, "Oracle"));
        Assert.Contains("'Oracle'", error.Message);
    }
}
