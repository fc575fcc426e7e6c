/*
 * Setup page at /addAdmin that grants administrator rights, either to the current Windows account
 * or to a named account, and lists the administrators already stored. OnInitializedAsync loads the
 * translation, the current administrator list and the authentication mode, and that mode picks
 * which form BuildContent draws. Both add buttons lead to AddDbAdmin, which first checks the user
 * count against the license limit and may ask for browser confirmation. It then calls the security
 * service chosen by the configured authentication type and maps the result to a reset form or a
 * translated error. IsLoading and CancellationTokenSource are shared with the surrounding
 * SettingsLayout through two-way parameters.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.SecurityTypes;
using Oblatix.CyveTor.Server.Setup.AuthenticationHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;


/// <summary>
/// Blazor component built by hand in C#: BuildRenderTree wraps BuildContent inside SettingsLayout,
/// and all form state lives in the public fields below, which the input binders write on each
/// change event.
/// </summary>
[Route("/addAdmin")]
public class AddAdministrator : ComponentBase
{
    /// <summary>
    /// Stays null until OnInitializedAsync loads it, so every text lookup uses ?. and renders empty
    /// text while it is missing.
    /// </summary>
    public Translation? Translation;
    public string? Username;
    public string? Email;
    public string? Password;
    public string? ConfirmPassword;
    /// <summary>
    /// Set only when a submit runs validation and cleared after a successful create; the error
    /// styling on the inputs appears only while it is true, so untouched fields are not shown in
    /// red.
    /// </summary>
    public bool WasFormValidated;
    public bool IsLoading;
    /// <summary>
    /// Assigned in OnInitializedAsync, and replaced by AddDbAdmin, the catch in AddCurrentAsAdmin
    /// or the layout through CancellationTokenSourceChanged.
    /// </summary>
    public CancellationTokenSource CancellationTokenSource = default!;
    public string? ErrorMessage;
    /// <summary>
    /// Starts empty so the read-only textarea renders blank until the first load finishes.
    /// </summary>
    public string[] Administrators = [];
    /// <summary>
    /// Chosen once during initialization; it decides which branch of BuildContent is drawn for the
    /// rest of the component's life.
    /// </summary>
    public bool IsWindowsAuthentication = false;

    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = default!;
    
    [Inject]
    public ILogger<AddAdministrator> Logger { get; set; } = default!;

    [Inject]
    public TranslationCache TranslationCache { get; set; } = default!;

    [Inject]
    public SettingsFileUpdater SettingsFileUpdater { get; set; } = default!;

    [Inject]
    public SetupAdministrationService SetupAdministrationService { get; set; } = default!;

    [Inject]
    public IObserver<LoadingContextChanged> LoadingTextObserver { get; set; } = default!;
    
    [Inject]
    public IJSRuntime JsRuntime { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        // With no database provider, nothing is loaded: Translation stays null, the administrator
        // list stays empty and CancellationTokenSource is not created.
        if (!SetupDatabaseServiceProvider.IsInitialized)
        {
            return;
        }
        
        IsLoading = true;
        // Renders once with IsLoading set so the layout can show its loading state before the
        // awaits below.
        await InvokeAsync(StateHasChanged);
        CancellationTokenSource = new CancellationTokenSource();
        
        try
        {
            Translation = await TranslationCache.GetTranslationAsync(false, CancellationToken.None);
            await SetExistingAdministrators();
            var authenticationType = SettingsFileUpdater.GetSnapshot().Get<string>("web.authentication.type");
            // A missing setting counts as Windows, but only when the server really runs on
            // Windows. For example, a null setting on Linux gives false, and "Windows" on Windows
            // gives true.
            IsWindowsAuthentication = (authenticationType == null || authenticationType == "Windows") 
                                      && OperatingSystem.IsWindows();
        }
        catch (Exception exception)
        {
            // Translation may still be null here if the failure came from loading it, so the
            // helper receives whatever was loaded.
            ErrorMessage = ErrorMessageHelper.GetMessage(exception, Translation);
            Logger.LogError(exception, exception.Message);
        }
        finally
        {
            await base.OnInitializedAsync();
            // The flag is cleared after the base call, and the framework renders again once
            // OnInitializedAsync completes.
            IsLoading = false;
        }
    }

    private async Task SetExistingAdministrators()
    {
        // Replaces the whole array, so the textarea shows the list exactly as the service returned
        // it.
        Administrators = await SetupAdministrationService.GetAdministratorsAsync(CancellationTokenSource.Token)
            .ConfigureAwait(false);
    }

    private async Task AddAdmin()
    {
        // Sends the loading text before IsLoading is raised, so the first loading render already
        // has its message.
        LoadingTextObserver.OnNext(new LoadingContextChanged(Translation?.Mapper.GetValueOrDefault("setup.creatingAdmin")));
        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            // An invalid form leaves without calling the database, but the finally block still
            // clears IsLoading and re-renders, so the error styling that IsFormValid just turned
            // on becomes visible.
            if (!IsFormValid())
            {
                return;
            }

            // Exceptions from AddDbAdmin, including the one thrown for an unknown result, end up
            // in the catch below and are shown as ErrorMessage.
            await AddDbAdmin();
        }
        catch (Exception exception)
        {
            ErrorMessage = ErrorMessageHelper.GetMessage(exception, Translation);
            Logger.LogError(exception, exception.Message);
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
            // Clearing Username makes AddDbAdmin pass Username ?? Email, which is Email. Email
            // stays null while the Windows branch is shown, because only the other branch binds
            // it.
            Username = null;
            await AddDbAdmin();
        }
        catch (Exception exception)
        {
            // After a failure a fresh source is created, so later attempts do not inherit a token
            // that may already be cancelled.
            CancellationTokenSource = new CancellationTokenSource();
            ErrorMessage = ErrorMessageHelper.GetMessage(exception, Translation);
            Logger.LogError(exception, exception.Message);
        }
        finally
        {
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task AddDbAdmin()
    {
        // The confirm dialog is shown only when the limit is reached. If the user cancels, the
        // method returns before ErrorMessage is cleared and before any database call, so the form
        // keeps its values.
        if (await IsUserCountOverLicenseLimitAsync()
            && !await JsRuntime.InvokeAsync<bool>("confirm"
                ,[Translation?.Mapper.GetValueOrDefault("setup.addedUserWillBeArchived")]))
        {
            return;
        }

        ErrorMessage = null;

        // A source that was already cancelled would make the service call below fail at once, so
        // it is swapped for a new one.
        if (CancellationTokenSource.IsCancellationRequested)
        {
            CancellationTokenSource = new CancellationTokenSource();
        }

        // The security service is resolved on each call from the setup provider, for whatever
        // authentication type the settings snapshot holds at that moment, so a changed setting
        // takes effect without reloading the page.
        var addAdministratorResult = await SetupDatabaseServiceProvider.GetRequiredService<SecurityServiceFactory>()
            .Create(SettingsFileUpdater.GetSnapshot().GetAuthenticationTypeOrDefault())
            .MustNotBeNull(
                "SetupDatabaseServiceProvider.GetRequiredService<SecurityServiceFactory>()\r\n" +
                "            .Create(SettingsFileUpdater.GetSnapshot().GetAuthenticationTypeOrDefault())")
            .AddAdministratorAsync(userName: Username ?? Email, password: Password, canAccessPostProcessingConsole: true, archived: false,
                CancellationTokenSource.Token).ConfigureAwait(false);
        
        switch (addAdministratorResult)
        {
            // On success the inputs and the validation flag are reset, and the list is reloaded so
            // the new administrator shows in the textarea.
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
            // An invalid user name is reported with the invalid-email text, because in the
            // non-Windows form the name passed is the email address.
            case AddAdministratorResult.InvalidUsername:
                ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.invalidEmail");
                break;
            case AddAdministratorResult.InvalidPassword:
                ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.invalidPassword");
                break;
            default:
                // Any result without a case here is turned into an exception and surfaces through
                // the callers' catch blocks.
                throw new ArgumentOutOfRangeException(nameof(addAdministratorResult));
        }
    }

    private bool IsFormValid()
    {
        // Set before the check so the next render styles empty or mismatched fields as errors,
        // even when validation passes.
        WasFormValidated = true;

        // Windows mode needs only a non-empty Username. Otherwise email, password and confirmation
        // must all be non-empty and the passwords identical: Password "a" with ConfirmPassword "b"
        // fails, and "a" with "a" passes if Email is set.
        return (IsWindowsAuthentication && !string.IsNullOrEmpty(Username)) ||
               (!string.IsNullOrEmpty(Email) && !string.IsNullOrEmpty(Password) &&
                !string.IsNullOrEmpty(ConfirmPassword) && Password == ConfirmPassword);
    }

    /// <returns>Returns true if user count has reached the license limit</returns>
    /// <exception cref="SqlException"></exception>
    /// <exception cref="OperationCanceledException"></exception>
    public async Task<bool> IsUserCountOverLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        // Only the setup-time valid license is read, and it may be null.
        var license = SetupDatabaseServiceProvider.GetRequiredService<ILicenseService>().GetSetupValidLicense();
        var users = await SetupDatabaseServiceProvider.GetRequiredService<IUserDatabase>()
            .GetAsync(UserDatabaseQuery.All with{ IncludeArchived = false}, cancellationToken)
            .ConfigureAwait(false);
        // The limit is reached when the count equals or exceeds the license maximum. With a
        // maximum of 5 and 5 active users this returns true; with no license the limit falls back
        // to 1, so any active user triggers the prompt.
        return users.Length >= (license?.Details.MaxNumberOfUsers ?? 1);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each builder call keeps a fixed, distinct sequence number so the renderer can match
        // frames between renders; new calls need their own numbers.
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddComponentParameter(1, "Title", Translation?.Mapper.GetValueOrDefault("setup.adminTitle"));
        builder.AddComponentParameter(2, "ShowOkButton", false);
        builder.AddComponentParameter(3, "ShowNextButton", false);
        // OnOk is wired to AddAdmin even though the layout's OK button is hidden here; the form's
        // own buttons also call AddAdmin.
        builder.AddComponentParameter(4, "OnOk", new Func<Task>(AddAdmin));
        builder.AddComponentParameter(5, "BackUrl", Urls.Index());
        builder.AddComponentParameter(6, "IsLoading", IsLoading);
        // These changed-callbacks let the layout write IsLoading and CancellationTokenSource back
        // into this component, making them two-way parameters.
        builder.AddComponentParameter(7, "IsLoadingChanged",
            EventCallback.Factory.Create<bool>(this, value => IsLoading = value));
        builder.AddComponentParameter(8, "CancellationTokenSource", CancellationTokenSource);
        builder.AddComponentParameter(9, "CancellationTokenSourceChanged",
            EventCallback.Factory.Create<CancellationTokenSource>(this, value => CancellationTokenSource = value));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "d-flex flex-column gap-24px");
        // Windows mode offers a one-click button for the current account plus a user name field;
        // the other mode asks for email and a password pair.
        if (IsWindowsAuthentication)
        {
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "class", "btn btn-green-fill btn-full-width");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCurrentAsAdmin));
            builder.AddContent(16, Translation?.Mapper.GetValueOrDefault("setup.currentUserAsAdmin"));
            builder.CloseElement();
            builder.AddMarkupContent(17, "\r\n            ");
            builder.AddMarkupContent(18, "<p class=\"m-0 p-0\">Add other user:</p>\r\n            ");

            builder.OpenElement(19, "label");
            builder.AddContent(20, Translation?.Mapper.GetValueOrDefault("administration.users.username"));
            builder.AddMarkupContent(21, "\r\n                ");
            builder.OpenElement(22, "input");
            builder.AddAttribute(23, "type", "text");
            builder.AddAttribute(24, "autocomplete", "off");
            // The field turns red after validation if it is empty or if any error message is set,
            // including errors unrelated to this field.
            builder.AddAttribute(25, "class",
                (string.IsNullOrEmpty(Username) || !string.IsNullOrEmpty(ErrorMessage)) && WasFormValidated ? "error" : "");
            builder.AddAttribute(26, "value", BindConverter.FormatValue(Username));
            builder.AddAttribute(27, "onchange", EventCallback.Factory.CreateBinder(this, value => Username = value, Username));
            // Tells the renderer that the change binder updates the value attribute, so the value
            // the user typed is kept in step with Username.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n            ");

            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "class", "btn btn-green-fill btn-full-width");
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAdmin));
            builder.AddContent(32, Translation?.Mapper.GetValueOrDefault("setup.addAdmin"));
            builder.CloseElement();

            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                builder.OpenElement(33, "p");
                builder.AddAttribute(34, "class", "input-error-message");
                builder.AddContent(35, ErrorMessage);
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(36, "label");
            builder.AddContent(37, Translation?.Mapper.GetValueOrDefault("emailAddress"));
            builder.AddMarkupContent(38, "\r\n                ");
            builder.OpenElement(39, "input");
            builder.AddAttribute(40, "type", "text");
            builder.AddAttribute(41, "autocomplete", "new-password");
            builder.AddAttribute(42, "class",
                (string.IsNullOrEmpty(Email) || !string.IsNullOrEmpty(ErrorMessage)) && WasFormValidated ? "error" : "");
            builder.AddAttribute(43, "value", BindConverter.FormatValue(Email));
            builder.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, value => Email = value, Email));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(45, "\r\n            ");

            builder.OpenElement(46, "label");
            builder.AddContent(47, Translation?.Mapper.GetValueOrDefault("password"));
            builder.AddMarkupContent(48, "\r\n                ");
            builder.OpenElement(49, "input");
            builder.AddAttribute(50, "type", "password");
            // Both password inputs share this condition, so a mismatch marks both fields and not
            // just the confirmation.
            builder.AddAttribute(51, "class",
                (string.IsNullOrEmpty(ConfirmPassword) || Password != ConfirmPassword || !string.IsNullOrEmpty(ErrorMessage)) && WasFormValidated
                    ? "error password-input"
                    : "password-input");
            builder.AddAttribute(52, "autocomplete", "new-password");
            builder.AddAttribute(53, "value", BindConverter.FormatValue(Password));
            builder.AddAttribute(54, "onchange", EventCallback.Factory.CreateBinder(this, value => Password = value, Password));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(55, "\r\n            ");

            builder.OpenElement(56, "label");
            builder.AddContent(57, Translation?.Mapper.GetValueOrDefault("setup.confirmPassword"));
            builder.AddMarkupContent(58, "\r\n                ");
            builder.OpenElement(59, "input");
            builder.AddAttribute(60, "type", "password");
            builder.AddAttribute(61, "class",
                (string.IsNullOrEmpty(ConfirmPassword) || Password != ConfirmPassword || !string.IsNullOrEmpty(ErrorMessage)) && WasFormValidated
                    ? "error password-input"
                    : "password-input");
            builder.AddAttribute(62, "autocomplete", "new-password");
            builder.AddAttribute(63, "value", BindConverter.FormatValue(ConfirmPassword));
            builder.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder(this, value => ConfirmPassword = value, ConfirmPassword));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            // The mismatch hint sits inside the confirmation label and appears only after a
            // validation attempt.
            if (Password != ConfirmPassword && WasFormValidated)
            {
                builder.OpenElement(65, "p");
                builder.AddAttribute(66, "class", "input-error-message");
                builder.AddContent(67, Translation?.Mapper.GetValueOrDefault("setup.passwordsMustMatch"));
                builder.CloseElement();
            }
            builder.CloseElement();

            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                builder.OpenElement(68, "p");
                builder.AddAttribute(69, "class", "input-error-message");
                builder.AddContent(70, ErrorMessage);
                builder.CloseElement();
            }

            builder.OpenElement(71, "label");
            // The checkbox is raw markup whose onclick runs a page script function named
            // showPassword, not a component handler, so ticking it causes no re-render.
            builder.AddMarkupContent(72, "<input type=\"checkbox\" onclick=\"showPassword()\">\r\n                ");
            builder.AddContent(73, Translation?.Mapper.GetValueOrDefault("showPassword"));
            builder.CloseElement();
            builder.AddMarkupContent(74, "\r\n            ");

            builder.OpenElement(75, "button");
            builder.AddAttribute(76, "class", "btn btn-green-fill btn-full-width");
            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAdmin));
            builder.AddContent(78, Translation?.Mapper.GetValueOrDefault("setup.addAdmin"));
            builder.CloseElement();
        }

        // This block is outside both branches, so the existing administrators are listed in every
        // mode.
        builder.OpenElement(79, "label");
        builder.AddContent(80, Translation?.Mapper.GetValueOrDefault("setup.existingAdmins"));
        builder.AddMarkupContent(81, "\r\n            ");
        builder.OpenElement(82, "textarea");
        builder.AddAttribute(83, "rows", "10");
        builder.AddAttribute(84, "class", "w-100 py-2 px-3 rounded");
        builder.AddAttribute(85, "disabled", "disabled");
        // Names are joined with newlines into a disabled textarea, so the list is read-only and an
        // empty array shows an empty box.
        builder.AddContent(86, string.Join("\n", Administrators));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
