/*
 * Renders a Razor view with its model into MJML markup, then converts that MJML to HTML with
 * Mjml.Net, raising an exception if MJML reports any errors.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Mjml.Net;

namespace Oblatix.CyveTor.Server.Mailing;

public class MjmlToHtmlRenderer
{
    private readonly RazorViewToStringRenderer _razorViewToStringRenderer;

    public MjmlToHtmlRenderer(RazorViewToStringRenderer razorViewToStringRenderer)
    {
        _razorViewToStringRenderer = razorViewToStringRenderer;
    }

    public string RenderMjmlToHtml<TModel>(TModel templateModel, string templateView)
    {
        var viewHtml = _razorViewToStringRenderer.RenderViewToString(templateView, templateModel);
        
        var mjml = new MjmlRenderer();
        // With Beautify off, the produced HTML stays compact instead of being indented.
        var options = new MjmlOptions()
        {
            Beautify = false
        };
        var result = mjml.Render(viewHtml, options);
        // A single error fails the whole render; the message lists every error along with the view
        // name.
        if (result.Errors.Any())
        {
            throw new InvalidOperationException($"Error rendering mjml: {string.Join(", ", result.Errors)}, templeView:{templateView}");
        }

        return result.Html;
    }
}
