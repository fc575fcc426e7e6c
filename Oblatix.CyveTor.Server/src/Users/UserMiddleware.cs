/*
 * ASP.NET Core middleware that resolves the requesting user before the rest of the pipeline runs.
 * It rejects inactive users with 403 and opens a user context scope that lasts for the downstream
 * call. Authorization failures and unknown users become 401 responses. A global setting, re-read
 * whenever settings change, controls whether the resolved username is echoed in a response header.
 */
using Oblatix.CyveTor.Shared.Logging;
using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public class UserMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ServerStartupArguments _startupArguments;
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private bool _returnUserInResponse;

    public UserMiddleware(RequestDelegate next, ServerStartupArguments startupArguments, IGlobalAppSettingsSnapshot appSettingsSnapshot, GlobalAppSettings appSettings)
    {
        _next = next;
        _startupArguments = startupArguments;
        _appSettingsSnapshot = appSettingsSnapshot;
        // Subscribing and then applying the current snapshot sets the flag before the first
        // request and keeps it in step with later changes.
        appSettings.Subscribe(OnAppSettingsChanged);
        OnAppSettingsChanged(appSettings.GetSnapshotForGlobalScope());
    }

    public async Task Invoke(HttpContext context, RequestUserHelper requestUserHelper, UserContextFactory userContextFactory, IUserContextScopeFactory userContextScopeFactory)
    {
        try
        {
            var user = await requestUserHelper.GetOrCreateUserAsync(context);
            // Headers can only be added before the response has started.
            if (user != null && _returnUserInResponse && !context.Response.HasStarted) context.Response.Headers.Append("CyveTor-Auth-Username", user.Username);

            if (user?.ActiveStatus == ServerUserStatus.Inactive)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsync("User not active");
                return;
            }

            var userContext = user != null ? await userContextFactory.CreateAsync(user) : null;
            // The using declaration keeps the scope open until _next returns, so downstream
            // handlers run inside this user's context; anonymous requests get no scope.
            using var scope = user != null ? userContextScopeFactory.Create(userContext!) : null;
            
            await _next(context);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or UserNotFoundException)
        {
            ApplicationLog.WriteError(ex);
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsync(ex is UnauthorizedAccessException ? "Unauthorized" : "User not found");
        }
    }

    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot snapshot)
    {
        _returnUserInResponse = snapshot.Get<bool>("diagnostics.returnUserInHttpResponse");
    }
}
