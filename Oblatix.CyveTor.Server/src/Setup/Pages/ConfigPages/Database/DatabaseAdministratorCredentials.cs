/*
 * Blazor setup page that collects a database server name and administrator credentials, tests a
 * connection with them, and saves them into the shared DatabaseSetupState. Initialization loads
 * translations and prefills the fields from that state, falling back to provider-dependent
 * defaults. OnOk validates the form and opens a test connection through a service provider built
 * for the chosen provider. It writes the values back and navigates to database settings only if
 * the connection opens; otherwise it shows a translated error and logs it.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.AspNetCore.Components;

// ReSharper disable ValueParameterNotUsed
// ReSharper disable UnusedAutoPropertyAccessor.Global

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

[Route("/databaseAdminCredentials")]
public partial class DatabaseAdministratorCredentials: ComponentBase
{
    [Inject]
    public NavigationManager NavigationManager { get; set; }
    [Inject]
    public ILogger<DatabaseAdministratorCredentials> Logger { get; set; }
    [Inject]
    public TranslationCache TranslationCache { get; set; }
    [Inject]
    public DatabaseServiceProviderFactory DatabaseServiceProviderFactory { get; set; }
    [Inject]
    public DatabaseSetupState DatabaseSetupState { get; set; }

    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }
    
    public Translation? Translation;
    public bool WasFormValidated;
    public string AuthenticationType;
    public string ServerName;
    public string AdminPassword;
    public string AdminUsername;
    public bool IsLoading;
    public string ErrorMessage;
    public CancellationTokenSource CancellationTokenSource;

    protected override async Task OnInitializedAsync()
    {
        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        CancellationTokenSource = new CancellationTokenSource();
        Translation = await TranslationCache.GetTranslationAsync();
        // For any other provider AuthenticationType stays null, so the Windows branches in OnOk
        // and IsFormValid never apply.
        if (DatabaseSetupState.DatabaseProvider == "MsSql")
        {
            AuthenticationType = "Windows";    
        }
        
        // With no saved server, MsSql defaults to "localhost" and any other provider to
        // "localhost:5432".
        ServerName = DatabaseSetupState.ServerName ?? (DatabaseSetupState.DatabaseProvider is "MsSql" ? "localhost" : "localhost:5432");
        AdminUsername = DatabaseSetupState.AdminUsername ?? (DatabaseSetupState.DatabaseProvider is "MsSql" ? "" : "postgres");
        AdminPassword = DatabaseSetupState.AdminPassword;
        IsLoading = false;
        await base.OnInitializedAsync();
    }

    protected override bool ShouldRender()
    {
        return base.ShouldRender() || IsLoading;
    }

    async Task OnOk()
    {
        if (!IsFormValid())
        {
            return;
        }

        IsLoading = true;
        ErrorMessage = string.Empty;
        await InvokeAsync(StateHasChanged);
        try
        {
            // Windows authentication sends null credentials, and those nulls are also what gets
            // stored in the setup state below.
            var adminUsername = AuthenticationType == "Windows" ? null : AdminUsername;
            var adminPassword = AuthenticationType == "Windows" ? null : AdminPassword;
            // A failed connection throws, so the state updates and navigation below run only after
            // a successful test.
            await TestConnectionAsync(DatabaseSetupState.DatabaseProvider, ServerName, adminUsername, adminPassword, CancellationTokenSource.Token);
            DatabaseSetupState.ServerName = ServerName;
            DatabaseSetupState.AdminUsername = adminUsername;
            DatabaseSetupState.AdminPassword = adminPassword;
            NavigationManager.NavigateTo(Urls.DatabaseSettings("", true));
        }
        catch (Exception ex)
        {
            // The message stays set because the finally block re-renders after clearing IsLoading.
            ErrorMessage = ErrorMessageHelper.GetMessage(ex, Translation);
            Logger.LogError(ex, null);
        }
        finally
        {
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    bool IsFormValid()
    {
        // Marks that validation has run; the re-render requested here is not awaited.
        WasFormValidated = true;
        InvokeAsync(StateHasChanged);
        // Requires a server name plus either a non-empty username and password, or Windows
        // authentication on MsSql; for example, MsSql with Windows and an empty username passes.
        return
            !string.IsNullOrEmpty(ServerName)
            && ((!string.IsNullOrEmpty(AdminUsername) && !string.IsNullOrEmpty(AdminPassword)) 
            || (AuthenticationType == "Windows" && DatabaseSetupState.DatabaseProvider == "MsSql"));
    }
    
    public async Task TestConnectionAsync(string databaseProvider, string serverName, string username, string password, CancellationToken cancellationToken = default)
    {
        // Both the service provider and the opened connection are disposed when the method
        // returns; opening the connection is the whole test.
        using var databaseServiceProvider = DatabaseServiceProviderFactory.Create(databaseProvider);
        using var _ = await databaseServiceProvider.GetRequiredService<ISetupDatabaseProvider>().OpenConnectionAsync(serverName, username, password, cancellationToken).ConfigureAwait(false);
    }
}
