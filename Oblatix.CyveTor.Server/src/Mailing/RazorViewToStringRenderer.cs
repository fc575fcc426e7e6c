using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// Renders a Razor view of the server, /Views/{viewName}.cshtml, with a model to a string, outside
/// any HTTP request (mails are built by background jobs).
/// </summary>
public class RazorViewToStringRenderer
{
    private readonly IRazorViewEngine _viewEngine;
    private readonly ITempDataProvider _tempDataProvider;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// The views get their services from the container (an IServiceProvider is not registered in
    /// every container, the setup wizard's one lacks it).
    /// </summary>
    public RazorViewToStringRenderer(IRazorViewEngine viewEngine, ITempDataProvider tempDataProvider, ILifetimeScope lifetimeScope)
    {
        _viewEngine = viewEngine;
        _tempDataProvider = tempDataProvider;
        _serviceProvider = new AutofacServiceProvider(lifetimeScope);
    }

    public static string GetViewPath(string viewName) => $"/Views/{viewName}.cshtml";

    /// <summary>
    /// Throws InvalidOperationException when the view is not part of the build.
    /// </summary>
    public string RenderViewToString<TModel>(string viewName, TModel model)
    {
        var httpContext = new DefaultHttpContext { RequestServices = _serviceProvider };
        var actionContext = new ActionContext(httpContext, new RouteData(), new ActionDescriptor());
        var view = FindView(actionContext, viewName);

        using var output = new StringWriter();
        var viewData = new ViewDataDictionary<TModel>(new EmptyModelMetadataProvider(), new ModelStateDictionary())
        {
            Model = model,
        };
        var viewContext = new ViewContext(
            actionContext,
            view,
            viewData,
            new TempDataDictionary(httpContext, _tempDataProvider),
            output,
            new HtmlHelperOptions());

        view.RenderAsync(viewContext).GetAwaiter().GetResult();
        return output.ToString();
    }

    private IView FindView(ActionContext actionContext, string viewName)
    {
        var viewPath = GetViewPath(viewName);
        var getViewResult = _viewEngine.GetView(executingFilePath: null, viewPath: viewPath, isMainPage: true);
        if (getViewResult.Success)
        {
            return getViewResult.View;
        }

        var findViewResult = _viewEngine.FindView(actionContext, viewName, isMainPage: true);
        if (findViewResult.Success)
        {
            return findViewResult.View;
        }

        var searchedLocations = getViewResult.SearchedLocations.Concat(findViewResult.SearchedLocations);
        throw new InvalidOperationException(
            $"Unable to find mail view '{viewPath}'. Searched: {string.Join(", ", searchedLocations)}");
    }
}
