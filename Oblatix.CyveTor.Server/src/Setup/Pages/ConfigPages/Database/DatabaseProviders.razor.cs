/*
 * Blazor page where a user picks a database provider and chooses between creating a new database
 * or using an existing one. It first loads a translation with a loading flag set. On confirm it
 * checks that a provider is selected, resets the shared setup state and stores the provider there.
 * It then passes the provider and the new-or-existing choice to the connection handler and
 * navigates to the URL it returns. Failures are logged.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

[Route("/databaseProviders")]
public partial class DatabaseProviders : ComponentBase
{
    public Translation? Translation;
    public string? SelectedDatabaseProvider;
    /// <summary>
    /// Starts as true, so a new database is assumed until a change event says otherwise.
    /// </summary>
    private bool _createNewDatabase = true;
    public bool IsLoading;
    public bool WasFormValidated;

    [Inject] public NavigationManager NavigationManager { get; set; } = null!;
    [Inject] public ILogger<DatabaseProviders> Logger { get; set; } = null!;
    [Inject] public TranslationCache TranslationCache { get; set; } = null!;
    [Inject] public DatabaseConnectionHandler DatabaseConnectionHandler { get; set; } = null!;
    [Inject] public DatabaseSetupState DatabaseSetupState { get; set; } = null!;
    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;
    [Inject] public SettingsFileUpdater SettingsFileUpdater { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        IsLoading = true;
        // Re-renders first so the loading state shows while the translation is fetched.
        await InvokeAsync(StateHasChanged);
        Translation = await TranslationCache.GetTranslationAsync();
        IsLoading = false;
        await base.OnInitializedAsync();
    }

    private async Task OnOk()
    {
        if (!IsFormValid())
        {
            return;
        }

        IsLoading = true;
        try
        {
            // Clearing before assigning keeps values from an earlier pass out of the next steps.
            DatabaseSetupState.Clear();
            DatabaseSetupState.DatabaseProvider = SelectedDatabaseProvider;
            // The null-forgiving operator relies on IsFormValid having already rejected a null
            // provider.
            var navigationUrl = await DatabaseConnectionHandler.HandleDatabaseProviderSelectedAndGetNavigationUrlAsync(SelectedDatabaseProvider!, _createNewDatabase);
            NavigationManager.NavigateTo(navigationUrl!);
        }
        catch (Exception e)
        {
            Logger.LogError(e, null);
        }

        // Runs after both success and a logged exception, so loading never stays on after a
        // failure.
        IsLoading = false;
    }

    private void OnChange(ChangeEventArgs args)
    {
        if (args.Value != null)
        {
            // Any non-null value other than "new", such as "existing", sets this to false.
            _createNewDatabase = args.Value.ToString() == "new";
        }
    }

    private bool IsFormValid()
    {
        // Set even when validation fails, so the page can tell a failed submit from an untouched
        // form.
        WasFormValidated = true;
        return SelectedDatabaseProvider != null;
    }
}
