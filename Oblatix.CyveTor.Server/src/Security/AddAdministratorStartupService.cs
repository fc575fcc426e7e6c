/*
 * Adds an administrator account at server start, taking credentials from the admin settings first
 * and from the startup arguments only when no admin username is configured. The security service
 * is created once when the object is built. When no service is created, StartAsync adds nothing
 * and reports NotStarted.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.StartupServices;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Security;

public class AddAdministratorStartupService(SecurityServiceFactory securityServiceFactory, ServerStartupArguments startupArguments, GlobalAppSettings appSettings, ILogger<AddAdministratorStartupService> logger) : IStartupService
{
    /// <summary>
    /// Created once per instance with a null argument; a null result makes StartAsync return
    /// NotStarted at once.
    /// </summary>
    private readonly ISecurityService? _securityService = securityServiceFactory.Create(null);

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        if (_securityService == null)
            return StartupServiceStartResult.NotStarted;
        
        var settings = appSettings.GetSnapshot();
        // A configured username takes precedence over the startup arguments. The existing admin is
        // kept, and the result is NotStarted whatever the add returns.
        if (settings.Get<string>("admin.username") is { } username)
        {
            logger.LogInformation("Admin is being added from settings.");
            var password = settings.Get<string>("admin.password");
            await _securityService.AddAdministratorAsync(username, password, replaceExistingAdmin: false, startup: false, cancellationToken).ConfigureAwait(false);
            
            return StartupServiceStartResult.NotStarted;
        }

        if (startupArguments.AddAdmin)
        {
            logger.LogInformation("Admin is being added from startup arguments.");
            var result = await _securityService.AddAdministratorAsync(startupArguments.Username, startupArguments.Password, replaceExistingAdmin: true, startup: true, cancellationToken).ConfigureAwait(false);
            // Started is reported only when a new admin was created; any other result maps to
            // NotStarted.
            return result == SecurityTypes.AddAdministratorResult.Created ? StartupServiceStartResult.Started : StartupServiceStartResult.NotStarted;
        }

        return StartupServiceStartResult.NotStarted;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(true);
    }
}
