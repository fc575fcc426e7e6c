/*
 * Lets the user choose the license during setup. On load it reads the current license through the
 * setup database's service provider and shows a trial/license radio pair with name and key fields.
 * The radio buttons set IsTrial through OnChange, which also disables the two text fields, and the
 * inputs bind back to Name and LicenseKey. OnOk validates only a non-trial choice, writes either
 * the trial input or a professional input built from Name and LicenseKey, then returns to the
 * index page. Loading and saving both run only when the provider is initialized; failures go to
 * ErrorMessage, shown under the key field, and are logged.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Licensing;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.SetLicense;

[Route("/license")]
public class SetLicense : ComponentBase {
    [Inject]
    public required NavigationManager NavigationManager { get; set; }

    [Inject]
    public required ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

    [Inject]
    public required ILogger<SetLicense> Logger { get; set; }

    [Inject]
    public required TranslationCache TranslationCache { get; set; }

    /// <summary>
    /// Loaded in OnInitializedAsync and null until then, so the markup reads texts with ?. and
    /// renders empty labels before it loads.
    /// </summary>
    public Translation? Translation;

    /// <summary>
    /// Set by the first IsFormValid call and never reset; empty fields get the error class only
    /// after that.
    /// </summary>
    public bool WasFormValidated = false;
    /// <summary>
    /// True while loading or saving; passed to SettingsLayout, which can set it back through
    /// IsLoadingChanged.
    /// </summary>
    public bool IsLoading = false;

    /// <summary>
    /// Empty means no error. A non-empty value shows the message paragraph and, once validated,
    /// marks both non-trial fields with the error class.
    /// </summary>
    public string ErrorMessage = string.Empty;
    /// <summary>
    /// Current license as read at load; null if none exists or the provider was not initialized.
    /// </summary>
    private License? _license;
    /// <summary>
    /// Starts false, so the License radio is checked until loading finds no license or a trial
    /// license.
    /// </summary>
    public bool IsTrial = false;

    protected override async Task OnInitializedAsync() {
        // Render once with IsLoading set before the awaits so the layout can show its loading
        // state.
        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        try {
            // Fetched before anything else so the catch below has texts to build ErrorMessage
            // from.
            Translation = await TranslationCache.GetTranslationAsync();
            
            // Without an initialized provider the fields keep their defaults: empty name and key,
            // and IsTrial false.
            if (SetupDatabaseServiceProvider.IsInitialized) {          
                _license = SetupDatabaseServiceProvider.GetRequiredService<LicenseReader>().GetCurrent();

                Name = _license?.Input.Name ?? "";
                LicenseKey = _license?.Input.Key ?? "";
                // A missing license counts as trial, so a fresh setup starts with the trial option
                // checked and the fields disabled.
                IsTrial = _license == null || _license.Input.Type == LicenseInput.Trial.Type;
            }
            
            await base.OnInitializedAsync();
        } catch (Exception e) {
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation!);
            Logger.LogError(e, e.Message);
        } finally {
            // Cleared in finally so the form leaves its loading state on success or failure.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Bound to the name input; OnChange does not clear it, so a typed name survives a switch to
    /// trial and back.
    /// </summary>
    public string Name = "";
    public string LicenseKey = "";

    /// <summary>
    /// Builds the page inside SettingsLayout, whose OK action calls OnOk.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<SettingsLayout>(0);
        __builder.AddComponentParameter(1, "Title", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String?>(Translation?.Mapper.GetValueOrDefault("setup.licenseTitle")));
        __builder.AddComponentParameter(2, "OnOk", (object?)(new System.Func<System.Threading.Tasks.Task>(OnOk)));
        __builder.AddComponentParameter(3, "IsLoading", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(IsLoading));
        // Two-way binding: the layout can change IsLoading through this callback.
        __builder.AddComponentParameter(4, "IsLoadingChanged", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => IsLoading = __value, IsLoading))));
        __builder.AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenElement(6, "div");
            __builder2.AddAttribute(7, "class", "d-flex flex-column gap-24px");
            __builder2.OpenElement(8, "div");
            __builder2.AddAttribute(9, "class", "d-flex flex-column gap-12px");
            __builder2.OpenElement(10, "label");
            __builder2.OpenElement(11, "input");
            __builder2.AddAttribute(12, "type", "radio");
            __builder2.AddAttribute(13, "name", "licenseType");
            // The trial radio's value is LicenseInput.Trial.Type as text, which is what OnChange
            // compares against; the other radio's value "License" only has to differ from it.
            __builder2.AddAttribute(14, "value", 
                                     Licensing.LicenseInput.Trial.Type.ToString()
            );
            __builder2.AddAttribute(15, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, 
                                                                                 OnChange
            ));
            // Checked state comes from IsTrial, so exactly one of the two radios is checked at
            // each render.
            __builder2.AddAttribute(16, "checked", 
                               IsTrial
            );
            __builder2.CloseElement();
            __builder2.AddMarkupContent(17, "\r\n                ");
            __builder2.AddContent(18, 
                      Translation?.Mapper.GetValueOrDefault("administration.deployment.trial")
            );
            __builder2.CloseElement();
            __builder2.AddMarkupContent(19, "\r\n            ");
            __builder2.OpenElement(20, "label");
            __builder2.OpenElement(21, "input");
            __builder2.AddAttribute(22, "type", "radio");
            __builder2.AddAttribute(23, "name", "licenseType");
            __builder2.AddAttribute(24, "value", "License");
            __builder2.AddAttribute(25, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, 
                                                              OnChange
            ));
            __builder2.AddAttribute(26, "checked", 
                                !IsTrial
            );
            __builder2.CloseElement();
            __builder2.AddMarkupContent(27, "\r\n                ");
            __builder2.AddContent(28, 
                      Translation?.Mapper.GetValueOrDefault("administration.deployment.license")
            );
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(29, "\r\n        ");
            __builder2.OpenElement(30, "label");
            __builder2.AddAttribute(31, "for", "name");
            __builder2.AddContent(32, 
                   Translation?.Mapper.GetValueOrDefault("name")
            );
            __builder2.AddMarkupContent(33, "\r\n            ");
            __builder2.OpenElement(34, "input");
            __builder2.AddAttribute(35, "type", "text");
            __builder2.AddAttribute(36, "id", "name");
            // Disabled for trial, because OnOk ignores Name and LicenseKey when it writes a trial.
            __builder2.AddAttribute(37, "disabled", 
                                              IsTrial
            );
            __builder2.AddAttribute(38, "placeholder", "Name");
            // Error styling needs all three: the form was validated, the choice is not trial, and
            // the field is empty or an error message is present. After a failed save with a filled
            // name, ErrorMessage alone marks the field.
            __builder2.AddAttribute(39, "class", 
                      (string.IsNullOrEmpty(Name) || !string.IsNullOrEmpty(ErrorMessage)) && WasFormValidated && !IsTrial ? "error" : ""
            );
            __builder2.AddAttribute(40, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
                                                                                                                                                                                         Name
            ));
            // Updates Name on the input's change event, which fires when the edit is committed,
            // not on each keystroke.
            __builder2.AddAttribute(41, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, 
                                                                                                                                                     __value => Name = __value, Name)
            );
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(42, "\r\n        ");
            __builder2.OpenElement(43, "label");
            __builder2.AddAttribute(44, "for", "licenseKey");
            __builder2.AddContent(45, 
                  Translation?.Mapper.GetValueOrDefault("administration.deployment.licenseKey")
            );
            __builder2.AddMarkupContent(46, "\r\n            ");
            __builder2.OpenElement(47, "input");
            __builder2.AddAttribute(48, "type", "text");
            __builder2.AddAttribute(49, "id", "licenseKey");
            __builder2.AddAttribute(50, "disabled", 
                                              IsTrial
            );
            __builder2.AddAttribute(51, "placeholder", "License key");
            __builder2.AddAttribute(52, "class", 
                      (string.IsNullOrEmpty(LicenseKey) || !string.IsNullOrEmpty(ErrorMessage)) && WasFormValidated && !IsTrial ? "error" : ""
            );
            __builder2.AddAttribute(53, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
                                                                                                                                                                                                    LicenseKey
            ));
            __builder2.AddAttribute(54, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, 
                                                                                                                                                                     __value => LicenseKey = __value, LicenseKey)
            );
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
             // The message is rendered once, below the license key field, for both load and save
             // errors.
             if (!string.IsNullOrEmpty(ErrorMessage))
            {
            __builder2.OpenElement(55, "p");
            __builder2.AddAttribute(56, "class", "input-error-message");
            __builder2.AddContent(57, 
                                 ErrorMessage
            );
            __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
    }
       
    /// <summary>
    /// Any value other than the trial type text, such as "License", switches to non-trial; a null
    /// value leaves IsTrial as it was.
    /// </summary>
    private void OnChange(ChangeEventArgs args) {
        if (args.Value != null) {
            IsTrial = (args.Value.ToString() == LicenseInput.Trial.Type.ToString());    
        }
    }

    /// <summary>
    /// Validation applies only to the non-trial choice; a trial save skips it, so empty fields are
    /// accepted there.
    /// </summary>
    private async Task OnOk() {
        if (!IsTrial) {
            var isSuccessful = IsFormValid();
            if (!isSuccessful) return;            
        }
        
        IsLoading = true;
        // Clear the old error before saving so the fields lose their error class during the
        // attempt.
        ErrorMessage = "";
        await InvokeAsync(StateHasChanged);

        // If the provider is not initialized, nothing is written and the page stays where it is.
        if (SetupDatabaseServiceProvider.IsInitialized) {          
            try {
                // Name and LicenseKey are used only for the professional input; for trial the
                // typed values are dropped.
                var licenseInput = IsTrial ? LicenseInput.Trial : LicenseInput.Professional(Name, LicenseKey!);
                await SetupDatabaseServiceProvider
                    .GetRequiredService<LicenseWriter>()
                    .WriteAsync(licenseInput);
                
                // Navigation happens only after the write completes, so a failed write keeps the
                // user on this page with the message.
                NavigationManager.NavigateTo(Urls.Index());
            } catch (Exception e) {
                ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation!);
                Logger.LogError(e, e.Message);
            } finally {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Sets WasFormValidated before checking, so the error class can show from this click onward.
    /// Returns false if either field is empty; whitespace counts as filled.
    /// </summary>
    private bool IsFormValid() {
        WasFormValidated = true;

        return !string.IsNullOrEmpty(Name) &&
               !string.IsNullOrEmpty(LicenseKey);
    }
}
