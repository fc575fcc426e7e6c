/*
 * Frames the setup pages, first with a full-screen spinner while the database connection is
 * checked, then with a header holding a logo and an exit button above the routed page Body.
 * OnInitializedAsync drives the switch: it sets IsCheckingConnection, lets
 * DatabaseConnectionHandler connect or return a URL to redirect to, clears the flag and loads the
 * Translation. The exit button calls OnExit, which asks each injected config summary whether it is
 * still required and, if any is, asks the user through the browser's confirm dialog before
 * navigating away. Translation stays null until it has loaded, so every text lookup is
 * null-conditional.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Oblatix.CyveTor.Server.Setup.Pages.Layouts;

public class MainLayout : LayoutComponentBase
{
    /// <summary>
    /// Every element this layout builds carries this as a valueless attribute. The same literal is
    /// repeated inside StartupMarkup and the other markup strings, so changing it means changing
    /// those strings too.
    /// </summary>
    private const string ScopeAttribute = "b-4wujqgf65o";

    /// <summary>
    /// Raw HTML for the connection check: an SVG ring and an inline script that recomputes the arc
    /// path each animation frame. Rotation per frame is delta × 0.35 × a multiplier between 0.9 and
    /// 1.3 (1.1 mid-cycle), so a 16 ms frame at 1.1 advances about 6.2 degrees. The arc grows over
    /// one 360-degree turn and shrinks over the next.
    /// </summary>
    private const string StartupMarkup =
        "<div class=\"w-100 h-100 position-fixed\" b-4wujqgf65o><div class=\"page-center\" b-4wujqgf65o><div class=\"startup-text\" b-4wujqgf65o>Setup starting</div>\r\n" +
        "                        <div class=\"center-align\" b-4wujqgf65o><svg width=\"60\" height=\"60\" viewBox=\"0 0 100 100\" xmlns=\"http://www.w3.org/2000/svg\" b-4wujqgf65o><circle cx=\"50\" cy=\"50\" r=\"45\" fill=\"none\" stroke=\"var(--green-50)\" stroke-width=\"12\" b-4wujqgf65o></circle>\r\n" +
        "                                <path id=\"arc\" fill=\"none\" stroke=\"var(--green-600)\" stroke-width=\"12\" stroke-linecap=\"round\" b-4wujqgf65o></path>\r\n" +
        "                                <script b-4wujqgf65o>\r\n" +
        "                                    const arc = document.getElementById('arc');\r\n" +
        "                                    let angleStart = 0;\r\n" +
        "                                    let angleExtent = 5; // Starting arc length\r\n" +
        "                                    let totalRotation = 0;\r\n" +
        "                                    function updateArc() {\r\n" +
        "                                      const angleEnd = angleStart + angleExtent;\r\n" +
        "                                      const start = polarToCartesian(50, 50, 45, angleEnd);\r\n" +
        "                                      const end = polarToCartesian(50, 50, 45, angleStart);\r\n" +
        "                                      const largeArcFlag = angleExtent > 180 ? 1 : 0;\r\n" +
        "                                      const d = [\r\n" +
        "                                        'M', start.x, start.y,\r\n" +
        "                                        'A', 45, 45, 0, largeArcFlag, 0, end.x, end.y\r\n" +
        "                                      ].join(' ');\r\n" +
        "                                      arc.setAttribute('d', d);\r\n" +
        "                                    }\r\n" +
        "                                    function polarToCartesian(cx, cy, r, angle) {\r\n" +
        "                                      const rad = (angle - 90) * Math.PI / 180.0;\r\n" +
        "                                      return {\r\n" +
        "                                        x: cx + r * Math.cos(rad),\r\n" +
        "                                        y: cy + r * Math.sin(rad)\r\n" +
        "                                      };\r\n" +
        "                                    }\r\n" +
        "                                    let lastTime = null;\r\n" +
        "                                    function animate(time) {\r\n" +
        "                                      if (lastTime !== null) {\r\n" +
        "                                        const delta = time - lastTime;\r\n" +
        "\r\n" +
        "                                        // Calculate speed based on position in 2-rotation cycle (720 degrees)\r\n" +
        "                                        const cyclePosition = totalRotation % 720;\r\n" +
        "                                        let speedMultiplier;\r\n" +
        "\r\n" +
        "                                        if (cyclePosition < 120) {\r\n" +
        "                                          // Speed up in first 120 degrees\r\n" +
        "                                          speedMultiplier = 1.1 + (cyclePosition / 120) * 0.2;\r\n" +
        "                                        } else if (cyclePosition > 600) {\r\n" +
        "                                          // Slow down in last 120 degrees (600-720)\r\n" +
        "                                          speedMultiplier = 1.1 - ((cyclePosition - 600) / 120) * 0.2;\r\n" +
        "                                        } else {\r\n" +
        "                                          // Constant speed in middle\r\n" +
        "                                          speedMultiplier = 1.1;\r\n" +
        "                                        }\r\n" +
        "\r\n" +
        "                                        const rotationSpeed = delta * 0.35 * speedMultiplier;\r\n" +
        "                                        angleStart = (angleStart + rotationSpeed) % 360;\r\n" +
        "\r\n" +
        "                                        // Arc size changes over full rotations\r\n" +
        "                                        if (cyclePosition < 360) {\r\n" +
        "                                          // Grow throughout first rotation (360 degrees)\r\n" +
        "                                          angleExtent = 5 + (cyclePosition / 360) * 115; // grow from 5 to 120\r\n" +
        "                                        } else {\r\n" +
        "                                          // Shrink from front throughout second rotation (360-720 degrees)\r\n" +
        "                                          const shrinkProgress = (cyclePosition - 360) / 360;\r\n" +
        "                                          angleExtent = 120 - shrinkProgress * 115; // shrink from 120 to 5\r\n" +
        "                                          // Move start position forward to shrink from front\r\n" +
        "                                          angleStart = (angleStart + shrinkProgress * 115 * delta * 0.001) % 360;\r\n" +
        "                                        }\r\n" +
        "                                        totalRotation += rotationSpeed;\r\n" +
        "\r\n" +
        "                                        updateArc();\r\n" +
        "                                      }\r\n" +
        "                                      lastTime = time;\r\n" +
        "                                      requestAnimationFrame(animate);\r\n" +
        "                                    }\r\n" +
        "                                    requestAnimationFrame(animate);\r\n" +
        "                                </script></svg></div></div></div>";

    /// <summary>
    /// Supplies the connection check. Injection replaces the null initializer before
    /// OnInitializedAsync runs.
    /// </summary>
    [Inject]
    private DatabaseConnectionHandler DatabaseConnectionHandler { get; set; } = null;

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    /// <summary>
    /// OnExit asks each entry for its view model, in array order, to find settings that are still
    /// required.
    /// </summary>
    [Inject]
    public IConfigSummary[] ConfigSummaries { get; set; } = null;

    [Inject]
    private TranslationCache TranslationCache { get; set; }

    [Inject]
    public IJSRuntime JsRuntime { get; set; }

    /// <summary>
    /// True only during the connection check in OnInitializedAsync. While it is set,
    /// BuildRenderTree renders StartupMarkup instead of the header and Body.
    /// </summary>
    public bool IsCheckingConnection { get; set; }

    /// <summary>
    /// Null until OnInitializedAsync has loaded it. Readers use ?., so the layout can render before
    /// it arrives; for example, the exit button then shows the fallback "Exit".
    /// </summary>
    public Translation Translation;

    protected override async Task OnInitializedAsync()
    {
        // The flag is set and a render is requested before any await, so the spinner is showing
        // while the connection attempt below is pending.
        IsCheckingConnection = true;
        await InvokeAsync(StateHasChanged);

        // A null result leaves the user on the current page. Any other value is a URL the user is
        // sent to before the flag is cleared.
        var navigationUrl = await DatabaseConnectionHandler.ConnectOrGetNavigationUrlAsync();
        if (navigationUrl != null)
        {
            NavigationManager.NavigateTo(navigationUrl);
        }

        // There is no explicit StateHasChanged here. The framework re-renders once the
        // OnInitializedAsync task completes, which shows the header and Body branch with the
        // loaded Translation.
        IsCheckingConnection = false;

        Translation = await TranslationCache.GetTranslationAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Handles the header's exit button. Summaries are awaited one after another, so one slow
    /// summary delays the whole check. Any view model with IsRequired set turns a direct exit into
    /// a confirmation.
    /// </summary>
    public async Task OnExit()
    {
        var configSummaries = new List<ConfigSummaryViewModel>();
        foreach (var config in ConfigSummaries)
        {
            configSummaries.Add(await config.GetViewModelAsync());
        }

        if (configSummaries.Any(c => c.IsRequired))
        {
            // Builds the confirm text: the not-configured message, one line per required title,
            // then the exit question. With required titles A and B the dialog shows four lines:
            // message, A, B, question. If Translation is still null, the first and last lines are
            // empty.
            var body = string.Join("\n", configSummaries.Where(cs => cs.IsRequired).Select(cs => cs.Title));
            var text = $"{Translation?.Mapper.GetValueOrDefault("setup.notAllFieldsConfigured")}\n{body}\n{Translation?.Mapper.GetValueOrDefault("setup.areYouSureYouWantToExit")}";

            // Calls the browser's window.confirm through JS interop. When it returns false, the
            // user stays on the page.
            if (await JsRuntime.InvokeAsync<bool>("confirm", text))
            {
                NavigationManager.NavigateTo(Urls.Exit());
            }
        }
        else
        {
            // No summary is still required, so the layout exits without asking.
            NavigationManager.NavigateTo(Urls.Exit());
        }
    }

    /// <summary>
    /// Both branches sit inside div.page &gt; main &gt; article. Sequence numbers are fixed per
    /// code location, as Blazor's diffing expects, and the two branches use different numbers, so
    /// switching from the spinner to the main view replaces the content rather than patching it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page");
        builder.AddAttribute(2, ScopeAttribute);
        builder.OpenElement(3, "main");
        builder.AddAttribute(4, ScopeAttribute);
        builder.OpenElement(5, "article");
        builder.AddAttribute(6, ScopeAttribute);

        if (IsCheckingConnection)
        {
            // The whole spinner block is a single markup frame, which is dropped once
            // IsCheckingConnection turns false.
            builder.AddMarkupContent(7, StartupMarkup);
        }
        else
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "main-container");
            builder.AddAttribute(10, ScopeAttribute);

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "d-flex align-items-center justify-content-between my-24px");
            builder.AddAttribute(13, ScopeAttribute);
            // An empty div styled by the logo-with-name class. The whitespace text after it sits
            // between the logo and the exit button.
            builder.AddMarkupContent(14, "<div class=\"logo-with-name\" b-4wujqgf65o></div>\r\n                        ");

            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "class", "btn btn-gray-border-xs");
            // The EventCallback has this component as receiver, so the layout re-renders after the
            // OnExit task finishes.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnExit));
            builder.AddAttribute(18, ScopeAttribute);
            // An icon element marked with data-lucide, followed by the translated label, or "Exit"
            // while Translation is null.
            builder.AddMarkupContent(19, "<i data-lucide=\"log-out\" width=\"16\" height=\"16\" b-4wujqgf65o></i>\r\n                            ");
            builder.AddContent(20, Translation?.Mapper.GetValueOrDefault("setup.exit") ?? "Exit");
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(21, "\r\n                    ");

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "main-container-body");
            builder.AddAttribute(24, ScopeAttribute);
            // The routed page content goes into main-container-body, below the header.
            builder.AddContent(25, Body);
            builder.CloseElement();

            builder.CloseElement();
        }

        // These close article, main and the outer page div, in that order. Each branch above is
        // balanced before this point.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
