/*
 * Looks up, creates, restores, activates, deletes and syncs server user records, and holds
 * whatever partial parts join it. GetAsync finds a stored user for a source, refreshes it from
 * that source, and restores a soft-deleted record only after the license and user-count checks
 * pass. GetOrCreateUserAsync holds a keyed lock around that lookup and CreateUserAsync, which
 * always stores new users as inactive. GetOrCreateUsersAsync runs the lookup for a batch and
 * unlocks returned users while its own collected list stays under the licensed active count.
 * Deletion returns recurring task ids that are then disabled and unscheduled, and
 * RemoveAllDeletedUserReferencesAsync purges references to missing users in the related stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Scheduler.RecurringTasks;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Holidays;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Observability;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Utilities;
using JetBrains.Annotations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using URiminder;
using NotificationService = Oblatix.CyveTor.Server.Notifications.NotificationService;

namespace Oblatix.CyveTor.Server.Users;

[UsedImplicitly]
public partial class UserService : IUserService
{
	public bool CanEditUsers => true;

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
	/// <summary>
	/// Keyed lock used only by GetOrCreateUserAsync, where the key is the source SID or, failing
	/// that, the username, so concurrent get-or-create calls for one identity run one after
	/// another.
	/// </summary>
	private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);
	private readonly TokenGenerator _tokenGenerator;
	private readonly IUserContextScopeFactory _userContextScopeFactory;
	private readonly IMultitenancySettings _multitenancySettings;
	private readonly NotificationService _notificationService;
	private readonly TagCombinationListDatabase _tagCombinationListDatabase;
	private readonly AnnualLeaveDatabase _annualLeaveDatabase;
	private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
	private readonly TimeProvider _timeProvider;

	private readonly LicenseReader _licenseReader;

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
		AssignmentUpdaterFactory assignmentUpdaterFactory,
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

		// GetRequiredService throws when LicenseReader is not registered, so building this service
		// fails at construction rather than on first use.
		_licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
	}

	public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
	{
		// The database delete returns the ids of the user's recurring tasks; each one is disabled
		// with its scheduled task dropped, and then their next occurrences are unscheduled as a
		// batch.
		var recurringTaskIds = await _userDatabase.DeleteUserAsync(userId, cancellationToken);

		// The task handler and scheduler come from static accessors at call time rather than from
		// the constructor.
		var disableRecurringTasksCommandHandler = Injections.Shared.Shared.GetBySuffix<RecurringTaskService>();
		foreach (var recurringTaskId in recurringTaskIds)
		{
			await disableRecurringTasksCommandHandler.DisableRecurringTaskAsync(recurringTaskId, dropScheduledTask: true, cancellationToken);
		}
		var recurringTasksScheduledTasks = ServiceProviderAccessor.Provider.GetRequiredService<IRecurringTaskScheduler>();
		await recurringTasksScheduledTasks.UnscheduleNextOccurrencesAsync(recurringTaskIds, cancellationToken);
	}

	public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
	{
		// Each store drops references to users that no longer exist; the tag combination store
		// removes invalid assignments instead.
		await _serverRoleDatabase.RemoveUnknownUserReferencesAsync(cancellationToken);
		await _teamDatabase.RemoveUnknownUserReferencesAsync(cancellationToken);
		await _leaveService.RemoveUnknownUserReferencesAsync(cancellationToken);
		await _leaveTypeDatabase.RemoveUnknownUserReferencesAsync(cancellationToken);
		await _timelineService.RemoveUnknownUserReferencesAsync(cancellationToken);
		await _screenshotsDiagnosticsService.RemoveUnknownUserReferencesAsync(cancellationToken);
		await _tagCombinationListDatabase.RemoveInvalidAssignmentsAsync(cancellationToken);
	}

	[SupportedOSPlatform("windows")]
	public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
	{
		// ToArray takes a snapshot so the input is enumerated once before any awaits.
		foreach (var user in users.ToArray())
		{
			// Only users that have a platform username and come from a Windows source are looked
			// up; all others are skipped.
			if (user is not
				{
					PlatformUsername: not null,
					CyveTorUser.Source: WindowsUserSource,
				})
			{
				continue;
			}

			var adUser = await _windowsUserFinder.GetUserDetailsAsync(user.PlatformUsername, cancellationToken);
			// A user that Active Directory does not return is left unchanged.
			if (adUser == null)
			{
				continue;
			}

			await _userDatabase.UpdateFromAdAsync(user.Id, adUser, cancellationToken);
		}
	}

	[SupportedOSPlatform("windows")]
	public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
	{
		// The only use of this constant is to test whether DuplicateWindowsUsername is among its
		// flags; that boolean is passed to RenameDuplicatesAsync.
		const int flags = 1 + 2 + 4 + 8;
		await _userDatabase.RenameDuplicatesAsync(async (c, u, cancel) =>
		{
			// For each duplicate, the Windows user finder suggests the replacement username based
			// on the current one.
			var newUsername = await _windowsUserFinder.SuggestNewUsername(u.Username, cancel);
			return newUsername;
		}, AccountOperationResult.Flags.DuplicateWindowsUsername.IsInFlags(flags), cancellationToken);
	}
	
	public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
	{
		var result = new List<ServerUser>();

		var serverLicense = _licenseReader.TryGetLicenseOrNull();
		// Without a readable license, the batch falls back to the expired-license active user
		// limit.
		var maxActiveUserCount = serverLicense?.ActiveUserCount ?? UserLimits.MaxActiveUserCountForExpiredLicense;

		// Sources that share a (Source, Sid) pair are reduced to the first one, so each pair
		// yields at most one user.
		foreach (var userSource in userSources.DistinctBy(it => (it.Source, it.Sid)))
		{
			if (userSource.IsAutomation)
			{
				continue;
			}

			// Counted before the call, over the users collected so far in this batch only,
			// excluding system users. With a limit of 5 and five active non-system users already
			// collected, this is false, and later users are added without being unlocked.
			var mayCreateAsActive = result.Count(it => !it.CyveTorUser.IsSystemUser && it.IsActive) < maxActiveUserCount;
			var getOrCreateUserResult = await GetOrCreateUserAsync(userSource, cancellationToken);
			// A failed result still contributes its user if it carries one; otherwise the source
			// is dropped.
			if (getOrCreateUserResult.IsSuccess == false)
			{
				if (getOrCreateUserResult.User != null)
				{
					result.Add(getOrCreateUserResult.User);
				}

				continue;
			}

			var newUser = getOrCreateUserResult.User!;

			if (mayCreateAsActive)
			{
				var isSameUserAsAdmin = getOrCreateUserResult.Flags.SameAsRegisteredAdmin.IsInFlags(getOrCreateUserResult.Flags.Value);
				// Unlocking happens only when manual disabling is allowed for the user and the
				// user is not the registered admin.
				if (newUser.ModificationFlags.IsManualDisableAllowed() && isSameUserAsAdmin == false)
				{
					await UnlockUserAsync(new UserId(newUser.Id), cancellationToken);
				}
			}

			result.Add(newUser);
		}

		return result.ToArray();
	}

	public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
	{
		if (userSource.IsAutomation)
		{
			throw new CyveTorServerException(
				CyveTorServerErrorCode.BadRequest, "Automation account can't be created as user. Please use AutomationAccountReader instead."
			);
		}

		// The lookup, the create and the retry all run inside the lock for this identity.
		var result = await _getOrCreateUserLock.UsingAsync(
			userSource.Sid.ValueOrNull ?? userSource.Username,
			async () =>
			{
				var user = await GetAsync(userSource, cancellationToken);
				if (user == null)
				{
					try
					{
						user = await CreateUserAsync(userSource, cancellationToken);
						return new GetOrCreateUserResult(user);
					}
					catch (CyveTorServerException exception) when (exception.ErrorCode == CyveTorServerErrorCode.BadRequest)
					{
						user = await GetAsync(userSource, cancellationToken)
						    ?? throw new InvalidOperationException("User creation reported success but check for the user failed. Unexpected concurrency issue. Try repeating the operation, it may succeed. Please report this issue if it keeps happening.");

						return new GetOrCreateUserResult(user);
					}
				}

				return new GetOrCreateUserResult(user);
			}
		);
		return result;
	}

	public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
	{
		// Nullable: null when no license is readable, so the check further down throws only when a
		// license exists and reports that no more users are allowed.
		var licenseUserCountAllowsCreatingNewUsers = _licenseReader.TryGetLicenseOrNull()?.AllowsMoreUsers();
		var user = await _userDatabase.GetBySourceAsync(userSource, includeDeletedUsers: false, cancellationToken);
		if (user != null)
		{
			// UpdatedWith gives the changes coming from the source; when it equals default,
			// nothing is written.
			var update = user.UpdatedWith(userSource);

			if (update != default)
			{
				var updatedUser = await _userDatabase.UpdateAsyncAndReturnUpdated(user.Id, update, cancellationToken);
				user = updatedUser;
			}

			return user;
		}

		// The limits are checked only when no live user matches, so an existing user is still
		// returned when the limits are exceeded.
		ValidateUserLimit();
		await ValidateUserActiveLimit(isActive: true);

		if (licenseUserCountAllowsCreatingNewUsers == false)
		{
			throw new CyveTorServerException(CyveTorServerErrorCode.BadRequest, "The maximum number of active users has been reached.");
		}

		return await handleDeletedUsersAsync();

		async Task<ServerUser?> handleDeletedUsersAsync()
		{
			// Includes deleted records; returns null when none match or the match is not deleted,
			// so callers then create a new user.
			var deletedUser = await _userDatabase.GetBySourceAsync(userSource, includeDeletedUsers: true, cancellationToken);
			if (deletedUser?.IsDeleted != true)
			{
				return null;
			}

			// Restore user.
			var updated = deletedUser.UpdatedWith(userSource);
			// Setting DeletedAt to the explicit Null wrapper undeletes the record in the same
			// update that applies the source changes.
			deletedUser = await _userDatabase.UpdateAsyncAndReturnUpdated(deletedUser.Id, updated with { DeletedAt = new NullableValue<DateTimeOffset?>.Null() }, cancellationToken);
			return deletedUser;
		}

		async Task ValidateUserActiveLimit(bool isActive)
		{
			if (!isActive)
			{
				return;
			}

			var array = await _userDatabase.GetAllAsync(withDeleted: false, cancellationToken);
			// Counts the active users among the non-deleted ones and asks the license whether that
			// count exceeds its allowance.
			if (_licenseReader.IsActiveUserCountExceeded(array.Count(it => it.IsActive)))
			{
				throw new CyveTorServerException(CyveTorServerErrorCode.BadRequest, "The maximum number of active users has been reached.");
			}
		}
	}

	public async Task<ServerUser?> CreateUserAsync(IUserSource cyveTorUser, CancellationToken cancellationToken)
	{
		// Throws Forbidden at the user count limit before anything is written.
		ValidateUserLimit();

		var user = new ServerUser.Updated
		{
			Username = cyveTorUser.Username,
			PlatformUsername = cyveTorUser.PlatformUsername,
			DisplayName = cyveTorUser.DisplayName,
			Sid = cyveTorUser.Sid,
			ExternalId = cyveTorUser.ExternalId,
		};

		// The stored record forces IsActive to false, so every new user starts locked until
		// SetUserActivityAsync activates it.
		user = new ServerUser.Updated
		{
			Username = user.Username,
			PlatformUsername = user.PlatformUsername,
			IsActive = false,
			DisplayName = user.DisplayName,
			Sid = user.Sid,
			ExternalId = user.ExternalId,
		};

		var userId = await _userDatabase.CreateAsync(user, cancellationToken);
		// The user is read back after insert so callers get the stored form.
		var createdUser = (await _userDatabase.TryGetAsync(userId, cancellationToken))!;

		return createdUser;
	}

	private void ValidateUserLimit()
	{
		var currentUserCount = _userDatabase.GetCount(includeDeletedUsers: false);
		// The limit in force switches to the licensed maximum only once the current count is above
		// the expired-license maximum. While the count is at or below that maximum, reaching it
		// throws.
		var userCountLimit = currentUserCount switch
		{
			> UserLimits.MaxActiveUserCountForExpiredLicense => UserLimits.MaxActiveUserCountForLicensed,
			_ => UserLimits.MaxActiveUserCountForExpiredLicense,
		};

		if (currentUserCount >= userCountLimit)
		{
			throw new CyveTorServerException(CyveTorServerErrorCode.Forbidden, $"User limit reached. Max user count: {userCountLimit}");
		}
	}

	public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
	{
		var finalUser = await SetUserActivityAsync(user, isActive: true, cancellationToken);
		
		return finalUser;
	}

	public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
	{
		var finalUser = await SetUserActivityAsync(user, isActive: false, cancellationToken);
		return finalUser;
	}

	private async Task<ServerUser?> SetUserActivityAsync(IUserSource user, bool isActive, CancellationToken cancellationToken)
	{
		var serverUser = await GetAsync(user, cancellationToken);
		// A null user passes this check; it reaches the update below and throws
		// InvalidOperationException there.
		if (serverUser?.ModificationFlags.IsManualDisableAllowed() == false)
		{
			throw new CyveTorServerException(CyveTorServerErrorCode.Forbidden, $"The user {user.Username} can't be unlocked.");
		}

        // When the user is already in the requested state, no update is written.
        if (serverUser?.IsActive == isActive)
        {
            return serverUser;
        }

        // The source changes and the new IsActive value go to the database in a single update.
        serverUser = await _userDatabase.UpdateAsyncAndReturnUpdated(serverUser?.Id ?? throw new InvalidOperationException(""), serverUser.UpdatedWith(user) with { IsActive = isActive }, cancellationToken);

        return serverUser;
	}

	public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
	{
		// The database sets the team (a null id is passed through as given) and returns the
		// resulting user.
		var user = await _userDatabase.SetPrimaryTeamAsync(userId, primaryTeamId, cancellationToken);
		return user;
	}
}
