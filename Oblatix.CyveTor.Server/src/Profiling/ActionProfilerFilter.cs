/*
 * Wraps each MVC action in a profiler task named after the action's display name, which stays open
 * until the rest of the action pipeline has completed.
 */
using Oblatix.CyveTor.Shared.Profiling;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Oblatix.CyveTor.Server.Profiling;

public class ActionProfilerFilter : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        using var _ = Shared.Profiling.Profiler.Task(context.ActionDescriptor.DisplayName);
        await next.Invoke();
    }
}
