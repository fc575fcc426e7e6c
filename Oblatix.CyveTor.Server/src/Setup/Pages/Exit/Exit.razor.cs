/*
 * Final setup page. It loads the translation if the setup database is ready, reads the server URL
 * from the settings file, and checks whether a Windows service is installed. After the first
 * render that follows initialization, it stops the setup host and its startup services in the
 * background. Once the host has stopped, it starts the installed Windows service if that service
 * is not already running.
 */
using Oblatix.CyveTor.Server.Host.WindowsService;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.StartupServices;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Oblatix.CyveTor.Server.Setup.Pages.Exit;

[Layout(typeof(ExitLayout))]
[Route("/exit")]
public partial class Exit
{
    [Inject]
    public required IHostApplicationLifetime ApplicationLifetime { get; set; }

    [Inject]
    public required ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

    [Inject]
    public required TranslationCache TranslationCache { get; set; }

    [Inject]
    public required ILogger<Exit> Logger { get; set; }

    [Inject]
    public required StartupServiceController StartupServiceController { get; set; }

    [Inject]
    public required SettingsFileUpdater SettingsFileUpdater { get; set; }

    [Inject]
    public required IJSRuntime JsRuntime { get; set; }

    public Translation? Translation;
    public string ServerUrl = "";
    public bool IsInstalledAsService;
    private bool _initFinished;

    protected override async Task OnInitializedAsync()
    {
        await Task.Run(async () =>
        {
            // The translation is loaded only when the setup database is initialized; otherwise
            // Translation stays null.
            if (SetupDatabaseServiceProvider.IsInitialized)
            {
                Translation = await TranslationCache.GetTranslationAsync();
            }

            // ServerUrl is built from a snapshot of the settings file rather than from the running
            // host's configuration.
            var webHostConfigurationData = new WebHostConfiguration(SettingsFileUpdater.GetSnapshot());
            ServerUrl = webHostConfigurationData.Url;
            IsInstalledAsService = OperatingSystem.IsWindows() && WindowsServiceHelper.IsInstalled();

            if (IsInstalledAsService)
            {
                await JsRuntime.InvokeVoidAsync("load3Seconds");
            }
        });

        _initFinished = true;
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // _initFinished keeps shutdown from starting before OnInitializedAsync has completed;
        // every later render also passes this check.
        if (_initFinished)
        {
            Task.Run(async () =>
            {
                try
                {
                    // Skips StopApplication when a stop is already under way, such as one started
                    // by an earlier render.
                    if (!ApplicationLifetime.ApplicationStopping.IsCancellationRequested)
                    {
                        Logger.LogInformation("Stopping application");
                        ApplicationLifetime.StopApplication();
                    }

                    try
                    {
                        await StartupServiceController.StopAllServicesAsync(TimeSpan.FromMinutes(1));
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(e, "Error stopping all services");
                    }

                    // The callback fires once the host has fully stopped, handing control to the
                    // installed Windows service. If the token is already cancelled when
                    // registering, the callback runs immediately.
                    ApplicationLifetime.ApplicationStopped.Register(() =>
                    {
                        if (OperatingSystem.IsWindows() && WindowsServiceHelper.IsInstalled() && !WindowsServiceHelper.IsRunning())
                        {
                            Logger.LogInformation("Starting CyveTor Server");
                            WindowsServiceHelper.Start();
                        }
                    });
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Error on after render Exit");
                }
            }).Forget();
        }
    }
}
