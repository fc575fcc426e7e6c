/*
 * Resolves Windows accounts to WindowsUser objects by round-tripping between account names and
 * security identifiers. It looks up the display name and email for a SID in the local machine
 * store, then in the domain. Each WindowsUser it builds gets this finder's GetUserDetailsAsync as
 * its callback, so directory details are fetched only when that user asks for them. Lookup
 * failures are swallowed or logged and surface as null.
 */
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Windows;

namespace Oblatix.CyveTor.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
    [SupportedOSPlatform("windows")]
    public WindowsUser Find(string username)
    {
        var effectiveDomainUser = username.Contains('\\') || username.Contains('@')
            ? username
            : SharedWindowsHelper.GetMachineNetBiosDomain() + @"\" + username;

        var account = new NTAccount(effectiveDomainUser);

        try
        {
            var sid = (SecurityIdentifier) account.Translate(typeof(SecurityIdentifier));
            return FindByIdentityReference(sid);
        }
        catch (SystemException)
        {
        }

        return null;
    }

    [SupportedOSPlatform("windows")]
    public WindowsUser FindBySecurityId(string securityIdentifier)
    {
        var sid = new SecurityIdentifier(securityIdentifier);
        return FindByIdentityReference(sid);
    }

    [SupportedOSPlatform("windows")]
    public async Task<UserDetails> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
        => await Task.Run(
            () =>
            {
                try
                {
                    var contextTypes = new[]
                    {ContextType.Machine, ContextType.Domain};

                    // Machine is tried before Domain, and the first result with a non-null name
                    // wins. The token is checked around each lookup because the directory call
                    // itself takes none.
                    foreach (var contextType in contextTypes)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var result = GetUserDetails(securityIdentifier, contextType);

                        cancellationToken.ThrowIfCancellationRequested();

                        if (result?.Name != null) return result;
                    }
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                }

                return null;
            },
            cancellationToken
        );

    [SupportedOSPlatform("windows")]
    private UserDetails GetUserDetails(string securityIdentifier, ContextType contextType)
    {
        try
        {
            using (var context = new PrincipalContext(contextType))
            {
                var userPrincipal = UserPrincipal.FindByIdentity(context, securityIdentifier);
                if (userPrincipal != null)
                    return new UserDetails(userPrincipal.DisplayName ?? userPrincipal.Name, userPrincipal.EmailAddress);
            }
        }
        catch (Exception exception)
        {
            // Logging and returning null here lets a failed machine lookup still fall through to
            // the domain.
            ApplicationLog.WriteError(exception);
        }

        return null;
    }

    [SupportedOSPlatform("windows")]
    private WindowsUser FindByIdentityReference(IdentityReference sid)
    {
        try
        {
            var ntAccount = sid.Translate(typeof(NTAccount));
            return new WindowsUser(sid.ToString(), ntAccount.Value, GetUserDetailsAsync);
        }
        catch (IdentityNotMappedException)
        {
        }

        return null;
    }
}
