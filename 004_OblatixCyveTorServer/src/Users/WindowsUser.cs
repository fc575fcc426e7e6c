/*
 * Represents a Windows account as a user source keyed by its security identifier, with an optional
 * injected callback that fetches the display name and email. Create builds an instance from a
 * WindowsIdentity and rejects null or anonymous identities. Detail lookups are bounded by a
 * timeout that the caller passes in.
 */
using Oblatix.CyveTor.Shared.Users;
using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users
{
    [SupportedOSPlatform("windows")]
    public class WindowsUser : IUserSource
    {
        private readonly Func<string, CancellationToken, Task<UserDetails>> _getUserDetailsBySidAsync;

        /// <summary>
        /// Without a details callback, the instance still supplies its key and username, but
        /// GetUserDetailsAsync returns null.
        /// </summary>
        public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
        {
            UserKey = securityId;
            Username = username;
            _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
        }

        public string UserType => "Windows";

        public string UserKey { get; }

        public string Username { get; }

        public static WindowsUser Create(System.Security.Principal.WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
        {
            if (windowsIdentity == null)
            {
                throw new ArgumentNullException(nameof(windowsIdentity));
            }

            if (windowsIdentity.User == null)
            {
                throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
            }

            return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
        }

        public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (_getUserDetailsBySidAsync == null)
            {
                return null;
            }

            // The linked source cancels on either the caller's token or the timeout. WaitAsync
            // stops waiting even if the callback ignores its token.
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(timeout);
            try
            {
                return await _getUserDetailsBySidAsync(UserKey, timeoutSource.Token).WaitAsync(timeoutSource.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only a timeout is turned into null; if the caller's own token was cancelled, the
                // exception propagates.
                return null;
            }
        }
    }
}
