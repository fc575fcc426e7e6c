using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Routing;

namespace Oblatix.CyveTor.Shared;

public static class HttpContextExtensions
{
    /// <summary>Writes an MVC action result as the response, outside of MVC (e.g. in a middleware).</summary>
    public static Task WriteResultAsync<TResult>(this HttpContext context, TResult result) where TResult : IActionResult =>
        result.ExecuteResultAsync(new ActionContext(context, context.GetRouteData(), new ActionDescriptor()));
}
