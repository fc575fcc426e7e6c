using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Oblatix.CyveTor.Server.Setup.Components;

/// <summary>
/// A Lucide icon: an &lt;i data-lucide="name"&gt; element that the page's createLucideIcons script
/// turns into the icon's SVG.
/// </summary>
public class Icon : ComponentBase
{
    [Parameter]
    public string Name { get; set; } = string.Empty;

    [Parameter]
    public int? Size { get; set; }

    [Parameter]
    public string? Color { get; set; }

    [Parameter]
    public string? Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var style = string.Empty;
        if (Size is { } size) style += $"width:{size}px;height:{size}px;";
        if (!string.IsNullOrEmpty(Color)) style += $"color:{Color};";

        builder.OpenElement(0, "i");
        builder.AddAttribute(1, "data-lucide", Name);
        if (!string.IsNullOrEmpty(Class)) builder.AddAttribute(2, "class", Class);
        if (style.Length > 0) builder.AddAttribute(3, "style", style);
        builder.CloseElement();
    }
}
