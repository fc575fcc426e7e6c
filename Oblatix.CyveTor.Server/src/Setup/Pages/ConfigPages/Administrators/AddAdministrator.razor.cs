/*
 * Code-behind for a Blazor setup page that adds administrator accounts. On initialization, and
 * only once the setup database provider is ready, it loads the translation and the current
 * administrator list and decides whether Windows authentication applies. Adding from the form and
 * adding the current user both go through AddDbAdmin. AddDbAdmin checks the license user count,
 * may ask the browser for confirmation, then calls the security service for the configured
 * authentication type and turns its result into a form reset or a translated error. AddDbAdmin
 * reads the token source that initialization creates and replaces it once it is cancelled.
 */
using System.Reactive;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.SecurityTypes;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;

public partial class AddAdministrator : ComponentBase
{
    public Translation? Translation;
    public string? Username;
    public string? Email;
    public string? Password;
    public string? ConfirmPassword;
    public bool WasFormValidated;
    public bool IsLoading;
    public CancellationTokenSource CancellationTokenSource = null!;
    public string? ErrorMessage;
    public string[] Administrators = Array.Empty<string>();
    public bool IsWindowsAuthentication;


    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;

    [Inject] public ILogger<AddAdministrator> Logger { get; set; } = null!;

    [Inject] public TranslationCache TranslationCache { get; set; } = null!;

    [Inject] public SettingsFileUpdater SettingsFileUpdater { get; set; } = null!;

    [Inject] public SetupAdministrationService SetupAdministrationService { get; set; } = null!;
    [Inject] public IObserver<LoadingContextChanged> LoadingTextObserver { get; set; } = null!;
    [Inject] public IJSRuntime JsRuntime { get; set; } = null!;


    protected override async Task OnInitializedAsync()
    {
        // When the provider is not ready, every field keeps its default, so Translation stays null
        // and no token source is created.
        if (!SetupDatabaseServiceProvider.IsInitialized)
        {
            return;
        }
        
        IsLoading = true;
        // Re-renders before the awaits below so the page shows its loading state while data loads.
        await InvokeAsync(StateHasChanged);
        CancellationTokenSource = new CancellationTokenSource();
        try
        {
            Translation = await TranslationCache.GetTranslationAsync();
            await SetExistingAdministrators();

            var authType = SettingsFileUpdater
                    .GetSnapshot()
                    .Get<string>("web.authentication.type")
                ;

            // A missing setting counts as Windows, so on a Windows host an absent value or
            // "Windows" gives true. Any other value, or any non-Windows host, gives false.
            IsWindowsAuthentication = (authType == null || authType == "Windows") &&
                                      OperatingSystem.IsWindows();
        }
        catch (Exception e)
        {
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
            Logger.LogError(e, e.Message);
        }
        finally
        {
            // The loading flag is cleared here without StateHasChanged, relying on Blazor
            // rendering once OnInitializedAsync completes.
            await base.OnInitializedAsync();
            IsLoading = false;
        }
    }

    private async Task SetExistingAdministrators()
    {
        Administrators = await SetupAdministrationService.GetAdministratorsAsync(CancellationTokenSource.Token)
            .ConfigureAwait(false);
    }

    private async Task AddAdmin()
    {
        LoadingTextObserver.OnNext(new LoadingContextChanged(Translation?.Mapper.GetValueOrDefault("setup.creatingAdmin")));
        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            // Returning inside the try still runs the finally block, so the loading state is
            // cleared. WasFormValidated stays true, so the form can show its validation errors.
            if (!IsFormValid()) return;
            await AddDbAdmin();
        }
        catch (Exception e)
        {
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
            Logger.LogError(e, e.Message);
        }
        finally
        {
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task AddCurrentAsAdmin()
    {
        LoadingTextObserver.OnNext(new LoadingContextChanged(Translation?.Mapper.GetValueOrDefault("setup.creatingAdmin")));
        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            // Clearing Username makes AddDbAdmin pass Email as the account name. No form
            // validation runs on this path.
            Username = null;
            await AddDbAdmin();
        }
        catch (Exception e)
        {
            // After a failure, a fresh token source replaces the old one before the error is
            // shown.
            CancellationTokenSource = new CancellationTokenSource();
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
            Logger.LogError(e, e.Message);
        }
        // These lines sit after the catch rather than in a finally block, and they run on both
        // outcomes because the catch handles every exception.
        IsLoading = false;
        await InvokeAsync(StateHasChanged);
    }
    
    private async Task AddDbAdmin()
    {
        var result = await IsUserCountOverLicenseLimitAsync();
        if (result)
        {
            // The browser confirm dialog returns false when the user cancels, and then nothing is
            // added and ErrorMessage is left unchanged.
            var userResponse = await JsRuntime.InvokeAsync<bool>("confirm", Translation?.Mapper.GetValueOrDefault("setup.addedUserWillBeArchived"));
            if (!userResponse) return;
        }
        ErrorMessage = null;
        // A cancelled source would make the add call below stop at once, so it is swapped for a
        // new one.
        if (CancellationTokenSource.IsCancellationRequested)
        {
            CancellationTokenSource = new CancellationTokenSource();
        }

        // The security service is chosen by the authentication type in the current settings
        // snapshot. MustNotBeNull is given the source expression as text for its message.
        var addAdministratorResult = await SetupDatabaseServiceProvider
            .GetRequiredService<SecurityServiceFactory>()
            .Create(SettingsFileUpdater.GetSnapshot()
                .GetAuthenticationTypeOrDefault())
            .MustNotBeNull("SetupDatabaseServiceProvider.GetRequiredService<SecurityServiceFactory>()\r\n            .Create(SettingsFileUpdater.GetSnapshot().GetAuthenticationTypeOrDefault())")
            .AddAdministratorAsync(Username ?? Email!, Password!, true, false, CancellationTokenSource.Token)
            .ConfigureAwait(false);

        switch (addAdministratorResult)
        {
            // On success, the form fields and validation flag are reset and the administrator list
            // is reloaded.
            case AddAdministratorResult.Created:
                Username = null;
                Email = null;
                Password = null;
                ConfirmPassword = null;
                WasFormValidated = false;
                await SetExistingAdministrators();
                break;
            case AddAdministratorResult.NotFound:
                ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.userNotFound");
                break;
            case AddAdministratorResult.InvalidUsername:
                ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.invalidEmail");
                break;
            case AddAdministratorResult.InvalidPassword:
                ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.invalidPassword");
                break;
            default:
                // Any other result throws, and the calling method catches it and shows it as
                // ErrorMessage.
                throw new ArgumentOutOfRangeException(nameof(addAdministratorResult));
        }
    }

    private bool IsFormValid()
    {
        WasFormValidated = true;
        // Because && binds tighter than ||, the form is valid for Windows authentication with a
        // username, or with a non-empty email and matching non-empty passwords. For example,
        // Windows with Username "x" and no password gives true.
        return IsWindowsAuthentication && !string.IsNullOrEmpty(Username) ||
               !string.IsNullOrEmpty(Email) &&
               !string.IsNullOrEmpty(Password) &&
               !string.IsNullOrEmpty(ConfirmPassword) &&
               Password == ConfirmPassword;
    }

    public async Task<bool> IsUserCountOverLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        var license = SetupDatabaseServiceProvider
            .GetRequiredService<LicenseReader>()
            .GetCurrent();

        // Only users that are not archived are counted.
        var users = await SetupDatabaseServiceProvider
            .GetRequiredService<IUserDatabase>()
            .GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken)
            .ConfigureAwait(false);

        // With a license quantity of 5 and 5 active users this returns true, so adding one more
        // asks for confirmation. With no license, the limit is 1.
        return users.Length >= (license?.Data.Quantity ?? 1);
    }
}
