/*
 * Drives the setup page at /connectionStrings, where the core and reports database connection
 * strings are entered. On initialization it loads the translation and reads both connection
 * strings and the database provider from a settings snapshot. It shows both strings as editable
 * inputs unless the provider is SQLite. OnOk passes the edited values to DatabaseConnectionHandler
 * together with a callback that writes them to the settings file. It navigates to the returned URL
 * only when SetupDatabaseServiceProvider reports it is initialized. IsLoading is raised around
 * both async phases and is bound two-way with SettingsLayout.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

[Route("/connectionStrings")]
public class ConnectionStrings : ComponentBase
{
    /// <summary>
    /// Stays null until OnInitializedAsync finishes loading it, so every lookup in BuildRenderTree
    /// uses ?. and a render that happens earlier shows empty text instead of throwing.
    /// </summary>
    public Translation Translation;
    public string Core;
    public string Reports;
    public string ErrorMessage;
    public bool IsLoading = false;
    public string DatabaseProvider;

    [Inject]
    public NavigationManager NavigationManager { get; set; } = null!;

    [Inject]
    public ILogger<ConnectionStrings> Logger { get; set; } = null!;

    [Inject]
    public TranslationCache TranslationCache { get; set; } = null!;
    
    [Inject]
    public SettingsFileUpdater SettingsFileUpdater { get; set; } = null!;

    [Inject]
    public DatabaseConnectionHandler DatabaseConnectionHandler { get; set; } = null!;

    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        // Raising the flag and rendering before the first await lets the layout show its loading
        // state while the translation is fetched.
        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            Translation = await TranslationCache.GetTranslationAsync();
            var settingsSnapshot = SettingsFileUpdater.GetSnapshot();
            Core = settingsSnapshot.Get<string?>("database.connectionString");
            Reports = settingsSnapshot.Get<string?>("reporting.database.connectionString");
            // A missing provider setting counts as SQLite, which hides both connection string
            // inputs in the rendered page.
            DatabaseProvider =  settingsSnapshot.Get<string?>("database.provider") ?? "SQLite";
            await base.OnInitializedAsync();
        }
        catch (Exception e)
        {
            // A load failure is only logged, and ErrorMessage is not set here; fields assigned
            // before the failure keep their values and the rest stay null.
            Logger.LogError(e, e.Message);
        }
        finally
        {
            // Runs even after a failure, so the render that follows initialization always leaves
            // the loading state.
            IsLoading = false;
        }
    }

    public async Task OnOk()
    {
        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            var settingsSnapshot = SettingsFileUpdater.GetSnapshot();
            // The snapshot's dynamic settings get the entered strings in memory only; nothing
            // reaches the file unless the handler invokes the callback below.
            var settings = settingsSnapshot.GetDynamicSettings();
            settings = settings
                .Update("database.connectionString", Core)
                .Update("reporting.database.connectionString", Reports);

            // Whether and when the callback runs is decided by the handler, and its result is the
            // URL the page navigates to.
            var result = await DatabaseConnectionHandler.HandleExistingDatabaseAndGetNavigationUrl(settings, async (ct) =>
            {
                // The updater is disposed when the callback ends, after CommitAsync has written
                // both values.
                using var updater = await SettingsFileUpdater.GetUpdaterAsync(ct).ConfigureAwait(false);
                // Both connection strings are written as entered, replacing any value already in
                // the file.
                updater.Update("database.connectionString", Core);
                updater.Update("reporting.database.connectionString", Reports);
                await updater.CommitAsync(ct).ConfigureAwait(false);
            }).ConfigureAwait(false);

            // When the provider is not initialized, the page stays where it is without setting a
            // message.
            if (SetupDatabaseServiceProvider.IsInitialized)
            {
                NavigationManager.NavigateTo(result);
            }
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
            // The exception is turned into translated text for the red paragraph in the page body;
            // Translation may still be null here if loading failed.
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
        }
        finally
        {
            IsLoading = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<SettingsLayout>(0);
        __builder.AddComponentParameter(1, "Title", RuntimeHelpers.TypeCheck<string>(
            Translation?.Mapper.GetValueOrDefault("setup.databaseTitle")));
        __builder.AddComponentParameter(2, "OnOk", new Func<Task>(OnOk));
        // Re-evaluated on every render from a fresh snapshot, so the OK button appears only when
        // the settings yield a provider, unlike the DatabaseProvider field, which defaults to
        // SQLite.
        __builder.AddComponentParameter(3, "ShowOkButton", RuntimeHelpers.TypeCheck<bool>(
            SettingsFileUpdater.GetSnapshot().GetDatabaseProvider() is not null));
        __builder.AddComponentParameter(4, "ShowNextButton", RuntimeHelpers.TypeCheck<bool>(false));
        __builder.AddComponentParameter(5, "OffsetAdditionalButtons", RuntimeHelpers.TypeCheck<bool>(true));
        __builder.AddComponentParameter(6, "Description", RuntimeHelpers.TypeCheck<string>(
            Translation?.Mapper.GetValueOrDefault("setup.databaseProviderDescription") + "<br/><br/><a href=\"https://docs.product.example/server/on-premise-installation/setup/before-installing#which-database-to-choose\" target=\"_blank\" style=\"height: fit-content;\">" + Translation?.Mapper.GetValueOrDefault("setup.helpMeChoose") + "</a>"));
        __builder.AddComponentParameter(7, "IsLoading", RuntimeHelpers.TypeCheck<bool>(IsLoading));
        // Lets SettingsLayout write IsLoading back into this component.
        __builder.AddComponentParameter(8, "IsLoadingChanged", RuntimeHelpers.TypeCheck<EventCallback<bool>>(
            EventCallback.Factory.Create<bool>(this, RuntimeHelpers.CreateInferredEventCallback(this, __value => IsLoading = __value, IsLoading))));
        __builder.AddAttribute(9, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.OpenElement(10, "div");
            __builder2.AddAttribute(11, "class", "d-flex flex-column gap-24px");
            __builder2.AddAttribute(12, "b-xjgi9m21by");
            __builder2.OpenElement(13, "div");
            __builder2.AddAttribute(14, "class", "d-flex flex-column gap-12px line-height-100");
            __builder2.AddAttribute(15, "b-xjgi9m21by");
            __builder2.OpenElement(16, "p");
            __builder2.AddAttribute(17, "class", "font-size-14px font-weight-600");
            __builder2.AddAttribute(18, "b-xjgi9m21by");
            __builder2.AddContent(19, Translation?.Mapper.GetValueOrDefault("setup.dbProvider"));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(20, "\r\n                ");
            __builder2.OpenElement(21, "p");
            __builder2.AddAttribute(22, "class", "line-height-100 font-weight-400");
            __builder2.AddAttribute(23, "b-xjgi9m21by");
            __builder2.AddContent(24, DatabaseProvider);
            __builder2.CloseElement();
            __builder2.CloseElement();

            // For SQLite no inputs are shown, yet OnOk still submits Core and Reports with the
            // values loaded at initialization.
            if (DatabaseProvider != "SQLite")
            {
                __builder2.OpenElement(25, "label");
                __builder2.AddAttribute(26, "b-xjgi9m21by");
                __builder2.AddContent(27, Translation?.Mapper.GetValueOrDefault("setup.connectionString"));
                __builder2.AddContent(28, " (");
                __builder2.AddContent(29, Translation?.Mapper.GetValueOrDefault("setup.coreDb"));
                __builder2.AddMarkupContent(30, ")\r\n                    ");
                __builder2.OpenElement(31, "input");
                __builder2.AddAttribute(32, "type", "text");
                __builder2.AddAttribute(33, "autocomplete", "off");
                __builder2.AddAttribute(34, "value", BindConverter.FormatValue(Core));
                // Updates Core on each input event rather than on change, so a click on OK always
                // sees the latest text.
                __builder2.AddAttribute(35, "oninput", EventCallback.Factory.CreateBinder<string>(this, __value => Core = __value, Core));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.AddAttribute(36, "b-xjgi9m21by");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(37, "\r\n                ");
                __builder2.OpenElement(38, "label");
                __builder2.AddAttribute(39, "b-xjgi9m21by");
                __builder2.AddContent(40, Translation?.Mapper.GetValueOrDefault("setup.connectionString"));
                __builder2.AddContent(41, " (");
                __builder2.AddContent(42, Translation?.Mapper.GetValueOrDefault("setup.reportsDb"));
                __builder2.AddMarkupContent(43, ")\r\n                    ");
                __builder2.OpenElement(44, "input");
                __builder2.AddAttribute(45, "type", "text");
                __builder2.AddAttribute(46, "autocomplete", "off");
                __builder2.AddAttribute(47, "value", BindConverter.FormatValue(Reports));
                // Same per-keystroke binding as the core input, writing into Reports.
                __builder2.AddAttribute(48, "oninput", EventCallback.Factory.CreateBinder<string>(this, __value => Reports = __value, Reports));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.AddAttribute(49, "b-xjgi9m21by");
                __builder2.CloseElement();
                __builder2.CloseElement();
            }

            // The paragraph appears only after a failed OnOk has set a non-empty ErrorMessage.
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                __builder2.OpenElement(50, "p");
                __builder2.AddAttribute(51, "class", "text-danger");
                __builder2.AddAttribute(52, "b-xjgi9m21by");
                __builder2.AddContent(53, ErrorMessage);
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
        }));
        __builder.AddAttribute(54, "AdditionalFooterButtons", (RenderFragment)((__builder2) => {
            __builder2.OpenElement(55, "button");
            __builder2.AddAttribute(56, "class", "btn btn-green-fill");
            // Leaves for the provider selection page without saving anything entered here.
            __builder2.AddAttribute(57, "onclick", (Action)(() => NavigationManager.NavigateTo(Urls.DatabaseProviders())));
            __builder2.AddAttribute(58, "b-xjgi9m21by");
            __builder2.AddContent(59, Translation?.Mapper.GetValueOrDefault("setup.useDifferentDb"));
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }
}
