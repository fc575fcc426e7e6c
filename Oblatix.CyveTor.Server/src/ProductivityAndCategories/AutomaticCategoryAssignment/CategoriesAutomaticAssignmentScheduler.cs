/*
 * Runs automatic category assignment on a timer, keeping one AsyncTaskScheduler per tenant key in
 * a dictionary guarded by _syncRoot. The key is the user id with multitenancy, otherwise -1.
 * StartAsync creates schedulers for tenants whose settings enable automatic categories, each first
 * scheduled two minutes out, and Schedule creates one on demand for the current tenant. Each run
 * publishes running true, calls the assignment service, then publishes running false, inside that
 * tenant's user context scope when multitenancy is on. StopAsync marks the instance stopped,
 * empties the dictionary and stops every scheduler, after which Schedule does nothing.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;

public class CategoriesAutomaticAssignmentScheduler
{
	private readonly CategoriesAutomaticAssignmentService _categoriesAutomaticAssignmentService;
	private readonly GlobalAppSettings _appSettings;
	private readonly IMultitenancySettings _multitenancySettings;
	private readonly ILogger<CategoriesAutomaticAssignmentScheduler> _logger;
	private readonly IObserver<AutomaticCategoriesUpdateRunningChanged> _notificationsSavedObserver;
	private readonly IUserDatabase _userDatabase;
	private readonly UserContextFactory _userContextFactory;
	private readonly IUserContextScopeFactory _userContextScopeFactory;
	private readonly IUserAccessor _userAccessor;

	private const int NoTenantUserId = -1;
	private bool _isStopped;

	private readonly Dictionary<int, AsyncTaskScheduler> _taskSchedulersByUsers = [];
	private readonly object _syncRoot = new();

	public CategoriesAutomaticAssignmentScheduler(
		CategoriesAutomaticAssignmentService categoriesAutomaticAssignmentService,
		GlobalAppSettings appSettings,
		IMultitenancySettings multitenancySettings,
		ILogger<CategoriesAutomaticAssignmentScheduler> logger,
		IObserver<AutomaticCategoriesUpdateRunningChanged> notificationsSavedObserver, 
		IUserDatabase userDatabase,
		UserContextFactory userContextFactory,
		IUserContextScopeFactory userContextScopeFactory,
		IUserAccessor userAccessor)
	{
		_categoriesAutomaticAssignmentService = categoriesAutomaticAssignmentService;
		_appSettings = appSettings;
		_multitenancySettings = multitenancySettings;
		_logger = logger;
		_notificationsSavedObserver = notificationsSavedObserver;

		_userDatabase = userDatabase;
		_userContextFactory = userContextFactory;
		_userContextScopeFactory = userContextScopeFactory;
		_userAccessor = userAccessor;
	}

	public async Task StopAsync()
	{
		AsyncTaskScheduler[] taskSchedulers;
		lock (_syncRoot)
		{
			_isStopped = true;
			// The schedulers are copied and cleared under the lock but stopped outside it, since
			// await is not allowed inside a lock statement; a later Schedule sees _isStopped and
			// returns.
			taskSchedulers = _taskSchedulersByUsers.Values.ToArray();
			_taskSchedulersByUsers.Clear();
		}

		foreach (var scheduler in taskSchedulers)
		{
			await scheduler.StopAsync().ConfigureAwait(false);
		}
	}

	public async Task<IDisposable> PauseAsync()
	{
		var userId = GetUserIdToUse();
		AsyncTaskScheduler? taskScheduler;
		lock (_syncRoot)
		{
			// With no scheduler for this tenant there is nothing to pause, and Disposable.Empty
			// lets callers dispose the result unconditionally.
			if (!_taskSchedulersByUsers.TryGetValue(userId, out taskScheduler))
			{
				return Disposable.Empty;
			}
		}
		var disposable = await taskScheduler.PauseAsync().ConfigureAwait(false);
		return disposable;
	}

	public async Task StopForTenantAsync()
	{
		await RemoveSchedulerForTenantAsync(GetUserIdToUse()).ConfigureAwait(false);
	}

	public void Schedule(TimeSpan time)
	{
		int userIdToUse;
		lock (_syncRoot)
		{
			if (_isStopped)
			{
				return;
			}

			userIdToUse = GetUserIdToUse();
			if (!_taskSchedulersByUsers.TryGetValue(userIdToUse, out var scheduler))
			{
				scheduler = new AsyncTaskScheduler(cancellationToken => ProcessRequestsAsync(userIdToUse, cancellationToken));
				_taskSchedulersByUsers.Add(userIdToUse, scheduler);
			}
			// Scheduling under the same lock as StopAsync means one of two things happens: this
			// scheduler lands in StopAsync's copy and gets stopped, or _isStopped is seen first
			// and nothing is added.
			scheduler.Schedule(time);
		}
	}

	public async Task StartAsync(CancellationToken cancellationToken)
	{
		if (_multitenancySettings.Enabled)
		{
			var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
			foreach (var user in users)
			{
				if (_appSettings.GetSnapshot(SettingsScopes.User(user.UserId)).GetAutomaticCategoriesEnabled())
				{
					CreateTaskSchedulerForTenant(user.UserId);
				}
			}
		}
		else
		{
			if (_appSettings.GetSnapshot().GetAutomaticCategoriesEnabled())
			{
				CreateTaskSchedulerForTenant(NoTenantUserId);
			}
		}
	}

	void CreateTaskSchedulerForTenant(int tenantId)
	{
		lock (_syncRoot)
		{
			var scheduler = new AsyncTaskScheduler(cancellationToken => ProcessRequestsAsync(tenantId, cancellationToken));
			// Add throws if the tenant already has a scheduler, so this expects no earlier entry
			// for tenantId.
			_taskSchedulersByUsers.Add(tenantId, scheduler);
			scheduler.Schedule(TimeSpan.FromMinutes(2));
		}
	}

	private async Task<TimeSpan?> ProcessRequestsAsync(int userId, CancellationToken cancellationToken)
	{
		ServerUser? serverUser = null;
		TimeSpan? timeout;
		try
		{
			if (_multitenancySettings.Enabled)
			{
				serverUser = await _userDatabase.GetUserAsync(userId, cancellationToken).ConfigureAwait(false);
				// The user no longer exists, so its scheduler is removed and no running events are
				// published for it.
				if (serverUser == null)
				{
					await RemoveSchedulerForTenantAsync(userId).ConfigureAwait(false);
					return null;
				}

				var userContext = await _userContextFactory.CreateAsync(serverUser, cancellationToken).ConfigureAwait(false);
				using (_userContextScopeFactory.Create(userContext))
				{
					await StartAutomaticAssignment(cancellationToken).ConfigureAwait(false);
				}
			}
			else
			{
				await StartAutomaticAssignment(cancellationToken).ConfigureAwait(false);
			}
			// The value returned to the scheduler is one hour after success, one minute after an
			// unexpected error, and null when this run's own token was cancelled.
			timeout = TimeSpan.FromHours(1);
		}
		catch (OperationCanceledException exception) when (exception.CancellationToken == cancellationToken)
		{
			// Intentionally ignored
			timeout = null;
		}
		catch (Exception exception)
		{
			// An OperationCanceledException from any other token also lands here, because the
			// filter above matches only this run's token.
			_logger.LogError(exception, "Error processing requests");
			timeout = TimeSpan.FromMinutes(1);
		}

		// Running false is published on every path except a missing user. With multitenancy the
		// first scope is already disposed, so a new one is created for the event.
		if (_multitenancySettings.Enabled)
		{
			if (serverUser != null)
			{
				var userContext = await _userContextFactory.CreateAsync(serverUser, cancellationToken).ConfigureAwait(false);
				using (_userContextScopeFactory.Create(userContext))
				{
					_notificationsSavedObserver.OnNext(new AutomaticCategoriesUpdateRunningChanged(false));
				}
			}
		}
		else
		{
			_notificationsSavedObserver.OnNext(new AutomaticCategoriesUpdateRunningChanged(false));
		}

		return timeout;
	}

	private async Task StartAutomaticAssignment(CancellationToken cancellationToken)
	{
		// Published before the service call, so subscribers learn of the run before the service
		// starts; with multitenancy this happens inside the tenant's user context scope.
		_notificationsSavedObserver.OnNext(new AutomaticCategoriesUpdateRunningChanged(true));
		await _categoriesAutomaticAssignmentService.StartAutomaticCategoriesAssignmentAsync(cancellationToken).ConfigureAwait(false);
	}

	private async Task RemoveSchedulerForTenantAsync(int userId)
	{
		AsyncTaskScheduler? taskScheduler;
		lock (_syncRoot)
		{
			// taskScheduler stays null when the tenant has no scheduler, so a second removal only
			// returns.
			_taskSchedulersByUsers.Remove(userId, out taskScheduler);
		}

		if (taskScheduler != null)
		{
			await taskScheduler.StopAsync().ConfigureAwait(false);
		}
	}

	int GetUserIdToUse()
	{
		if (!_multitenancySettings.Enabled)
		{
			// This is the same -1 key that the running-state provider uses without multitenancy.
			return NoTenantUserId;
		}

		return _userAccessor.User.UserId;
	}
}
