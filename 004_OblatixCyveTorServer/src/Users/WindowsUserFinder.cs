/*
 * Resolves Windows accounts by name or security identifier and reads directory details for them.
 * Both inputs are turned into a SecurityIdentifier and translated back to an NTAccount. The result
 * is wrapped in a WindowsUser whose details callback is this finder's GetUserDetailsAsync. Details
 * are searched on a worker thread, in the local machine first and then the domain. Lookup failures
 * are logged and become null.
 */
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Windows;
using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users
{
    public class WindowsUserFinder : IWindowsUserFinder
    {
        [SupportedOSPlatform("windows")]
        public WindowsUser Find(string username)
        {
            var adOrNetBiosUsername = username.Contains('\\') || username.Contains('@')
                ? username
                : $"{SharedWindowsHelper.GetMachineNetBiosDomain()}\\{username}";

            var acct = new NTAccount(adOrNetBiosUsername);

            try
            {
                return FindByIdentityReference(acct.Translate(typeof(SecurityIdentifier)));
            }
            catch (System.SystemException)
            {
                // Translation failures, including accounts that do not exist, derive from
                // SystemException and yield null.
                return null;
            }
        }

        [SupportedOSPlatform("windows")]
        public WindowsUser FindBySecurityId(string securityIdentifier) => FindByIdentityReference(new SecurityIdentifier(securityIdentifier));

        [SupportedOSPlatform("windows")]
        public Task<UserDetails> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                try
                {
                    // Machine is searched before Domain. The first result with a non-null name is
                    // returned, so the domain is queried only when the local lookup finds no named
                    // user.
                    var contexts = new[] { ContextType.Machine, ContextType.Domain };
                    foreach (var context in contexts)
                    {
                        // Cancellation is noticed only between directory calls. The resulting
                        // exception is caught below, logged, and turned into a null result.
                        cancellationToken.ThrowIfCancellationRequested();
                        var userDetails = GetUserDetails(securityIdentifier, context);
                        cancellationToken.ThrowIfCancellationRequested();
                        if (userDetails?.Name != null)
                        {
                            return userDetails;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }

                return null;
            }, cancellationToken);
        }

        [SupportedOSPlatform("windows")]
        private UserDetails GetUserDetails(string securityIdentifier, ContextType contextType)
        {
            try
            {
                using (var context = new PrincipalContext(contextType))
                {
                    var user = UserPrincipal.FindByIdentity(context, securityIdentifier);
                    if (user != null)
                    {
                        // The display name falls back to the principal's Name, and the email may
                        // be null.
                        return new UserDetails(user.DisplayName ?? user.Name, user.EmailAddress);
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }

            return null;
        }

        [SupportedOSPlatform("windows")]
        private WindowsUser FindByIdentityReference(IdentityReference identity)
        {
            try
            {
                // Translating back to NTAccount gives the account-name form used as Username. A
                // SID with no account mapping yields null.
                IdentityReference acct = identity.Translate(typeof(NTAccount));

                return new WindowsUser(identity.ToString(), acct.Value, GetUserDetailsAsync);
            }
            catch (IdentityNotMappedException)
            {
                return null;
            }
        }
    }
}
