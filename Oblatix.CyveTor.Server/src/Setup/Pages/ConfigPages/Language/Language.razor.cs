/*
 * Setup page where the user picks the server's display language from a dropdown and saves it. On
 * initialization it loads the translation, reads the stored language from the global app settings
 * (only if the setup database service provider is initialized) and fetches the language list. The
 * select's change event updates `_language`, and `OnOK` writes that value back through a settings
 * updater before navigating to the index. `IsLoading` is shared with `SettingsLayout` and hides
 * the form while data loads or saves.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Language;

[Route("/language")]
public class Language : ComponentBase
{
    [Inject]
    public NavigationManager NavigationManager { get; set; } = null!;

    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;

    [Inject]
    public ILogger<Language> Logger { get; set; } = null!;

    [Inject]
    public LanguagesEnumerator LanguagesEnumerator { get; set; } = null!;

    [Inject]
    public TranslationCache TranslationCache { get; set; } = null!;

    /// <summary>
    /// Stays null until `OnInitializedAsync` finishes loading it, so every lookup uses `?.` and
    /// renders null text in the meantime.
    /// </summary>
    public Translation? Translation;

    public LanguageModel[] Languages = [];

    public bool IsLoading;

    /// <summary>
    /// Starts as "en" and keeps that value whenever the provider isn't initialized; the option
    /// whose `ShortName` equals it is rendered as selected.
    /// </summary>
    private string _language = "en";

    protected override async Task OnInitializedAsync()
    {
        // Set before the first await so the layout shows the loading state, not an empty form,
        // while translations and settings load.
        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            Translation = await TranslationCache.GetTranslationAsync();
            // Without an initialized provider the global settings can't be resolved, so the
            // default "en" is kept.
            if (SetupDatabaseServiceProvider.IsInitialized)
            {
                _language = SetupDatabaseServiceProvider.GetRequiredService<GlobalAppSettings>().GetSnapshot().GetDisplayLanguage();
            }

            Languages = LanguagesEnumerator.GetAllLanguages();
            await base.OnInitializedAsync();
        }
        catch (Exception e)
        {
            // The error is logged and swallowed, so the page still renders with whatever loaded
            // before the failure; `Languages` may remain empty.
            Logger.LogError(e, e.Message);
        }
        finally
        {
            // Runs on success and failure alike, so the form is always revealed once
            // initialization ends.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Builds raw option markup and adds " selected" on a match; e.g. `ShortName` "fr", `LongName`
    /// "French" and `_language` "fr" give `&lt;option value="fr"
    /// selected&gt;French&lt;/option&gt;`.
    /// </summary>
    private string GetSelectedLanguageHtml(LanguageModel languageModel) =>
        "<option value=\"" +
        languageModel.ShortName +
        "\"" +
        (languageModel.ShortName == _language ? " selected" : "") +
        ">" +
        languageModel.LongName +
        "</option>";

    private void SetLanguage(ChangeEventArgs args)
    {
        if (args.Value == null)
        {
            return;
        }

        // A value whose `ToString` returns null becomes an empty string rather than null.
        _language = args.Value.ToString() ?? string.Empty;
    }

    public async Task OnOK()
    {
        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            // With no initialized provider nothing is persisted, but the page still navigates to
            // the index.
            if (SetupDatabaseServiceProvider.IsInitialized)
            {
                // The `using` block disposes the updater right after `CommitAsync`, whether or not
                // the commit succeeds.
                using (var updater = await SetupDatabaseServiceProvider.GetRequiredService<GlobalAppSettings>().GetUpdaterAsync().ConfigureAwait(false))
                {
                    updater.SetDisplayLanguage(_language);
                    await updater.CommitAsync().ConfigureAwait(false);
                }
            }

            NavigationManager.NavigateTo(Urls.Index());
        }
        catch (Exception e)
        {
            // `IsLoading` is reset only on failure so the form reappears with the error logged; on
            // success it stays true while the page navigates away.
            Logger.LogError(e, e.Message);
            IsLoading = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddComponentParameter(1, "ShowOkButton", true);
        builder.AddComponentParameter(2, "OnOk", new Func<Task>(OnOK));
        builder.AddComponentParameter(3, "AllowOnEnter", false);
        builder.AddComponentParameter(4, "Title", Translation?.Mapper.GetValueOrDefault("setup.languageTitle"));
        builder.AddComponentParameter(5, "Description", Translation?.Mapper.GetValueOrDefault("setup.chooseLanguageDescription"));
        builder.AddComponentParameter(6, "IsLoading", IsLoading);
        // Lets the layout change `IsLoading` itself, keeping both sides in step.
        builder.AddComponentParameter(7, "IsLoadingChanged", EventCallback.Factory.Create<bool>(this, value => IsLoading = value));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        // While loading, the layout gets no child markup at all.
        if (IsLoading)
        {
            return;
        }

        builder.OpenElement(9, "label");
        builder.AddAttribute(10, "b-jalbz9pizw");
        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "b-jalbz9pizw");
        builder.AddContent(13, Translation?.Mapper.GetValueOrDefault("setup.chooseLanguage"));
        builder.AddContent(14, ":");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n            ");
        builder.OpenElement(16, "select");
        // The select has no bound value; its displayed choice comes only from the `selected`
        // attribute set on each option.
        builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetLanguage));
        builder.AddAttribute(18, "b-jalbz9pizw");
        foreach (var languageModel in Languages)
        {
            // Each option is inserted as a `MarkupString`, so `GetSelectedLanguageHtml` output
            // goes into the DOM as HTML rather than as escaped text.
            builder.AddContent(19, (MarkupString)GetSelectedLanguageHtml(languageModel));
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
