/*
 * Drives a database connection form during setup. Initialization loads translations, accepts only
 * the MsSql or PostgreSql provider from the shared DatabaseSetupState and fills default field
 * values. OnOk then validates the form, builds a DatabaseSetupConnectionInfo and asks
 * DatabaseConnectionHandler either to create the databases or to use existing ones, depending on
 * the newDb query flag. It navigates to whatever URL the handler returns, and shows a translated
 * error on failure.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

public partial class DatabaseSettings : ComponentBase
{
    public string CoreDbName = "";
    public Translation? Translation;
    public string ReportsDbName = "";
    public bool WasFormValidated;
    public string Password = "";
    public bool IsLoading;
    public string Username = "";
    public string? ErrorMessage;
    /// <summary>
    /// Stays null until OnInitializedAsync assigns it, so OnOk relies on initialization having
    /// completed.
    /// </summary>
    public CancellationTokenSource CancellationTokenSource = null!;

    private string? _databaseProvider;

    public string? ServerName { get; set; }

    /// <summary>
    /// Read from the "newDb" query string and used by OnOk to choose between the create path and
    /// the existing-database path.
    /// </summary>
    [Parameter, SupplyParameterFromQuery(Name = "newDb")]
    public bool NewDatabase { get; set; }

    [Inject] public required NavigationManager NavigationManager { get; set; }

    [Inject] public required ILogger<DatabaseSettings> Logger { get; set; }
    [Inject] public required TranslationCache TranslationCache { get; set; }
    [Inject] public required DatabaseConnectionHandler DatabaseConnectionHandler { get; set; }
    [Inject] public required DatabaseSetupState DatabaseSetupState { get; set; }
    [Inject] public required DatabaseConnectionHandling.ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }


    protected override async Task OnInitializedAsync()
    {
        IsLoading = true;
        // Renders the loading state before the translation is awaited.
        await InvokeAsync(StateHasChanged);

        try
        {
            // Set default values
            Translation = await TranslationCache.GetTranslationAsync(false);

            // Any other provider value throws. The catch below recognises that exception and
            // redirects to provider selection.
            switch (DatabaseSetupState.DatabaseProvider)
            {
                case "MsSql":
                case "PostgreSql":
                    _databaseProvider = DatabaseSetupState.DatabaseProvider;
                    break;
                default:
                    throw new InvalidOperationException("Database provider not supported: " + DatabaseSetupState.DatabaseProvider);
            }

            // Falls back to a default per provider when setup state has no server, for example
            // "localhost:5432" for PostgreSql.
            ServerName = DatabaseSetupState.ServerName ??
                         (DatabaseSetupState.DatabaseProvider == "MsSql" ? "localhost" : "localhost:5432");

            CancellationTokenSource = new CancellationTokenSource();
            CoreDbName = DatabaseTypeFullName.CyveTorCore;
            ReportsDbName = DatabaseTypeFullName.CyveTorReports;
            Username = "cyvetoruser";
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);

            // Matches on message text, so only the unsupported-provider exception redirects. Any
            // other failure is just logged, and the fields keep whatever values were set before
            // it.
            if (e.Message.Contains("Database provider not supported"))
            {
                NavigationManager.NavigateTo(Urls.DatabaseProviders());
            }
        }
        finally
        {
            IsLoading = false;
            await base.OnInitializedAsync();
        }
    }


    protected override bool ShouldRender()
    {
        // Forces rendering while loading, even if the base implementation would skip it.
        return base.ShouldRender() || IsLoading;
    }

    public async Task OnOk()
    {
        // An invalid form returns without clearing ErrorMessage, so the identical-names message
        // set during validation stays visible.
        if (!IsFormValid())
        {
            return;
        }

        IsLoading = true;
        ErrorMessage = string.Empty;
        await InvokeAsync(StateHasChanged);

        try
        {
            // Replaces a cancelled source so the handler is not started with a token that is
            // already cancelled.
            if (CancellationTokenSource.IsCancellationRequested)
            {
                CancellationTokenSource = new CancellationTokenSource();
            }

            // The null-forgiving operators assume initialization set the provider and server name.
            var connectionInfo = new DatabaseSetupConnectionInfo(_databaseProvider!,
                                                                 ServerName!,
                                                                 Username,
                                                                 Password,
                                                                 CoreDbName,
                                                                 ReportsDbName);

            // Only the create path passes the admin credentials held in the setup state.
            var navigationUrl = NewDatabase
                ? await DatabaseConnectionHandler.HandleCreateDatabaseAndGetNavigationUrl(
                    connectionInfo,
                    DatabaseSetupState.AdminUsername!,
                    DatabaseSetupState.AdminPassword!,
                    CancellationTokenSource.Token)
                : await DatabaseConnectionHandler.HandleExistingDatabaseAndGetNavigationUrl(
                    connectionInfo,
                    CancellationTokenSource.Token);

            NavigationManager.NavigateTo(navigationUrl);
        }
        catch (Exception e)
        {
            // The page stays open with a translated message built from the exception.
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);

            Logger.LogError(e, e.Message);
        }
        finally
        {
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    bool IsFormValid()
    {
        // This is necessary, in order to show custom error messages
        WasFormValidated = true;

        // Checked first, so two non-empty names such as "X" and "X" set a message and fail. An
        // empty field fails further down with no message.
        if (!string.IsNullOrEmpty(CoreDbName) &&
            !string.IsNullOrEmpty(ReportsDbName) &&
            CoreDbName == ReportsDbName)
        {
            ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.namesOfDbCanNotBeIdentical");

            return false;
        }

        return !string.IsNullOrEmpty(ServerName) &&
               !string.IsNullOrEmpty(CoreDbName) &&
               !string.IsNullOrEmpty(ReportsDbName) &&
               !string.IsNullOrEmpty(Username) &&
               !string.IsNullOrEmpty(Password);
    }
}
