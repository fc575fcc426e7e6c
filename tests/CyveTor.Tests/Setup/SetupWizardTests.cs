using Bunit;
using CyveTor.Tests.Storage;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Setup;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.Pages;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Language;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.PortNumber;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.SetLicense;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Xunit;
using SetupIndex = Oblatix.CyveTor.Server.Setup.Pages.Index.Index;

namespace CyveTor.Tests.Setup;

/// <summary>
/// The wizard's database, administrator and licence pages over a PostgreSQL database of the test:
/// the setup host as the setup command builds it, its pages rendered with bUnit in place of a browser.
/// </summary>
public sealed class SetupWizardTests : IAsyncLifetime
{
    private readonly PostgreSqlTestDatabase _database = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("cyvetor-setup-").FullName;
    private readonly NpgsqlConnectionStringBuilder _server = new(PostgreSqlTestDatabase.ServerConnectionString);
    private WebApplication _app = null!;
    private BunitContext _browser = null!;

    public async Task InitializeAsync()
    {
        await _database.InitializeAsync();
        PostgreSqlTestDatabase.LoadStoragePlugin();
        var appSettings = new GlobalAppSettings();
        appSettings.AddReadOnlySource(new MemorySettingsSource(_database.Settings.Update("paths.dataDir", Path.Combine(_dir, "Data"))));
        _app = SetupHost.Build(appSettings, new ServerStartupArguments(["setup"]),
            new FileLoggerWriter(Path.Combine(_dir, "setup.log"), 1, writeToConsole: false));
        _browser = new BunitContext();
        _browser.JSInterop.Mode = JSRuntimeMode.Loose;
        _browser.Services.AddFallbackServiceProvider(_app.Services);
    }

    public async Task DisposeAsync()
    {
        await _browser.DisposeAsync();
        await _app.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await _database.DisposeAsync();
    }

    [Fact]
    public async Task TheDatabasePageCreatesTheDatabasesAndTheirOwnerWithTheAdministratorsCredentials()
    {
        var suffix = Guid.NewGuid().ToString("N")[..8];
        var connectionInfo = new DatabaseSetupConnectionInfo("PostgreSql", $"{_server.Host}:{_server.Port}",
            "cyvetor_setup_user_" + suffix, "Owner-Pass1", "cyvetor_setup_core_" + suffix, "cyvetor_setup_reports_" + suffix);
        using var provider = _app.Services.GetRequiredService<DatabaseServiceProviderFactory>().Create("PostgreSql");
        var setupService = provider.GetRequiredService<DatabaseSetupService>();
        try
        {
            await Assert.ThrowsAsync<PostgresException>(() => setupService.CreateDatabaseAsync(connectionInfo, _server.Username!, "wrong"));

            await setupService.CreateDatabaseAsync(connectionInfo, _server.Username!, _server.Password!);

            await using var owner = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(PostgreSqlTestDatabase.ServerConnectionString)
                { Database = connectionInfo.ReportsDatabaseName, Username = connectionInfo.Username, Password = connectionInfo.Password, Pooling = false }.ConnectionString);
            await owner.OpenAsync();
            var databases = await new NpgsqlCommand(
                "select count(*) from pg_database d join pg_roles r on r.oid = d.datdba where r.rolname = @owner", owner)
                { Parameters = { new("owner", connectionInfo.Username) } }.ExecuteScalarAsync();
            Assert.Equal(2L, databases);
        }
        finally
        {
            await using var admin = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(PostgreSqlTestDatabase.ServerConnectionString) { Database = "postgres", Pooling = false }.ConnectionString);
            await admin.OpenAsync();
            NpgsqlConnection.ClearAllPools();
            foreach (var name in new[] { connectionInfo.CoreDatabaseName, connectionInfo.ReportsDatabaseName })
                await new NpgsqlCommand($"drop database if exists {name} with (force)", admin).ExecuteNonQueryAsync();
            await new NpgsqlCommand($"drop role if exists {connectionInfo.Username}", admin).ExecuteNonQueryAsync();
        }
    }

    [Fact]
    public async Task TheCredentialsPageRefusesAWrongPassword()
    {
        _app.Services.GetRequiredService<DatabaseSetupState>().DatabaseProvider = "PostgreSql";
        var page = _browser.Render<DatabaseAdministratorCredentials>();

        // The fields are bound to the page (its defaults shown), and what is typed reaches it.
        page.WaitForAssertion(() => Assert.Equal("localhost:5432", page.Find("input[type=text]").GetAttribute("value")));
        page.Find("input[type=text]").Change($"{_server.Host}:{_server.Port}");
        page.Find("input[type=password]").Change("wrong");
        page.Find("button.btn-green-fill").Click();

        page.WaitForAssertion(() => Assert.Contains("28P01", page.Find("p.input-error-message").TextContent), TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task AnExistingDatabaseIsInitialisedAndTheLicencePageRefusesAMadeUpKeyAndTakesTheTrial()
    {
        await UseTheExistingDatabaseAsync();
        var navigation = _browser.Services.GetRequiredService<NavigationManager>();
        navigation.NavigateTo(Oblatix.CyveTor.Server.Setup.Urls.License());
        var page = _browser.Render<SetLicense>();

        page.WaitForAssertion(() => page.Find("input[value=License]"));
        page.Find("input[value=License]").Change("License");
        page.Find("#name").Change("Example Ltd");
        page.Find("#licenseKey").Change("ABCD-EFGH-1234-5678");
        page.Find("button.btn-green-fill").Click();
        page.WaitForAssertion(() => Assert.Equal("Invalid license data", page.Find("p.input-error-message").TextContent.Trim()), TimeSpan.FromSeconds(30));

        page.Find("input[value=Trial]").Change("Trial");
        page.Find("button.btn-green-fill").Click();
        page.WaitForAssertion(() => Assert.Equal(navigation.BaseUri, navigation.Uri), TimeSpan.FromSeconds(30));
        // The overview's licence card, as the wizard shows it after the page.
        var licence = _app.Services.GetServices<IConfigSummary>().OfType<SetLicenseConfigSummary>().Single();
        Assert.Equal("Trial license", (await licence.GetViewModelAsync(CancellationToken.None)).Value);
    }

    [Fact]
    public async Task TheAdministratorPageRefusesAWeakPasswordAndAddsTheFirstAdministrator()
    {
        await UseTheExistingDatabaseAsync();
        var page = _browser.Render<AddAdministrator>();

        page.WaitForAssertion(() => page.Find("input[type=text]"));
        await page.InvokeAsync(() => page.Find("input[type=text]").Change("admin@example.com"));
        await page.InvokeAsync(() => page.FindAll("input[type=password]")[0].Change("weak"));
        await page.InvokeAsync(() => page.FindAll("input[type=password]")[1].Change("weak"));
        await page.InvokeAsync(() => page.Find("button.btn-full-width").Click());
        page.WaitForAssertion(() => Assert.Contains("Invalid password", page.Markup), TimeSpan.FromSeconds(30));

        await page.InvokeAsync(() => page.FindAll("input[type=password]")[0].Change("Secret-Pass1"));
        await page.InvokeAsync(() => page.FindAll("input[type=password]")[1].Change("Secret-Pass1"));
        await page.InvokeAsync(() => page.Find("button.btn-full-width").Click());
        page.WaitForAssertion(() => Assert.Contains("admin@example.com", page.Find("textarea").TextContent), TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task TheWizardsPagesShowNoTextThatOnlyNamesItsKey()
    {
        await UseTheExistingDatabaseAsync();
        string Shown<TPage>() where TPage : IComponent
        {
            var page = _browser.Render<TPage>();
            page.WaitForState(() => ((dynamic)page.Instance).Translation != null && !((dynamic)page.Instance).IsLoading, TimeSpan.FromSeconds(30));
            return page.Markup;
        }

        // A placeholder repeats its key: "License title", "Database provider description", ...
        foreach (var shown in new[] { Shown<SetupIndex>(), Shown<Language>(), Shown<DatabaseProviders>(), Shown<PortNumber>(), Shown<SetLicense>() })
            Assert.DoesNotMatch(@"\w (title|description|label|button text|option|warning)\b", shown);
    }

    [Fact]
    public void ALoadingMessageIsShownAlsoWhereThePageHasNoCancelButton()
    {
        var layout = _browser.Render<SettingsLayout>(p => p.Add(l => l.IsLoading, true));
        _app.Services.GetRequiredService<IObserver<LoadingContextChanged>>().OnNext(new LoadingContextChanged("Creating the database"));
        layout.WaitForAssertion(() => Assert.Equal("Creating the database", layout.Find("p.loading-text").TextContent));
    }

    /// <summary>
    /// The database page's "use existing databases": the configured (empty) database is checked
    /// and initialised, and the wizard goes on to its overview.
    /// </summary>
    private async Task UseTheExistingDatabaseAsync()
    {
        var handler = _app.Services.GetRequiredService<DatabaseConnectionHandler>();
        Assert.Equal(Oblatix.CyveTor.Server.Setup.Urls.Index(), await handler.HandleExistingDatabaseAndGetNavigationUrl(_database.Settings, _ => Task.CompletedTask));
        Assert.True(_app.Services.GetRequiredService<ISetupDatabaseServiceProvider>().IsInitialized);
    }
}
