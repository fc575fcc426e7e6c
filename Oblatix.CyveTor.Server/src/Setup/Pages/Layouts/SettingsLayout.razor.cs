/*
 * Wraps one setup step: a loading overlay, a header with back link, title and description, the
 * caller's ChildContent, and a footer with caller buttons plus at most one OK, Finish or Next
 * action. The parent controls it through parameters; IsLoading and CancellationTokenSource are
 * two-way bindable and report only real changes back. Progress text comes from the injected
 * LoadingContextChanged observable, which is subscribed in OnInitializedAsync and released in
 * Dispose. The OnOk callback serves both the footer action button and the Enter key.
 */
using Oblatix.CyveTor.Server.Setup.Components;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Oblatix.CyveTor.Server.Setup.Pages.Layouts;

public class SettingsLayout : ComponentBase, IDisposable
{
    /// <summary>
    /// Every element built here carries this as a valueless attribute. The value is specific to
    /// this component and differs from the one in the main layout.
    /// </summary>
    private const string ScopeAttribute = "b-3aos6213il";

    [Parameter]
    public RenderFragment ChildContent { get; set; }

    [Parameter]
    public RenderFragment AdditionalFooterButtons { get; set; }

    /// <summary>
    /// Backing field for the bindable CancellationTokenSource. When it is not null during loading,
    /// the overlay renders a Cancel button wired to its Cancel method.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;
    [Parameter]
    public CancellationTokenSource CancellationTokenSource 
    { 
        get => _cancellationTokenSource;
        set
        {
            // Assigning the same instance returns early, so a parent that passes the same source
            // on every render does not receive CancellationTokenSourceChanged each time.
            if(_cancellationTokenSource == value)
            {
                return;
            }

            _cancellationTokenSource = value;
            // The returned task is not awaited. The parent is notified of every new value,
            // including null.
            CancellationTokenSourceChanged.InvokeAsync(value);
        }
    }

    [Parameter]
    public EventCallback<CancellationTokenSource> CancellationTokenSourceChanged { get; set; }

    [Parameter]
    public string Title { get; set; }

    [Parameter]
    public string Description { get; set; }

    /// <summary>
    /// The footer shows at most one action button. Since ShowOkButton defaults to true, Finish
    /// appears only when the caller turns OK off.
    /// </summary>
    [Parameter]
    public bool ShowFinishButton { get; set; } = false;

    [Parameter]
    public bool ShowOkButton { get; set; } = true;

    [Parameter]
    public bool ShowNextButton { get; set; } = true;

    /// <summary>
    /// Removes the back link and every footer action button, and widens the wrapper of the
    /// additional buttons to w-100. The Enter key still calls OnOk.
    /// </summary>
    [Parameter]
    public bool HideAllButtons { get; set; } = false;

    /// <summary>
    /// Switches the footer row to justify-content-between, which pushes the additional buttons and
    /// the action button to opposite ends.
    /// </summary>
    [Parameter]
    public bool OffsetAdditionalButtons { get; set; } = false;

    private bool _isLoading;

    [Parameter]
    public bool IsLoading
    {
        // Uses the same guard as the cancellation source: IsLoadingChanged fires only when the
        // value actually flips.
        get => _isLoading; set
        {
            if (_isLoading == value)
            {
                return;
            }

            _isLoading = value;
            IsLoadingChanged.InvokeAsync(value);
        }
    }

    [Parameter]
    public EventCallback<bool> IsLoadingChanged { get; set; }

    /// <summary>
    /// Appended to NavigationManager.BaseUri for the back link. A null value yields the base URI
    /// itself.
    /// </summary>
    [Parameter]
    public string BackUrl { get; set; }

    /// <summary>
    /// Passed action will be triggered when OK button is clicked.
    /// Next and OK buttons are both hidden if this fragment is not passed.
    /// </summary>
    [Parameter]
    public Func<Task> OnOk { get; set; }

    /// <summary>
    /// Affects only the Enter shortcut in OnEnter; the footer buttons ignore it.
    /// </summary>
    [Parameter]
    public bool AllowOnEnter { get; set; } = true;

    [Inject]
    public NavigationManager NavigationManager { get; set; }

    [Inject]
    public TranslationCache TranslationCache { get; set; }


    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

    /// <summary>
    /// Source of progress messages. Each message replaces LoadingText, which the overlay shows only
    /// while IsLoading is true.
    /// </summary>
    [Inject]
    public IObservable<LoadingContextChanged> LogObservable { get; set; }

    [Inject]
    public IJSRuntime JsRuntime { get; set; }

    public Translation Translation;
    /// <summary>
    /// Never reset, so the last message received remains and shows again the next time the overlay
    /// opens, until a newer message arrives.
    /// </summary>
    public string LoadingText = null;
    /// <summary>
    /// Kept so Dispose can end the subscription. It is null if the component is disposed before
    /// OnInitializedAsync subscribed, which the ?. in Dispose covers.
    /// </summary>
    private IDisposable _logSubscription;

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the translation await means messages published during that await are
        // already received.
        _logSubscription = LogObservable.Subscribe(OnLoadingContextChanged);

        Translation = await TranslationCache.GetTranslationAsync();

        await base.OnInitializedAsync();
    }

    /// <summary>
    /// Runs after every render, not only the first, so the JS function also sees elements added by
    /// later renders, such as the back arrow or the cancel overlay.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await JsRuntime.InvokeVoidAsync("createLucideIcons");
    }

    /// <summary>
    /// Bound to keyup on the outer div, so an Enter released anywhere inside the layout, including
    /// in child inputs, reaches here. The lower-cased Code matches the main Enter key but not
    /// NumpadEnter. Nothing runs while loading, when AllowOnEnter is false, or when OnOk is
    /// missing.
    /// </summary>
    private async Task OnEnter(KeyboardEventArgs e)
    {
        if (e.Code?.ToLowerInvariant() == "enter" && AllowOnEnter && !IsLoading && OnOk != null)
        {
            await OnOk.Invoke();
        }
    }

    /// <summary>
    /// Can be called from the observable's thread, so the re-render goes through InvokeAsync onto
    /// the renderer's context. The returned task is not awaited.
    /// </summary>
    public void OnLoadingContextChanged(LoadingContextChanged loadingContextChanged)
    {
        LoadingText = loadingContextChanged.LoadingText;

        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Ends the log subscription, so later messages no longer reach this component.
    /// </summary>
    public void Dispose()
    {
        _logSubscription?.Dispose();
    }

    /// <summary>
    /// The outer div handles keyup for Enter. Inside it, loadingContainer holds the overlay, when
    /// shown, as its first child, followed by setup-content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mx-auto px-2 content-container p-0");
        builder.AddAttribute(2, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnEnter));
        builder.AddAttribute(3, ScopeAttribute);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "loading-container");
        builder.AddAttribute(6, "id", "loadingContainer");
        builder.AddAttribute(7, ScopeAttribute);

        // The overlay div is present for the whole time IsLoading is true. Its inner parts use
        // their own sequence numbers whether or not they render.
        if (IsLoading)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "is-loading");
            builder.AddAttribute(10, ScopeAttribute);

            // The inner block is shown when there is a loading text, or when cancel is possible.
            // With neither, only the empty overlay div is rendered.
            if (!string.IsNullOrEmpty(LoadingText) || CancellationTokenSource != null)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "d-flex justify-content-between load");
                builder.AddAttribute(13, ScopeAttribute);

                if (!string.IsNullOrEmpty(LoadingText))
                {
                    builder.OpenElement(14, "p");
                    builder.AddAttribute(15, "class", "loading-text mt-3 mb-0");
                    builder.AddAttribute(16, ScopeAttribute);
                    builder.AddContent(17, LoadingText);
                    builder.CloseElement();
                }

                if (CancellationTokenSource != null)
                {
                    builder.OpenElement(18, "button");
                    builder.AddAttribute(19, "class", "btn btn-gray-border");
                    // Clicking calls Cancel on the bound source. IsLoading is not changed here.
                    builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancellationTokenSource.Cancel));
                    // Without loading text the button gets a 105px top margin; with text it gets
                    // an empty style.
                    builder.AddAttribute(21, "style", string.IsNullOrEmpty(LoadingText) ? "margin-top: 105px;" : "");
                    builder.AddAttribute(22, ScopeAttribute);
                    // The label is null until Translation has loaded.
                    builder.AddContent(23, Translation?.Mapper.GetValueOrDefault("cancel"));
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "setup-content");
        builder.AddAttribute(26, ScopeAttribute);

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "setup-title");
        builder.AddAttribute(29, ScopeAttribute);

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "d-flex align-items-center gap-12px");
        builder.AddAttribute(32, ScopeAttribute);

        if (!HideAllButtons)
        {
            builder.OpenElement(33, "a");
            builder.AddAttribute(34, "class", "btn btn-gray-border-icon");
            // A BaseUri ending in a slash plus a relative BackUrl gives an absolute link. A
            // BackUrl that starts with a slash produces a double slash.
            builder.AddAttribute(35, "href", NavigationManager.BaseUri + BackUrl);
            builder.AddAttribute(36, ScopeAttribute);
            builder.OpenComponent<Icon>(37);
            builder.AddComponentParameter(38, "Name", "arrow-left");
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The title span and the description div are both skipped when their text is null or
        // empty.
        if (!string.IsNullOrEmpty(Title))
        {
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "class", "title");
            builder.AddAttribute(41, ScopeAttribute);
            builder.AddContent(42, Title);
            builder.CloseElement();
        }

        builder.CloseElement();

        if (!string.IsNullOrEmpty(Description))
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "setup-description");
            builder.AddAttribute(45, ScopeAttribute);
            // MarkupString inserts Description as HTML rather than encoded text, so any tags in it
            // render as elements.
            builder.AddContent(46, new MarkupString(Description));
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.AddMarkupContent(47, "\r\n            ");

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "settings-content");
        builder.AddAttribute(50, ScopeAttribute);

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, ScopeAttribute);
        // The caller's page content, placed above the footer.
        builder.AddContent(53, ChildContent);
        builder.CloseElement();

        builder.AddMarkupContent(54, "\r\n                ");

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", OffsetAdditionalButtons ? "d-flex justify-content-between" : "d-flex");
        builder.AddAttribute(57, ScopeAttribute);

        if (AdditionalFooterButtons != null)
        {
            builder.OpenElement(58, "div");
            // With HideAllButtons set, the additional buttons take the full width because no
            // action button shares the row.
            builder.AddAttribute(59, "class", HideAllButtons ? "w-100" : "");
            builder.AddAttribute(60, ScopeAttribute);
            builder.AddContent(61, AdditionalFooterButtons);
            builder.CloseElement();
        }

        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "d-flex");
        builder.AddAttribute(64, ScopeAttribute);

        if (!HideAllButtons)
        {
            // Precedence: ShowOkButton true gives OK even if ShowFinishButton is also true.
            // ShowOkButton false with ShowFinishButton true gives Finish. Both false with
            // ShowNextButton true gives Next. Every one of them requires OnOk.
            if (ShowOkButton && OnOk != null)
            {
                builder.OpenElement(65, "button");
                builder.AddAttribute(66, "class", "btn btn-green-fill");
                // The Func<Task> overload makes the callback await OnOk and then re-render this
                // layout. Unlike Enter, the click path does not check IsLoading.
                builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOk));
                builder.AddAttribute(68, ScopeAttribute);
                builder.AddContent(69, Translation?.Mapper.GetValueOrDefault("ok"));
                builder.CloseElement();
            }
            else if (ShowFinishButton && OnOk != null)
            {
                builder.OpenElement(70, "button");
                // Finish and Next carry the order-4 class; OK does not.
                builder.AddAttribute(71, "class", "btn btn-green-fill order-4");
                builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOk));
                builder.AddAttribute(73, ScopeAttribute);
                builder.AddContent(74, Translation?.Mapper.GetValueOrDefault("finish"));
                builder.CloseElement();
            }
            else if (ShowNextButton && OnOk != null)
            {
                builder.OpenElement(75, "button");
                builder.AddAttribute(76, "class", "btn btn-green-fill order-4");
                builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOk));
                builder.AddAttribute(78, ScopeAttribute);
                builder.AddContent(79, Translation?.Mapper.GetValueOrDefault("next"));
                builder.CloseElement();
            }
        }

        // These close, in order, the action-button div, the footer row, settings-content,
        // setup-content, loadingContainer and the outer div.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
