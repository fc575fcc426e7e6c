/*
 * Error page that reads a message and a return URL from the query string, loads the current
 * translation before the first render, and asks the browser to build Lucide icons after every
 * render.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Oblatix.CyveTor.Server.Setup.Pages.Error;

[Route("/error")]
public partial class Error
{
    [Parameter]
    [SupplyParameterFromQuery(Name = "message")]
    public string? Message { get; set; }

    [Parameter]
    [SupplyParameterFromQuery(Name = "returnUrl")]
    public string? ReturnUrl { get; set; }

    [Inject]
    public required NavigationManager NavigationManager { get; set; }

    [Inject]
    public required TranslationCache TranslationCache { get; set; }

    [Inject]
    public required IJSRuntime JsRuntime { get; set; }

    public Translation? Translation;

    protected override async Task OnInitializedAsync()
    {
        Translation = await TranslationCache.GetTranslationAsync();
        await base.OnInitializedAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render, not just the first, so icons added by later renders are also
        // created.
        await JsRuntime.InvokeVoidAsync("createLucideIcons");
    }
}
