using System.Reflection;
using System.Text.RegularExpressions;
using CyveTor.Tests.Api;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;
using Xunit;

namespace CyveTor.Tests.Storage;

/// <summary>
/// The SQL Server storage part (no SQL Server runs here): loaded from its folder beside the server,
/// database.provider=MsSql finds a registration for every database kind that PostgreSQL has, and
/// every SQL script it loads parses as T-SQL.
/// </summary>
public class MsSqlStoragePluginTests
{
    private static readonly Lazy<Assembly> Plugin = new(() =>
    {
        var source = Path.Combine(ApiServer.ServerProgramFolder(), "Plugins", "Storage.MsSql");
        var pluginsDir = Directory.CreateTempSubdirectory("cyvetor-mssql-plugins-").FullName;
        var pluginDir = Directory.CreateDirectory(Path.Combine(pluginsDir, "Storage.MsSql")).FullName;
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(pluginDir, Path.GetFileName(file)));
        return new ServiceProviderService(new PluginManager(pluginsDir)).LoadAndRegisterServiceProviders(null, ["Storage"]).Single();
    });

    [Fact]
    public void TheMsSqlProviderRegistersEveryDatabaseKind()
    {
        _ = Plugin.Value;
        PostgreSqlTestDatabase.LoadStoragePlugin();

        string[] KindsOf(string provider) => StorageConfigurationService.FindDatabaseServiceProviders()
            .Where(p => p.Attribute.Provider == provider).Select(p => p.Attribute.DatabaseType).Order().ToArray();
        Assert.Equal(KindsOf(PostgreSqlTestDatabase.PostgreSql), KindsOf("MsSql"));
    }

    [Fact]
    public void EveryScriptParsesAsTSql()
    {
        // Each *Scripts class reads its scripts when first used; a missing one throws there.
        var scripts = Plugin.Value.GetTypes().Where(t => t.Name.EndsWith("Scripts"))
            .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static)).ToArray();
        Assert.Equal(33, scripts.Length);
        foreach (var field in scripts)
        {
            var sql = Regex.Replace((string)field.GetValue(null)!, @"\{\w+\}", "T_");
            new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
            Assert.True(sql.Trim().Length > 0 && errors.Count == 0, $"{field.DeclaringType!.Name}.{field.Name}: {string.Join("; ", errors.Select(e => e.Message))}");
        }
    }
}
