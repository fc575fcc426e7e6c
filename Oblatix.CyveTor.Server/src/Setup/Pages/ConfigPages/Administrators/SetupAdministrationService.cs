/*
 * Lists the usernames of server administrators for the setup pages. It takes the members of the
 * server Administrator role from the role database, loads those users, and keeps only the user
 * type that matches the authentication setting in the settings file and the host operating system.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;

public class SetupAdministrationService
{
    private readonly ISetupDatabaseServiceProvider _setupDatabaseServiceProvider;
    private readonly SettingsFileUpdater _settingsFileUpdater;

    public SetupAdministrationService(
        ISetupDatabaseServiceProvider setupDatabaseServiceProvider,
        SettingsFileUpdater settingsFileUpdater)
    {
        _setupDatabaseServiceProvider = setupDatabaseServiceProvider;
        _settingsFileUpdater = settingsFileUpdater;
    }
    
    public async Task<string[]> GetAdministratorsAsync(CancellationToken cancellationToken)
    {
        // Passes CancellationToken.None, so cancellation affects only the user lookup below, not
        // this role query.
        var administratorIds = await _setupDatabaseServiceProvider.GetRequiredService<ServerRoleDatabase>()
            .GetServerRoleMembersAsync(
                new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId),
                CancellationToken.None)
            .ConfigureAwait(false);
        var administrators = await _setupDatabaseServiceProvider.GetRequiredService<IUserDatabase>()
            .GetAsync(UserDatabaseQuery.All
                .WithUserIds(administratorIds), cancellationToken).ConfigureAwait(false);
        var serverUsers = administrators
            .Where(u =>
            {
                // A fresh settings snapshot is read for every user inside the filter.
                var authType = _settingsFileUpdater.GetSnapshot().Get<string>("web.authentication.type");
                // Windows accounts count only on a Windows host; anywhere else, or with another
                // auth type, only "CyveTor" users are listed.
                if ((authType == null || authType == "Windows") && OperatingSystem.IsWindows())
                {
                    return u.UserType == "Windows";
                }
                else
                {
                    return u.UserType == "CyveTor";
                }
            });

        // Only usernames are returned; for example, on a Linux host, administrators whose type is
        // "Windows" are dropped.
        return serverUsers.Select(u => u.Username).ToArray();
    }
}
