/*
 * Admin-only setup start page that shows one view model per registered config summary. When the
 * setup database is initialized, it subscribes to loading-context updates to show progress text,
 * loads the translation and builds the summaries one at a time, with the loading flag set
 * meanwhile. ExecuteActionAsync runs a navigation action on a background thread and then rebuilds
 * the summaries, sending any failure to the error page. Dispose ends the loading-text
 * subscription.
 */
using Oblatix.CyveTor.Server.Setup.Components;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using System.Reactive.Linq;

namespace Oblatix.CyveTor.Server.Setup.Pages.Index;

[Authorize(Roles = "Admin")]
[Route("/")]
public partial class Index : IDisposable
{
    [Inject]
    public required ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

    [Inject]
    public required NavigationManager NavigationManager { get; set; }

    [Inject]
    public required TranslationCache TranslationCache { get; set; }

    [Inject]
    public required ILogger<Index> Logger { get; set; }

    [Inject]
    public required IConfigSummary[] ConfigSummaries { get; set; }

    [Inject]
    public required SettingsFileUpdater SettingsFileUpdater { get; set; }

    [Inject]
    public required IObservable<LoadingContextChanged> LogObservable { get; set; }

    [Inject]
    public required IJSRuntime JsRuntime { get; set; }

    public Translation? Translation;
    public ConfigSummaryViewModel[] ConfigSummaryViewModel = [];
    public bool IsLoading;
    public string? LoadingText;
    private IDisposable? _logSubscription;

    protected override async Task OnInitializedAsync()
    {
        // Without an initialized database nothing is loaded: Translation stays null and
        // ConfigSummaryViewModel stays empty.
        if (!SetupDatabaseServiceProvider.IsInitialized)
        {
            return;
        }

        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            // Subscribing before the slow loading work lets LoadingText update while the summaries
            // are being built.
            _logSubscription = LogObservable.Subscribe(OnLoadingContextChanged);
            Translation = await TranslationCache.GetTranslationAsync();
            var summaries = new List<ConfigSummaryViewModel>();
            // Summaries are awaited in sequence, so the array order matches the injected order.
            foreach (var configSummary in ConfigSummaries)
            {
                summaries.Add(await configSummary.GetViewModelAsync());
            }

            ConfigSummaryViewModel = summaries.ToArray();
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
        }
        finally
        {
            // Runs whether loading succeeded or failed, so the loading flag is always cleared. On
            // failure, any summaries already built are discarded and the previous array is kept.
            await base.OnInitializedAsync();
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await JsRuntime.InvokeVoidAsync("createLucideIcons");
    }

    private async Task ExecuteActionAsync(Action<NavigationManager> action)
    {
        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            await Task.Run(() => action(NavigationManager));
            var summaries = new List<ConfigSummaryViewModel>();
            foreach (var configSummary in ConfigSummaries)
            {
                summaries.Add(await configSummary.GetViewModelAsync());
            }

            ConfigSummaryViewModel = summaries.ToArray();
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
            // The error page receives a translated message, with Index as its return URL.
            NavigationManager.NavigateTo(Urls.Error(ErrorMessageHelper.GetMessage(e, Translation), Urls.Index()));
        }

        IsLoading = false;
    }

    public void OnLoadingContextChanged(LoadingContextChanged loadingContextChanged)
    {
        LoadingText = loadingContextChanged.LoadingText;
        // InvokeAsync marshals the re-render onto the component's dispatcher, whichever thread
        // delivered the update.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        _logSubscription?.Dispose();
    }
}
