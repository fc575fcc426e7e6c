/*
 * Manages server user records: it finds or creates users from identity sources, runs the lock,
 * unlock and password-reset steps of CyveTor accounts, renames and refreshes Windows users, and
 * deletes users together with the data that refers to them. Most operations load a user through
 * IUserDatabase with a UserDatabaseQuery, apply a ServerUser method that returns a changed copy,
 * save that copy and return what SaveAsync gives back. When the count of non-archived users has
 * reached the license quantity, new users are saved archived, and the same license check feeds the
 * allowed-operations builders. Deletion has two phases: DeleteAsync first saves the user as
 * deleted, then RemoveAllUserReferencesAsync clears timelines, roles, leave, notifications, teams,
 * settings, assignments and screenshots before deleting the record itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SharedProductivityAndCategories = Oblatix.CyveTor.Shared.ProductivityAndCategories;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Implements IUserService over the user database and the stores that hold per-user data. Every
/// dependency is kept in a read-only field, and the only state shared between calls is the keyed
/// lock used by get-or-create.
/// </summary>
[System.Reflection.Obfuscation(Exclude = false, Feature = "control flow", ApplyToMembers = true)]
public class UserService: IUserService
{
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly SharedProductivityAndCategories.Settings.AssignmentUpdaterFactory _assignmentUpdaterFactory;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Keyed async lock taken by GetOrCreateUserAsync on the formatted type-and-key string. Two
    /// concurrent requests for the same identity cannot both miss the lookup and create two
    /// records, and different identities do not wait on each other.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);
    /// <summary>
    /// Resolved from the service provider in the constructor and read on every license check, so
    /// each check uses the current license.
    /// </summary>
    private readonly LicenseReader _licenseReader;
    /// <summary>
    /// Always true for this service.
    /// </summary>
    public bool CanEditUsers => true;

    public UserService(
        IUserDatabase userDatabase,
        ServerRoleDatabase serverRoleDatabase,
        TeamDatabase teamDatabase,
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase,
        IWindowsUserFinder windowsUserFinder,
        ITimelineService timelineService,
        PasswordHasher passwordHasher,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
        GlobalAppSettings globalAppSettings,
        ILogger<UserService> logger,
        TokenGenerator tokenGenerator,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings,
        NotificationService notificationService,
        IServiceProvider serviceProvider,
        TagCombinationListDatabase tagCombinationListDatabase,
        AnnualLeaveDatabase annualLeaveDatabase,
        SharedProductivityAndCategories.Settings.AssignmentUpdaterFactory assignmentUpdaterFactory,
        TimeProvider timeProvider)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _windowsUserFinder = windowsUserFinder;
        _timelineService = timelineService;
        _passwordHasher = passwordHasher;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
        _tokenGenerator = tokenGenerator;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _notificationService = notificationService;
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _annualLeaveDatabase = annualLeaveDatabase;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        _timeProvider = timeProvider;
        // GetRequiredService throws when LicenseReader is not registered, so construction fails at
        // once rather than at the first license check.
        _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
    }

    /// <summary>
    /// Does nothing when the id matches no user or the user is already marked deleted, so repeated
    /// calls do no harm. The deleted flag is saved before any references are removed. If the
    /// cleanup throws partway, the user stays marked deleted and
    /// RemoveAllDeletedUserReferencesAsync selects it again.
    /// </summary>
    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.Delete"))
        {
            var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
            var serverUser = serverUsers.SingleOrDefault();
            if (serverUser == null || serverUser.Deleted)
            {
                return;
            }

            // The copy returned by SaveAsync, not the local one, is passed to the cleanup.
            serverUser = await _userDatabase.SaveAsync(serverUser.Delete(), cancellationToken).ConfigureAwait(false);
            await RemoveAllUserReferencesAsync(serverUser, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reruns reference cleanup for every user marked deleted. IncludeMarkedAsDeleted is set so
    /// those users appear in the result, and the Deleted filter then keeps only them. Users are
    /// processed one at a time, so an exception for one user stops the rest.
    /// </summary>
    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.RemoveAllDeletedUserReferences"))
        {
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
            foreach (ServerUser user in users.Where(u => u.Deleted))
            {
                await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Users are refreshed one after another. Each call changes nothing unless the server uses
    /// Windows authentication and the user's key resolves to a Windows account.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.UpdateNamesFromActiveDirectory"))
        {
            foreach (var user in users)
            {
                await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }
    
    /// <summary>
    /// For Windows-type users whose usernames collide when case is ignored, one record keeps the
    /// name and the others are renamed with an "_old" suffix.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        
        using (Profiler.Task("UserService.RenameDuplicateUsernames"))
        {
            
            // Only users whose UserType is exactly "Windows" take part. Users of other types may
            // share a username with them and are not renamed.
            var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
                .Where(x => x.UserType == "Windows");

            // Grouping uses OrdinalIgnoreCase, so "Alice" and "alice" count as duplicates. Only
            // groups with more than one user are kept.
            var duplicates = users
                .GroupBy(x => x.Username, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.ToArray()) 
                .Where(x => x.Value.Length > 1);

            foreach (var (username, duplicatedUsers) in duplicates)
            {
                // Under Windows authentication, the directory account currently holding the name
                // decides which record keeps it: the one whose UserKey matches. Otherwise, or when
                // no record matches, the first user in the group keeps the name, in the order
                // GetAllUsersAsync returned.
                var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == AuthenticationType.Windows 
                    ? _windowsUserFinder.Find(username) 
                    : null;
                var activeUser = windowsUser is null 
                    ? duplicatedUsers[0] 
                    : duplicatedUsers.SingleOrDefault(x => x.UserKey == windowsUser.UserKey) ?? duplicatedUsers[0];

                // The suffix counter restarts for each group. Example: with three users named
                // "alice" and one of them active, the other two become "alice_old" (idx 0 adds no
                // number) and "alice_old1". The suffix is appended to each record's own username,
                // so its casing is kept.
                var idx = 0;
                foreach (var duplicateUser in duplicatedUsers.Where(x => x.UserId != activeUser.UserId))
                {
                    var newUserName = duplicateUser.Username + "_old" + (idx == 0 ? "" : idx.ToString());
                    await _userDatabase.SaveAsync(duplicateUser.Update(newUserName, duplicateUser.DisplayName, duplicateUser.UserKey, null), cancellationToken).ConfigureAwait(false);
                    ApplicationLog.WriteInfo($"User with id {duplicateUser.UserId} renamed from {duplicateUser.Username} to {newUserName}.");
                    
                    idx++;
                }
            }
        }
    }

    /// <summary>
    /// Resolves each source in order through GetOrCreateUserAsync, so each one takes and releases
    /// its own lock. A CyveTorUser source that is not found throws and stops the whole batch. The
    /// result keeps the input order.
    /// </summary>
    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.GetOrCreateUsersAsync"))
        {
            var users = new List<ServerUser>();
            foreach (var userSource in userSources)
            {
                users.Add((await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false)).ServerUser);
            }

            return users.ToArray();
        }
    }

    /// <summary>
    /// Looks up the user by type and key while holding the keyed lock, creating the user first when
    /// none exists. The result's flag is false for a newly created user and true for an existing
    /// one. SingleOrDefault throws if more than one record matches.
    /// </summary>
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.GetOrCreateUserAsync"))
        {
            using (await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false))
            {
                var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
                ServerUser[] users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
                var user = users.SingleOrDefault();
                if (user == null)
                {
                    // user that is not found for our CyveTor userType can't be created automatically!
                    if (userSource.GetType() == typeof(CyveTorUser))
                    {
                        throw new UserNotFoundException();
                    }

                    using (Profiler.Task("CreateUser"))
                    {
                        // Details are requested with a 10-second limit. When they come back null,
                        // the new user gets an empty name and no email; a null username becomes
                        // empty.
                        var details = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);

                        user = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", details?.Name ?? "", details?.Email, null, null, null, null, 0);

                        // When the non-archived user count has already reached the license
                        // quantity, the user is still created but saved as archived.
                        bool isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

                        if (!isUserCountBelowLicenseLimit)
                        {
                            user = user.Archive();
                        }

                        user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
                        return new GetOrCreateUserResult(user, false);
                    }
                }

                // An existing user's username follows the source: a changed name (null counts as
                // empty) is saved, while the stored display name and key stay as they are.
                if (user.Username != (userSource.Username ?? ""))
                {
                    user = await _userDatabase.SaveAsync(user.Update(userSource.Username ?? "", user.Name, user.UserKey, null), cancellationToken).ConfigureAwait(false);
                }

                return new GetOrCreateUserResult(user, true);
            }
        }
    }

    /// <summary>
    /// Plain lookup by type and key, with no lock and no creation. Returns null when no record
    /// matches.
    /// </summary>
    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.GetAsync"))
        {
            var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
            ServerUser[] users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
            return users.SingleOrDefault();
        }
    }
    
    /// <summary>
    /// Registers a new CyveTor account. The cast throws InvalidCastException for any other
    /// IUserSource type. A lock secret, a username and a valid email are required; otherwise
    /// ArgumentException is thrown.
    /// </summary>
    public async Task<ServerUser> CreateUserAsync(IUserSource cyveTorUser, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.CreateUserAsync"))
        {
            var user = (CyveTorUser)cyveTorUser;
            if (string.IsNullOrEmpty(user.LockSecret) || string.IsNullOrEmpty(user.Username) || !user.ValidateEmail())
            {
                throw new ArgumentException("CreateUser arguments are invalid or missing.");
            }

            // The lock secret is stored encrypted. UnlockUserAsync decrypts it to compare it with
            // the secret the user presents.
            string lockSecret = EncryptionHelper.Encrypt(user.LockSecret!);
            // Only the CyveTor user type is created here.
            var serverUser = ServerUser.CreateNew("CyveTor", user.UserKey, user.Username!, user.DisplayName,null, null,null, null, lockSecret, 1);
                
            // Same license rule as GetOrCreateUserAsync: when the count is at or above the limit,
            // the account is created archived.
            bool isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

            if (!isUserCountBelowLicenseLimit)
            {
                serverUser = serverUser.Archive();
            }

            ServerUser sUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
            return sUser;
        }
    }

    /// <summary>
    /// Completes a locked CyveTor account. The supplied lock secret must match the stored one, and
    /// then the password, token and cookie secret are set. Returns null when the user is missing,
    /// has no lock secret, or the secret does not match. Missing arguments throw instead.
    /// </summary>
    public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.UnlockUserAsync"))
        {
            var cyveTorUser = (CyveTorUser)user;
            if (string.IsNullOrEmpty(cyveTorUser.LockSecret) || string.IsNullOrEmpty(cyveTorUser.Password) ||
                string.IsNullOrEmpty(cyveTorUser.Token) || string.IsNullOrEmpty(cyveTorUser.CookieSecret))
            {
                throw new ArgumentException("UnlockUser arguments are missing.");
            }

            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), CancellationToken.None).ConfigureAwait(false);
            var serverUser = users.SingleOrDefault();
            if (serverUser?.LockSecret == null)
            {
                return null;
            }
                
            // The stored secret is decrypted and compared with the plain value sent, using ordinal
            // string equality.
            if (EncryptionHelper.Decrypt(serverUser.LockSecret) != cyveTorUser.LockSecret)
            {
                return null;
            }

            // The password is hashed, while the token and cookie secret are encrypted, so only
            // those two can be recovered later through EncryptionHelper.Decrypt.
            string password = _passwordHasher.HashPassword(cyveTorUser.Password);
            string token  = EncryptionHelper.Encrypt(cyveTorUser.Token);
            string cookieSecret = EncryptionHelper.Encrypt(cyveTorUser.CookieSecret);
            serverUser = serverUser.Unlock(password, token, cookieSecret);
            serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
            return serverUser;
        }
    }

    /// <summary>
    /// Puts an account into the locked state by saving the encrypted lock secret, which
    /// UnlockUserAsync needs later. Throws when no lock secret is supplied and returns null when no
    /// user matches.
    /// </summary>
    public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.LockUserAsync"))
        {
            var cyveTorUser = (CyveTorUser)user;
            if (string.IsNullOrEmpty(cyveTorUser.LockSecret))
            {
                throw new ArgumentException("LockUser arguments are missing.");
            }

            ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);
            var serverUser = users.SingleOrDefault();
            if (serverUser == null)
            {
                return null;
            }
                
            serverUser = serverUser.Lock(EncryptionHelper.Encrypt(cyveTorUser.LockSecret));
            serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
            return serverUser;
        }
    }

    public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("UserService.SetPrimaryTeamAsync"))
        {
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false);
            var user = users.SingleOrDefault();
            if (user is null)
            {
                return null;
            }
            user = user.SetPrimaryTeamId(primaryTeamId);
            var serverUser = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            return serverUser;
        }
    }
    
    /// <summary>
    /// Starts a password reset by saving the encrypted reset secret and its date. Returns null for
    /// unknown users and for users whose LockSecret is still set.
    /// </summary>
    public async Task<ServerUser?> ForgetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ForgetPasswordAsync"))
        {
            if (string.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) || !cyveTorUser.PasswordResetDate.HasValue)
            {
                throw new ArgumentException("ForgetPassword arguments are missing.");
            }

            ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);
            var serverUser = users.SingleOrDefault();
            if (serverUser == null)
            {
                return null;
            }
      
            if (!string.IsNullOrEmpty(serverUser.LockSecret))
            {
                return null;
            }

            serverUser = serverUser.ForgetPassword(EncryptionHelper.Encrypt(cyveTorUser.PasswordResetSecret), cyveTorUser.PasswordResetDate.Value);
            serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
            return serverUser;
        }
    }

    /// <summary>
    /// Finishes a reset. The supplied reset secret must match the decrypted stored one, and then a
    /// new password hash, token and cookie secret are saved. Because of the negated guard, any one
    /// of the four values missing throws.
    /// </summary>
    public async Task<ServerUser?> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ResetPasswordAsync"))
        {
            if (!(!string.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) && !string.IsNullOrEmpty(cyveTorUser.Password) &&
                
                  !string.IsNullOrEmpty(cyveTorUser.Token) && !string.IsNullOrEmpty(cyveTorUser.CookieSecret)))
            {
                throw new ArgumentException("ResetPassword arguments are missing.");
            }

            ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);
            var serverUser = users.SingleOrDefault();
            // Returns null when the user is absent or has no stored reset secret.
            if (serverUser?.PasswordResetSecret == null)
            {
                return null;
            }
                
            if (EncryptionHelper.Decrypt(serverUser.PasswordResetSecret) != cyveTorUser.PasswordResetSecret)
            {
                return null;
            }

            string password = _passwordHasher.HashPassword(cyveTorUser.Password);
            string token  = EncryptionHelper.Encrypt(cyveTorUser.Token);
            string cookieSecret = EncryptionHelper.Encrypt(cyveTorUser.CookieSecret);
            serverUser = serverUser.ResetPassword(password, token, cookieSecret);
            serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
            return serverUser;
        }
    }
    
    /// <summary>
    /// Sets new credentials without checking any lock or reset secret; the only condition is that
    /// the user exists. Missing password, token or cookie secret throws.
    /// </summary>
    public async Task<ServerUser?> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ResetPasswordHardAsync"))
        {
            if (string.IsNullOrEmpty(cyveTorUser.Password) || string.IsNullOrEmpty(cyveTorUser.Token) || string.IsNullOrEmpty(cyveTorUser.CookieSecret))
            {
                throw new ArgumentException("ResetPasswordHard arguments are missing.");
            }

            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);
            var serverUser = users.SingleOrDefault();
            if (serverUser == null)
            {
                return null;
            }

            string password = _passwordHasher.HashPassword(cyveTorUser.Password);
            string token  = EncryptionHelper.Encrypt(cyveTorUser.Token);
            string cookieSecret = EncryptionHelper.Encrypt(cyveTorUser.CookieSecret);
            serverUser = serverUser.ResetPasswordHard(password, token, cookieSecret);
            serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
            return serverUser;
        }
    }

    /// <summary>
    /// Changes a user's email by user id and throws NotFoundException for an unknown id.
    /// </summary>
    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ChangeUserEmailAsync"))
        {
            ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
            var serverUser = users.SingleOrDefault();
            if (serverUser == null)
            {
                throw new NotFoundException($"User with id {userId} could not be found.");

            }
      
            // For CyveTor users the email is also the login name and key, so changing it changes
            // all three; for Windows users only the email changes. Any other user type throws.
            serverUser = serverUser.UserType switch
            {
                ServerUser.UserTypes.CyveTor => serverUser.Update(email, serverUser.Name, email, null),
                ServerUser.UserTypes.Windows => serverUser.Update(serverUser.Username, serverUser.DisplayName, serverUser.UserKey, email),
                _ => throw new UserNotFoundException()
            };

            // For an account with a password, the stored hash is passed back unchanged, while a
            // newly generated token and cookie secret are encrypted and replace the old ones.
            if (serverUser.Password != null)
            {
                serverUser = serverUser.ResetPasswordHard(serverUser.Password, EncryptionHelper.Encrypt(_tokenGenerator.Generate()),
                    EncryptionHelper.Encrypt(_tokenGenerator.Generate()));
            }
                    
            // Saved with CancellationToken.None, so once the new values are computed, a cancelled
            // request does not abandon the save.
            await _userDatabase.SaveAsync(serverUser, CancellationToken.None).ConfigureAwait(false);

            _logger.LogInformation($"User updated: {serverUser.UserId},{serverUser.UserKey},{serverUser.Username}");
        }
    }
    
    /// <summary>
    /// Clears pending password resets that have no date or are more than one day old. Example: a
    /// reset dated 09:00 is still kept at 08:59 the next day (about 0.999 days) and cleared at
    /// 09:01 (just over 1 day).
    /// </summary>
    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync"))
        {
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
                    
            // Users without a reset secret are never touched, whatever their date.
            foreach (var user in users.Where(x => x.PasswordResetSecret != null && (x.PasswordResetDate == null || Clock.System.DateTimeNow().Subtract(x.PasswordResetDate.Value).TotalDays > 1d)))
            {
                await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
            }
        }
    }
    
    /// <summary>
    /// Passes mailError, which may be null, to SetMailError and saves the result. An unknown id
    /// throws ArgumentException, and the type and lock-secret checks below throw
    /// InvalidOperationException.
    /// </summary>
    public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.SetMailErrorAsync"))
        {
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
            var user = users.SingleOrDefault();
            
            if (user == null)
            {
                throw new ArgumentException($"User with id {userId} could not be found.");
            }
            // A mail error is only recorded for CyveTor users that still have a lock secret.
            if (user.UserType != ServerUser.UserTypes.CyveTor)
            {
                throw new InvalidOperationException("Invalid user type");
            }
            if (string.IsNullOrEmpty(user.LockSecret))
            {
                throw new InvalidOperationException("Invalid user active status.");
            }

            user = user.SetMailError(mailError);

            await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Refreshes one user from the Windows directory, looked up by its UserKey as a security id,
    /// with a 30-second limit on the details request.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.UpdateNameFromActiveDirectory"))
        {
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == AuthenticationType.Windows 
                ? _windowsUserFinder.FindBySecurityId(user.UserKey) 
                : null;
            if (windowsUser != null)
            {
                var details = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
                // Saves only when something differs: the display name or email differ from
                // non-null directory values, or the username differs. Because of the ?? fallbacks
                // in the Update call, null directory values never overwrite stored ones.
                if ((details?.Name != null && user.DisplayName != details.Name) 
                    || user.Username != windowsUser.Username
                    || (details?.Email != null && user.Email != details.Email))
                {
                    await _userDatabase.SaveAsync(user.Update(windowsUser.Username, details?.Name ?? user.DisplayName, user.UserKey, details?.Email ?? user.Email), cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// Removes every reference to the user across the stores and then deletes the user record. The
    /// first group of deletions runs inside a scope created from a UserContext built for this user
    /// and its user settings scope. Because the record delete comes last, an exception in any
    /// earlier step leaves the record in place.
    /// </summary>
    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.RemoveAllUserReferences"))
        {
            var userContext = new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId));
            using (_userContextScopeFactory.Create(userContext))
            {
                await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
                await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
                await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);
                // All annual leave entries are read and filtered in memory. ToArray takes the
                // matches before any delete runs, and each delete uses CancellationToken.None so
                // cancellation does not stop the loop between entries.
                foreach (var al in (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(al => al.UserId == user.UserId).ToArray())
                {
                    await _annualLeaveDatabase.DeleteAsync(al.Id, CancellationToken.None).ConfigureAwait(false);
                }
                
                // With multitenancy enabled, leave types, tag combination lists and every
                // assignment are deleted for the whole tenant. Without multitenancy, only the
                // assignments to this user are removed further below.
                if (_multitenancySettings.Enabled)
                {
                    await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                    await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                    using (var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
                    {
                        updater.DeleteAll();
                        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            // Every team is loaded, and only teams that list the user as a member are saved, with
            // that member removed.
            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            foreach (var team in teams)
            {
                if (team.Members.Any(m => m.UserId == user.UserId))
                {
                    await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
                }
            }

            await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

            // Opens the settings updater for the "User" scope of this id, deletes every root key
            // in it and collects this user's email report data, all in one commit.
            using (var updater = await _globalAppSettings.GetUpdaterAsync([new SettingsScope("User", user.UserId.ToString())], cancellationToken: cancellationToken).ConfigureAwait(false))
            {
                foreach (var rootKey in updater.GetAllRootKeys())
                {
                    updater.Delete(rootKey);
                }
                updater.CollectUserEmailReportGarbage(user.UserId, _logger, _timeProvider);
                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            // Counterpart of the multitenancy branch above: only assignments whose assignee is
            // this user are removed, and other users' assignments stay.
            if (!_multitenancySettings.Enabled)
            {
                using (var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
                {
                    updater.DeleteRange(a => a.Key.Assignee?.Type == SharedProductivityAndCategories.AssigneeType.User && a.Key.Assignee.Id == user.UserId);
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            // Final step; the user record is deleted only after every reference above has been
            // removed.
            await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Removes custom work time entries owned by the user. When OpenID Connect and multitenancy are
    /// both set, the default updater is used; otherwise the global-scope one is used. In either
    /// case the using block disposes it.
    /// </summary>
    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        var snapshot = _globalAppSettings.GetSnapshot();
        var updater = snapshot.AuthenticationType() == AuthenticationType.OpenIdConnect && snapshot.MultitenancyEnabled()
            ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        using (updater)
        {
            var customWorkTime = updater.GetWorkTimeCustomWorkTime();
            var customWorkTimeToDelete = customWorkTime.Where(x => x.OwnerId == userId).ToArray();
            // Returns without committing when the user owns no entries.
            if (customWorkTimeToDelete.Any() == false)
            {
                return;
            }

            // The reduced list is written back whole through SetWorkTimeCustomWorkTime before the
            // commit.
            customWorkTime.RemoveRange(customWorkTimeToDelete);
            updater.SetWorkTimeCustomWorkTime(customWorkTime);
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }
    
    /// <summary>
    /// Deletes each timeline whose OwnerId is the user, one call per timeline, with the DeleteUser
    /// action.
    /// </summary>
    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        var userTimelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(x => x.OwnerId == userId);
        foreach (var timeline in userTimelines)
        {
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, TimelineService.DeleteAction.DeleteUser, null, cancellationToken).ConfigureAwait(false);
        }
    }
    
    /// <summary>
    /// Builds a CyveTorUser from the given values without touching the database. The result suits
    /// CreateUserAsync, LockUserAsync, UnlockUserAsync and the other methods that cast to
    /// CyveTorUser.
    /// </summary>
    public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
    {
        return new CyveTorUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }

    /// <summary>
    /// Rereads the user by type and key, so Deactivate is applied to the stored state rather than
    /// to the object passed in. Returns null when no record matches.
    /// </summary>
    public async Task<ServerUser?> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
        var user = users.SingleOrDefault();
        if (user == null)
        {
            return null;
        }
                
        user = user.Deactivate();
        user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
        return user;
    }
    
    /// <summary>
    /// True while the count of non-archived users is below the license quantity. Example: with a
    /// quantity of 10, 9 users gives true and 10 gives false. Without a current license the limit
    /// is 1, so the check passes only when there are no non-archived users.
    /// </summary>
    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        var license = _licenseReader.GetCurrent();
        var usersCount = (await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false)).Length;
        return usersCount < (license?.Data.Quantity ?? 1);
    }
    
    /// <summary>
    /// Builds each user's allowed operations with one shared builder, reading the authentication
    /// type and the license check once for the whole batch. The map is keyed by UserId, so a
    /// repeated id in the input makes ToDictionary throw.
    /// </summary>
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        string authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        bool isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));
        return users.ToDictionary(u => u.UserId, u => usersOperationBuilder.GetAllowedOperations(u));
    }
    
    /// <summary>
    /// Uses the same inputs as GetAllowedOperationsAsync for a single user and reports whether the
    /// given operation is in that user's allowed set.
    /// </summary>
    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        string authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        bool isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));
        var allowedOperations = usersOperationBuilder.GetAllowedOperations(user);
        return allowedOperations.Contains(serverUserOperation);
    }
}
