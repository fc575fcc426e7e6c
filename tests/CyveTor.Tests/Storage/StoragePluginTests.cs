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
        Assert.Contains(loaded, a => a.GetName().Name == "Shared.Storage.PostgreSql");

        // The provider name matches ignoring case; the default applies when the setting is unset.
        StorageConfigurationService.Configure(new ContainerBuilder(), DynamicSettings.Empty.Update("database.provider", "postgresql"), "SQLite");
        StorageConfigurationService.Configure(new ContainerBuilder(), DynamicSettings.Empty, "PostgreSql");

        var error = Assert.Throws<InvalidOperationException>(() =>
            StorageConfigurationService.Configure(new ContainerBuilder(), DynamicSettings.Empty, "SQLite"));
        Assert.Contains("'SQLite'", error.Message);
    }
}
