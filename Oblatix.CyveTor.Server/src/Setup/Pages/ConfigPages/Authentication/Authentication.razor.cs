/*
 * Lets the setup user choose between Windows and CyveTor authentication and saves that choice to
 * the settings file. On initialization it reads the stored type: an absent value or "Windows"
 * means Windows, and any other value means CyveTor. OnChange tracks the selected radio value, and
 * OnOk writes it through a settings updater, commits it and returns to the index page. IsLoading
 * is raised, and the page re-rendered, before each async step starts.
 */
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Authentication;

[Route("/authentication")]
public partial class Authentication : ComponentBase
{
    [Inject]
    public NavigationManager NavigationManager { get; set; } = null!;
    [Inject] 
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;
    [Inject]
    public ILogger<Authentication> Logger { get; set; } = null!;
    [Inject]
    public TranslationCache TranslationCache { get; set; } = null!;
    [Inject]
    public SettingsFileUpdater SettingsFileUpdater { get; set; } = null!;
    
    public Translation Translation = null!;
    public bool IsWindows;
    public string AuthenticationType = null!;
    public bool IsLoading;

    protected override async Task OnInitializedAsync()
    {
        // If the setup database is not initialized, loading is skipped and Translation and
        // AuthenticationType stay null.
        if (!SetupDatabaseServiceProvider.IsInitialized)
        {
            return;
        }
        
        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            Translation = await TranslationCache.GetTranslationAsync(CancellationToken.None);
            var authenticationType = SettingsFileUpdater.GetSnapshot().Get<string>("web.authentication.type");
            // Example: a missing key or "Windows" gives IsWindows true, while "CyveTor" or any
            // other string gives false and selects CyveTor.
            IsWindows = authenticationType == null || authenticationType == "Windows";
            AuthenticationType = IsWindows ? "Windows" : "CyveTor";
            await base.OnInitializedAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
        }
        finally
        {
            // This runs on both success and failure, so a failed load still clears the loading
            // flag.
            IsLoading = false;
        }
    }

    private void OnChange(ChangeEventArgs args)
    {
        if (args.Value != null)
        {
            // Holds the radio value, "Windows" or "CyveTor"; a null value keeps the previous
            // choice.
            AuthenticationType = args.Value.ToString()!;
        }
    }

    private async Task OnOk()
    {
        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            using var updater = await SettingsFileUpdater.GetUpdaterAsync(CancellationToken.None);
            // Windows is stored as null, the same absent value that load treats as Windows, so
            // only a CyveTor choice writes a value to the settings file.
            updater.Update("web.authentication.type", AuthenticationType == "Windows" ? null : AuthenticationType);
            await updater.CommitAsync(CancellationToken.None);
            NavigationManager.NavigateTo(Urls.Index());
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            // Only the failure path clears IsLoading, because on success the page navigates away.
            IsLoading = false;
        }
    }
}
