/*
 * Covers password reset flows, e-mail and mail-error updates, deactivation, Active Directory
 * detail refresh and per-user permission computation. Most public methods look a user up through
 * the partial class's data helpers and pass it to one or more update helpers, so each operation is
 * a short fetch-then-write sequence. Both reset methods store the new password and then set the
 * failed log-in count to zero. GetAllowedOperationsAsync grants operation sets from team roles in
 * one pass, then drops or narrows them in a second pass based on the current user's teams and the
 * Windows account state.
 */
using System.Collections;
using System.Data;
using System.DirectoryServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Oblatix.CyveTor.Server.Cal;
using Oblatix.CyveTor.Server.Db.Users;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Server.KioskConnections;
using Oblatix.CyveTor.Server.Sessions;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.WorkTimeConfigurations;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using Oblatix.CyveTor.Server.Db.Apps;
using Oblatix.CyveTor.Server.Db.Errors;
using Oblatix.CyveTor.Server.Db.Settings;

// ReSharper disable once CheckNamespace
namespace Oblatix.CyveTor.Server.Users;

/// <inheritdoc />
public partial class UserService : IUserService
{
    /// <inheritdoc />
    public IUserSource CreateUserSource(
        string username,
        string? displayName = null,
        string? password = null,
        string? token = null,
        string? cookieSecret = null,
        string? lockSecret = null,
        string? passwordResetSecret = null)
    {
        // Passes every argument through in declared order, so callers that omit the optional
        // secrets get a CyveTorUser with those values null.
        return new CyveTorUser(
            username,
            displayName,
            password,
            token,
            cookieSecret,
            lockSecret,
            passwordResetSecret);
    }

    /// <inheritdoc />
    public async Task<ServerUser?> ForgetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        ServerUser? serverUser = null;
        // The value is treated as an e-mail address when IsEmailFormat accepts it, otherwise as a
        // username; the null-forgiving operator assumes the caller filled UsernameOrEmail.
        var details = cyveTorUser.UsernameOrEmail!;
        if (IsEmailFormat(details))
        {
            var users = await GetServerUserByEmailAsync(details, cancellationToken);
            // SingleOrDefault throws when more than one user shares the address and yields null
            // when none does.
            var firstUser = users.SingleOrDefault();
            // With no match, a ServerUser with id -1 is used, so the e-mail path never returns
            // null and the reset-secret update below still runs.
            serverUser = firstUser ?? new ServerUser(-1);
        }
        else
        {
            // This result is not replaced when no user is found, so it may be null when passed to
            // the update.
            serverUser = await GetServerUserByUsernameAsync(details, cancellationToken);
        }

        await UpdatePasswordResetSecretAsync(serverUser, cancellationToken);
        return serverUser;
    }

    /// <inheritdoc />
    public async Task<ServerUser?> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        // Finds the user whose stored reset secret matches the supplied one; the result is
        // dereferenced with the null-forgiving operator, so the lookup is expected to succeed.
        var serverUser = await GetServerUserByPasswordResetSecretAsync(
            cyveTorUser.PasswordResetSecret!, cancellationToken);
        await UpdatePasswordAndResetSecretAsync(serverUser!, cyveTorUser.Password!, cancellationToken);
        // After the new password is stored, the failed log-in count is set to 0 with a null second
        // value, so a user blocked by failed attempts can log in again.
        await UpdateFailedLogInsAsync(serverUser!, 0, null, cancellationToken);
        return serverUser;
    }

    /// <inheritdoc />
    public async Task<ServerUser?> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        // A missing UserId becomes 0 through GetValueOrDefault; unlike ResetPasswordAsync, no
        // reset secret is needed and the user is found by id alone.
        var serverUser = await GetServerUserByUserIdAsync(cyveTorUser.UserId.GetValueOrDefault(), cancellationToken);
        await UpdatePasswordAndResetSecretAsync(serverUser!, cyveTorUser.Password!, cancellationToken);
        await UpdateFailedLogInsAsync(serverUser!, 0, null, cancellationToken);
        return serverUser;
    }

    /// <inheritdoc />
    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        var serverUser = await GetServerUserByUserIdAsync(userId, cancellationToken);
        // The full user is fetched first because the update helper takes a ServerUser rather than
        // an id.
        await UpdateServerUserEmailAsync(serverUser!, email, cancellationToken);
    }

    /// <inheritdoc />
    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        await UpdateNotExpiredPasswordResetSecretsAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
    {
        await UpdateMailErrorAsync(userId, mailError, cancellationToken);
    }

    /// <summary>
    /// System.DirectoryServices is supported only on Windows, so callers must guard this method by
    /// platform.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        var username = user.Username;
        // The search is rooted at the LDAP path stored on the user and covers its whole subtree.
        using var directoryEntry = new DirectoryEntry("LDAP://" + user.LdapPath);
        using var directorySearcher = new DirectorySearcher(directoryEntry);
        directorySearcher.SearchScope = SearchScope.Subtree;
        directorySearcher.PropertiesToLoad.Add("displayName");
        directorySearcher.PropertiesToLoad.Add("mail");
        // The username is escaped before being spliced into the filter so characters such as * or
        // ( cannot change its meaning; for example "a*b" gives (samAccountName=a\2ab).
        directorySearcher.Filter = "(samAccountName=" + EscapeLdapFilterValue(username) + ")";

        var result = directorySearcher.FindOne();
        // With no directory match the user is left unchanged and nothing is written.
        if (result is null)
            return;
        var properties = result.Properties;
        var displayName = properties.GetPropertyValue("displayName");
        // Both fields are overwritten with whatever the directory returned, then persisted
        // together.
        user.DisplayName = displayName;
        var mail = properties.GetPropertyValue("mail");
        user.Email = mail;
        await UpdateDisplayNameAndEmailAsync(user, cancellationToken);
    }

    /// <summary>
    /// Replaces the five characters that are special in LDAP filters with a backslash and two hex
    /// digits, copying every other character unchanged. Null becomes an empty string, and an empty
    /// string is returned as is.
    /// </summary>
    private static string EscapeLdapFilterValue(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return value ?? string.Empty;

        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '\\': builder.Append(@"\5c"); break;
                case '*': builder.Append(@"\2a"); break;
                case '(': builder.Append(@"\28"); break;
                case ')': builder.Append(@"\29"); break;
                case '\0': builder.Append(@"\00"); break;
                default: builder.Append(ch); break;
            }
        }

        return builder.ToString();
    }

    /// <inheritdoc />
    public async Task<ServerUser?> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // Deactivates a new ServerUser built from the argument and persists it; the returned
        // object is that new instance, not the one passed in.
        var updatedUser = new ServerUser(serverUser);
        updatedUser.Deactivate();
        await UpdateDeactivationDetailsAsync(updatedUser, cancellationToken);
        return updatedUser;
    }

    /// <inheritdoc />
    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        return await UsersBelowLicenseLimitAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users, int currentUserId,
        CancellationToken cancellationToken = default)
    {
        // Values are nullable so the deny pass can mark a user with null, which the final filter
        // then drops.
        var allowedOperations = new Dictionary<int, IReadOnlySet<ServerUserOperation>?>();
        // Members are fetched only for users with ApplyTeams set, one call each, run concurrently
        // through Task.WhenAll; users without ApplyTeams therefore have no memberships below.
        var tasks = users
            .Where(u => u.ApplyTeams)
            .Select(user => GetTeamMembersForUserIdAsync(user.UserId, cancellationToken));

        var teamMembers = await Task.WhenAll(tasks);
        foreach (var user in users)
        {
            // Only Owner and Manager entries count; any other role leaves the user with the same
            // two-operation set as having no team.
            var userMemberships = teamMembers
                .SelectMany(x => x)
                .Where(x => x.UserId == user.UserId)
                .Where(x => x.TeamRole is TeamRole.Owner or TeamRole.Manager);
            HashSet<ServerUserOperation> operations;

            if (!userMemberships.Any())
            {
                operations = new HashSet<ServerUserOperation>
                {
                    ServerUserOperation.ViewGeneralInformation,
                    ServerUserOperation.SearchView,
                };
                allowedOperations[user.UserId] = operations;
                continue;
            }

            operations = new HashSet<ServerUserOperation>
            {
                ServerUserOperation.ViewGeneralInformation,
                ServerUserOperation.SearchView,
                ServerUserOperation.ViewConnections,
                ServerUserOperation.ViewEffectiveRules,
                ServerUserOperation.ViewOwnedRules,
                ServerUserOperation.ViewFilteredRules,
                ServerUserOperation.ViewWorkTimeSettings,
                ServerUserOperation.ViewReportSearches,
                ServerUserOperation.ViewCalendar,
                ServerUserOperation.ViewTimeZone,
                ServerUserOperation.ViewTeamSettings,
                ServerUserOperation.ViewDashboards,
                ServerUserOperation.ViewWorkTimeHistoryOfOtherUsers,
                ServerUserOperation.ViewWorkTimeHistoryOfUser,
                ServerUserOperation.ViewWorkTimeReportsBasedOnSettingsForOtherUsers,
                ServerUserOperation.ViewActualWorkTimeReports,
                ServerUserOperation.ViewActualWorkTimeByUserReport,
                ServerUserOperation.ManageConnections,
                ServerUserOperation.ManageRules,
                ServerUserOperation.ManageOfflineTimes,
                ServerUserOperation.ManageWorkTimeSettings,
                ServerUserOperation.ManageReportSearches,
                ServerUserOperation.ManageDashboards,
                ServerUserOperation.ManageTeamSettings,
                ServerUserOperation.AddWorkTimeSettingsForOtherUsers,
                ServerUserOperation.ImportReports,
                ServerUserOperation.ConnectScreenshotsSourceWindowsUser,
                ServerUserOperation.ConnectScreenshotsSourceLocalFolder,
                ServerUserOperation.ConnectScreenshotsSourceSambaFileSharing,
                ServerUserOperation.DisconnectScreenshotsSource,
            };

            // Each Owner or Manager membership adds its extras to the base set, so a user holding
            // both roles gets both groups; for example a Manager gains Active, Deleted and
            // MailDisabled.
            foreach (var role in userMemberships.Select(x => x.TeamRole))
            {
                switch (role)
                {
                    case TeamRole.Owner:
                        operations.UnionWith(new[]
                        {
                            ServerUserOperation.ConnectScreenshotsSource, ServerUserOperation.DisconnectScreenshotsSource,
                        });

                        break;
                    case TeamRole.Manager:
                        operations.UnionWith(new[]
                        {
                            ServerUserOperation.Active, ServerUserOperation.Deleted, ServerUserOperation.MailDisabled,
                        });

                        break;
                }
            }

            allowedOperations[user.UserId] = operations;
        }

        // Denies
        var currentUserTeamIds = (await GetTeamMembersForUserIdAsync(currentUserId, cancellationToken))
            .Select(x => x.TeamId)
            .ToHashSet();

        // Each user's team ids are compared with the current user's; a user sharing no team is
        // marked null. Users without ApplyTeams have an empty team set and are always marked. For
        // example, a user in team 5 is dropped when the current user is only in team 7.
        foreach (var user in users)
        {
            var userTeamIds = teamMembers
                .SelectMany(x => x)
                .Where(x => x.UserId == user.UserId)
                .Select(x => x.TeamId)
                .ToHashSet();

            if (!userTeamIds.Overlaps(currentUserTeamIds))
            {
               allowedOperations[user.UserId] = null;
            }

            // This check runs after the overlap check, so a Windows-type user other than the
            // current user, with no WindowsUser, gets the two view operations back even when no
            // team is shared.
            if (user.UserType == "Windows" &&
                user.UserId != currentUserId &&
                user.WindowsUser is null)
            {
                allowedOperations[user.UserId] = new HashSet<ServerUserOperation>()
                {
                    ServerUserOperation.ViewGeneralInformation,
                    ServerUserOperation.SearchView,
                };
            }
        }

        // Users marked null are left out, so a missing key means no operations at all.
        return allowedOperations.Where(x => x.Value is not null)
            .ToDictionary(x => x.Key, x => x.Value!);
    }

    /// <inheritdoc />
    public async Task<bool> CheckAllowedOperationsAsync(
        ServerUser user,
        int currentUserId,
        ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken = default)
    {
        // Runs the full computation for a one-user list; ContainsKey makes the result false for a
        // user removed by the deny pass.
        var allowedOperations = await GetAllowedOperationsAsync([user], currentUserId, cancellationToken);
        return allowedOperations.ContainsKey(user.UserId) && allowedOperations[user.UserId].Contains(serverUserOperation);
    }
}
