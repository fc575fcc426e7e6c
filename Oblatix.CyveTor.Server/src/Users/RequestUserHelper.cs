/*
 * Resolves the ServerUser for an HTTP request, creating it when the user is first seen.
 * GetOrCreateUserAsync returns any user already stored under the "User" item of the HttpContext.
 * Otherwise it builds a user source from a test header in test mode or from the authenticated
 * identity, looks it up in the user cache by key, and calls the user service only on a cache miss.
 * For a newly created user it renames duplicate usernames and, for an archived Windows user, posts
 * a system notification. GetUserSourceFromIdentity picks the source type from the configured
 * authentication type and the operating system.
 */
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Web;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users
{
    public class RequestUserHelper
    {
        private readonly ServerStartupArguments _startupArguments;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly IWindowsUserFinder _windowsUserFinder;
        private readonly UserCache _userCache;
        private readonly IUserService _userService;
        private readonly NotificationService _notificationService;
        private readonly ILogger<RequestUserHelper> _logger;
        /// <summary>
        /// Filled on the first Windows lookup and reused afterwards, so the setting is read once
        /// per helper instance.
        /// </summary>
        private bool? _allowMachineAccounts;

        public RequestUserHelper(ServerStartupArguments startupArguments,
                                 IGlobalAppSettingsSnapshot appSettingsSnapshot,
                                 IWindowsUserFinder windowsUserFinder,
                                 UserCache userCache,
                                 IUserService userService,
                                 NotificationService notificationService,
                                 ILogger<RequestUserHelper> logger)
        {
            _startupArguments = startupArguments;
            _appSettingsSnapshot = appSettingsSnapshot;
            _windowsUserFinder = windowsUserFinder;
            _userCache = userCache;
            _userService = userService;
            _notificationService = notificationService;
            _logger = logger;
        }

        public async Task<ServerUser> GetOrCreateUserAsync(HttpContext context)
        {
            using (Profiler.Task("GetOrCreateUser"))
            {
                // Any stored item short-circuits the lookup; if it is not a ServerUser the as cast
                // gives null and null is returned, with no fallback.
                if (context.Items.TryGetValue("User", out object value))
                {
                    ServerUser contextUser = value as ServerUser;
                    _logger.LogDebug("User found in HttpContext: {username}", contextUser?.UserKey);
                    return contextUser;
                }

                IUserSource userSource = null;
                if (_startupArguments.TestMode)
                {
                    // Only in test mode; if this yields no source, the request identity is used
                    // instead.
                    userSource = TestUser.CreateFromWebRequestHeaderValue(context.Request.Headers["Test-User"]);
                }

                if (userSource == null)
                {
                    userSource = GetUserSourceFromIdentity(context.User.Identity, _windowsUserFinder);
                }

                if (userSource == null)
                {
                    // A missing or unauthenticated identity means the request has no user.
                    return null;
                }

                // A cache hit returns right away and skips the service call and all post-creation
                // steps.
                ServerUser user = _userCache.GetByUserKey(userSource.UserKey);
                if (user == null)
                {
                    GetOrCreateUserResult result = await _userService.GetOrCreateUserAsync(userSource, System.Threading.CancellationToken.None);

                    user = result.ServerUser;
                    // Only a user the service has just created triggers duplicate-username
                    // renaming and the archived check; a user found in the store skips both.
                    if (!result.ExistingUserFound)
                    {
                        await _userService.RenameDuplicateUsernamesAsync(System.Threading.CancellationToken.None);

                        if (result.ServerUser.ActiveStatus == Shared.Users.ServerUserStatus.Archived &&
                            userSource.UserType == "Windows")
                        {
                            // The notification key embeds the new user's id, and the username
                            // fills the [username] placeholder of the
                            // notifications.archivedUserCreated text.
                            await _notificationService.CreateAsync(
                                CreateNotification.System($"Cyvetor\\ArchivedUserCreated\\{result.ServerUser.UserId}", 
                                                           NotificationType.Info,
                                    null,
                                    "notifications.archivedUserCreated",
                            new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()
                                        {
                                            ["[username]"] = result.ServerUser.Username
                                        })),
                                System.Threading.CancellationToken.None)
                                .ConfigureAwait(false);
                        }
                    }
                }

                return user;
            }
        }

        private IUserSource GetUserSourceFromIdentity(IIdentity identity, IWindowsUserFinder windowsUserFinder)
        {
            if (identity == null || !identity.IsAuthenticated)
            {
                return null;
            }

            IUserSource userSource;
            string authenticationType = _appSettingsSnapshot.AuthenticationType();
            // The CyveTor type is accepted on any OS and casts the identity to ClaimsIdentity,
            // which throws InvalidCastException for any other identity type.
            if (authenticationType == "CyveTor")
            {
                userSource = CyveTorUser.Create((System.Security.Claims.ClaimsIdentity)identity);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // The assignment inside ?? caches the setting, so later calls reuse the stored
                // value; for example, false on the first call stays false.
                bool allowMachineAccounts = _allowMachineAccounts ?? (_allowMachineAccounts = _appSettingsSnapshot.Get<bool>("web.authentication.allowMachineAccounts")).Value;
                // A name ending in $ counts as a machine account, e.g. DOMAIN\HOST$ is rejected
                // unless allowMachineAccounts is true.
                if (!allowMachineAccounts && ((WindowsIdentity)identity).Name.EndsWith("$"))
                {
                    throw new UnauthorizedAccessException($"Machine account '{((WindowsIdentity)identity).Name}' not allowed");
                }

                // On Windows any type other than CyveTor is handled as a Windows user, and the
                // finder's GetUserDetailsAsync is passed along as a delegate to supply the
                // details.
                userSource = WindowsUser.Create((WindowsIdentity)identity, windowsUserFinder.GetUserDetailsAsync);
            }
            else
            {
                // Off Windows, every authentication type except CyveTor fails here.
                throw new InvalidOperationException($"Authentication type '{authenticationType}' is supported only on Windows");
            }

            return userSource;
        }
    }
}
