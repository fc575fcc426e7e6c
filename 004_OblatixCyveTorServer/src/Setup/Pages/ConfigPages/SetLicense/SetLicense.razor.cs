/*
 * Blazor page at /license where setup chooses a trial or enters a name and a license key. On
 * initialization it loads translations and, if the setup database provider is initialized, fills
 * the form from the stored license. OnOk writes the chosen license through a LicenseWriter and
 * then returns to the index page. Failures in either step are logged and shown through
 * ErrorMessage.
 */
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Microsoft.AspNetCore.Components;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.SetLicense;

[Route("/license")]
public partial class SetLicense
{
    [Inject] public NavigationManager NavigationManager { get; set; } = null!;
    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;
    [Inject] public ILogger<SetLicense> Logger { get; set; } = null!;
    [Inject] public TranslationCache TranslationCache { get; set; } = null!;

    public Translation Translation = null!;
    public bool IsLoading;
    public string Name = "";
    public string LicenseKey = "";
    public bool WasFormValidated;
    public string? ErrorMessage;
    private StoredLicense? _license;
    public bool IsTrial;

    protected override async Task OnInitializedAsync()
    {
        IsLoading = true;
        // Renders the loading state before the awaited work begins.
        await InvokeAsync(StateHasChanged);

        try
        {
            Translation = await TranslationCache.GetTranslationAsync(cancellationToken: default);

            // If the provider is not initialized, the form keeps its empty defaults and IsTrial
            // stays false.
            if (SetupDatabaseServiceProvider.IsInitialized)
            {
                _license = SetupDatabaseServiceProvider.GetRequiredService<LicenseReader>().GetExistingLicense();
                Name = _license?.Input.Name ?? "";
                LicenseKey = _license?.Input.LicenseKey ?? "";
                // When no license is stored, trial is selected by default.
                IsTrial = _license == null || _license.Input.Type == LicenseInput.Trial.Type;
            }

            await base.OnInitializedAsync();
        }
        catch (Exception exception)
        {
            ErrorMessage = ErrorMessageHelper.GetMessage(exception, Translation);
            Logger.LogError(exception, exception.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void OnChange(ChangeEventArgs args)
    {
        if (args.Value != null)
        {
            // The change event value arrives as an object, so both sides are compared as strings
            // against the trial type.
            IsTrial = args.Value.ToString() == LicenseInput.Trial.Type.ToString();
        }
    }

    private async Task OnOk()
    {
        // A trial needs no name or key, so validation runs only for non-trial input.
        if (!IsTrial && !IsFormValid())
        {
            return;
        }

        IsLoading = true;
        ErrorMessage = string.Empty;
        await InvokeAsync(StateHasChanged);

        if (SetupDatabaseServiceProvider.IsInitialized)
        {
            try
            {
                var license = IsTrial
                    ? LicenseInput.Trial
                    : LicenseInput.Create(Name, LicenseKey);

                await SetupDatabaseServiceProvider
                    .GetRequiredService<LicenseWriter>()
                    .SetLicenseAsync(license, cancellationToken: default);

                // Navigation happens only after the write completes; if an exception is thrown,
                // the user stays on this page and sees the message.
                NavigationManager.NavigateTo(Urls.Index());
            }
            catch (Exception exception)
            {
                ErrorMessage = ErrorMessageHelper.GetMessage(exception, Translation);
                Logger.LogError(exception, exception.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }
    }

    private bool IsFormValid()
    {
        // Records that validation was attempted, whether or not it passes.
        WasFormValidated = true;

        return !string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(LicenseKey);
    }
}
