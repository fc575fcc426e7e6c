/*
 * Caches, for each member and archived state, which operations each resource grants and which
 * resource ids each resource-type operation covers, built from the stored server role members plus
 * a default role named in the global settings. RefreshIfStaleAsync rebuilds all of it under an
 * async lock when the last build is older than the given age or caching is off, and on its first
 * run subscribes to settings changes and role-member updates. Those callbacks end by clearing the
 * build stopwatch, so the next refresh rebuilds. The getters read the last built dictionaries and
 * fall back to the default role's server-level grants.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Security;

public class AuthorizerCache : IDisposable, ICacheThingsAsync
{
	private readonly AsyncLock _refreshLock = new AsyncLock();
	private readonly ServerRoleDatabase _serverRoleDatabase;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly IObservable<ServerRoleMembersUpdated> _serverRoleMembersUpdatedObservable;

	/// <summary>
	/// Each member has two entries, one per archived flag, each holding that member's operations
	/// per resource key.
	/// </summary>
	private Dictionary<(int memberId, bool isMemberArchived), IReadOnlyDictionary<ResourceKey, IReadOnlySet<Operation>>>? _authorizedOperationsByMemberId;
	/// <summary>
	/// Null means never built or invalidated, which forces the next RefreshIfStaleAsync to rebuild.
	/// </summary>
	private Stopwatch? _timeSinceLastFullUpdate;
	/// <summary>
	/// When false, every RefreshIfStaleAsync call rebuilds, whatever its age.
	/// </summary>
	private bool _cacheEnabled = true;
	private Dictionary<(int memberId, bool isMemberArchived, ResourceTypeOperation), string[]>? _authorizedResourceIds;
	private IReadOnlyDictionary<ResourceKey, IReadOnlySet<Operation>>? _defaultAuthorizedOperations;
	private IReadOnlyDictionary<ResourceKey, IReadOnlySet<Operation>>? _defaultAuthorizedOperationsWhenMemberArchived;
	private Dictionary<(bool isMemberArchived, ResourceTypeOperation), string[]>? _defaultAuthorizedResourceIds;
	private IDisposable? _settingsChangedSubscription;
	private IDisposable? _serverRoleMembersUpdatedSubscription;
	/// <summary>
	/// Starts at 0 and is written only by OnSettingsChanged, so the first notification with a
	/// non-zero id invalidates the cache.
	/// </summary>
	private int _defaultRoleId;

	public AuthorizerCache(ServerRoleDatabase serverRoleDatabase, GlobalAppSettings globalAppSettings, IObservable<ServerRoleMembersUpdated> serverRoleMembersUpdatedObservable)
	{
		_serverRoleDatabase = serverRoleDatabase;
		_globalAppSettings = globalAppSettings;
		_serverRoleMembersUpdatedObservable = serverRoleMembersUpdatedObservable;
	}

	public async Task RefreshIfStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken = default)
	{
		// A null stopwatch makes this lifted comparison null, which is not true, so the refresh
		// goes ahead.
		if (_cacheEnabled && _timeSinceLastFullUpdate?.Elapsed < maxAge)
			return;

		using var _ = Profiler.Task("AuthorizerCache.RefreshIfStale", null);

		using var refreshLockReleaser = await _refreshLock.LockAsync(cancellationToken).ConfigureAwait(false);

		// Checked again after the lock, since another caller may have finished a rebuild while
		// this one waited.
		if (_cacheEnabled && _timeSinceLastFullUpdate?.Elapsed < maxAge)
			return; // already refreshed

		// The ??= subscribes once, and it runs under the lock so two callers cannot both
		// subscribe.
		_settingsChangedSubscription ??= _globalAppSettings.Subscribe(OnSettingsChanged);
		_serverRoleMembersUpdatedSubscription ??= _serverRoleMembersUpdatedObservable.Subscribe(OnServerRoleMembersUpdated);

		var serverRoleId = _globalAppSettings.GetSnapshot().GetPermissionsDefaultServerRoleId();
		var defaultRole = ServerRole.Get(serverRoleId);

		var defaultAuthorizedOperations = defaultRole.Permissions.ToHashSet();
		this._defaultAuthorizedOperations = new Dictionary<ResourceKey, IReadOnlySet<Operation>>() { { ResourceKey.Server, defaultAuthorizedOperations } };

		var defaultAuthorizedOperationsWhenMemberArchived = defaultRole.PermissionsWhenMemberArchived.ToHashSet();
		this._defaultAuthorizedOperationsWhenMemberArchived = new Dictionary<ResourceKey, IReadOnlySet<Operation>>() { { ResourceKey.Server, defaultAuthorizedOperationsWhenMemberArchived } };


		// Every default entry maps to the server resource id alone; ToDictionary throws if an
		// operation repeats within one permission list.
		_defaultAuthorizedResourceIds = defaultRole.Permissions.Select(p => new KeyValuePair<(bool, ResourceTypeOperation), string[]>((false, new ResourceTypeOperation(ResourceKey.Server.Type, p)), [ResourceKey.Server.Id]))
			.Concat(defaultRole.PermissionsWhenMemberArchived.Select(p => new KeyValuePair<(bool, ResourceTypeOperation), string[]>((true, new ResourceTypeOperation(ResourceKey.Server.Type, p)), [ResourceKey.Server.Id])))
			.ToDictionary(x => x.Key, x => x.Value);

		var serverRoleMembers = await _serverRoleDatabase.GetServerRoleMembersAsync(cancellationToken).ConfigureAwait(false);

		var authorizedOperationsByMemberId = new Dictionary<(int memberId, bool isMemberArchived), Dictionary<ResourceKey, IReadOnlySet<Operation>>>();

		// Groups rows by member and then by resource key, so a member holding roles A and B on one
		// resource gets the union of both roles' permissions for it.
		foreach (var member in serverRoleMembers.Select(srm => new { srm.MemberId, Role = ServerRole.Get(srm.ResourceRoleKey.RoleId), srm.ResourceRoleKey.ResourceKey })
			         .GroupBy(srm => srm.MemberId)
			         .Select(g => new { MemberId = g.Key, ResourceKeys = g.GroupBy(g1 => g1.ResourceKey) }))
		{
			var normalAuthorizedOperations = member.ResourceKeys.ToDictionary(rk => rk.Key, rk => rk.SelectMany(x => x.Role.Permissions).ToHashSet()
				as IReadOnlySet<Operation>);

			authorizedOperationsByMemberId.Add((member.MemberId, false), normalAuthorizedOperations);

			var isMemberArchivedauthorizedOperations = member.ResourceKeys.ToDictionary(rk => rk.Key, rk => rk.SelectMany(x => x.Role.PermissionsWhenMemberArchived).ToHashSet()
				as IReadOnlySet<Operation>);

			authorizedOperationsByMemberId.Add((member.MemberId, true), isMemberArchivedauthorizedOperations);
		}

		// A member with no server-level role gets the default role's server operations; one with
		// any server-level role gets only that role's, with no merge of defaults.
		foreach (var kv in authorizedOperationsByMemberId)
		{
			if (!kv.Value.ContainsKey(ResourceKey.Server))
			{
				kv.Value.Add(ResourceKey.Server, (kv.Key.isMemberArchived ? defaultAuthorizedOperationsWhenMemberArchived : defaultAuthorizedOperations));
			}
		}


		_authorizedOperationsByMemberId = authorizedOperationsByMemberId.ToDictionary(kv => kv.Key, kv => kv.Value as IReadOnlyDictionary<ResourceKey, IReadOnlySet<Operation>>);

		_authorizedResourceIds = GetGroupedOperations(serverRoleMembers, srm => ServerRole.Get(srm.ResourceRoleKey.RoleId).Permissions, false)
			.Concat(GetGroupedOperations(serverRoleMembers, srm => ServerRole.Get(srm.ResourceRoleKey.RoleId).PermissionsWhenMemberArchived, true))
			.ToDictionary(x => x.Item1, x => x.Item2);

		// Started only after every field is assigned, so a failure or cancellation earlier leaves
		// the cache still stale for the next call.
		_timeSinceLastFullUpdate = Stopwatch.StartNew();
	}

	/// <summary>
	/// The member's own entry wins, then the default role's grants, then an empty map before any
	/// refresh has run.
	/// </summary>
	public IReadOnlyDictionary<ResourceKey, IReadOnlySet<Operation>> GetAuthorizedOperations(int memberId, bool isMemberArchived)
	{
		return _authorizedOperationsByMemberId?.GetValueOrDefault((memberId, isMemberArchived))
		       ?? (isMemberArchived ? _defaultAuthorizedOperationsWhenMemberArchived : _defaultAuthorizedOperations)
		       ?? ReadOnlyDictionary<ResourceKey, IReadOnlySet<Operation>>.Empty;
	}

	/// <summary>
	/// Scans every cached entry for the member, then unions the resource ids from all entries that
	/// share a resource-type operation.
	/// </summary>
	public IReadOnlyDictionary<ResourceTypeOperation, IReadOnlySet<string>> GetAuthorizedResourceIds(int memberId, bool isMemberArchived)
	{
		var result = _authorizedResourceIds?.Where(kv => kv.Key.memberId == memberId && kv.Key.isMemberArchived == isMemberArchived).GroupBy(kv => kv.Key.Item3)
			.ToDictionary(g => g.Key, g => g.SelectMany(o => o.Value).ToHashSet() as IReadOnlySet<string>)
			 ?? new Dictionary<ResourceTypeOperation, IReadOnlySet<string>>();

		// Default ids fill in only operations the member lacks entirely; if the member already has
		// a server-type entry for an operation, the default server id is not added to it.
		_defaultAuthorizedResourceIds?.Where(kv => kv.Key.isMemberArchived == isMemberArchived && !result.ContainsKey(kv.Key.Item2)).Each(kv =>
		{
			// Copies the array into a new set on every call, so callers never share cached
			// storage.
			result.Add(kv.Key.Item2, kv.Value.ToHashSet());
		});

		return result;
	}

	public void Dispose()
	{
		_settingsChangedSubscription?.Dispose();
		_serverRoleMembersUpdatedSubscription?.Dispose();
		_refreshLock.Dispose();
	}

	/// <summary>
	/// The defaults and the stopwatch stay as they were, so until the next rebuild the getters
	/// answer with the default grants.
	/// </summary>
	public async Task EnableCacheAsync(bool enabled, CancellationToken cancellationToken)
	{
		using var refreshLockReleaser = await _refreshLock.LockAsync(cancellationToken).ConfigureAwait(false);
		_cacheEnabled = enabled;
		_authorizedOperationsByMemberId = new Dictionary<(int memberId, bool isMemberArchived), IReadOnlyDictionary<ResourceKey, IReadOnlySet<Operation>>>();
		_authorizedResourceIds = new Dictionary<(int memberId, bool isMemberArchived, ResourceTypeOperation), string[]>();
	}

	private IEnumerable<((int memberId, bool isMemberArchived, ResourceTypeOperation operation) key, string[] resourceIds)>
		GetGroupedOperations(ServerRoleMember[] serverRoleMembers, Func<ServerRoleMember, Operation[]> getPermissions, bool isMemberArchived)
	{
		// Pairs each member row with each permission, then collects the distinct resource ids per
		// member and resource-type operation.
		return serverRoleMembers.SelectMany(srm => getPermissions(srm), (srm, o) => (srm, o))
			.GroupBy(x => (x.srm.MemberId, isMemberArchived, new ResourceTypeOperation(x.srm.ResourceRoleKey.ResourceKey.Type, x.o)))
			.Select(g => (g.Key, g.Select(gi => gi.srm.ResourceRoleKey.ResourceKey.Id).Distinct().ToArray()));
	}

	private void OnSettingsChanged(IGlobalAppSettingsSnapshot snapshot)
	{
		var permissionsDefaultServerRoleId = snapshot.GetPermissionsDefaultServerRoleId();

		if (_defaultRoleId != permissionsDefaultServerRoleId)
		{
			_defaultRoleId = permissionsDefaultServerRoleId;
			// Fire-and-forget; the invalidation waits for any running refresh to release the lock.
			InvalidateCacheAsync().Forget();
		}
	}

	private void OnServerRoleMembersUpdated(ServerRoleMembersUpdated subject) => InvalidateCacheAsync().Forget();

	/// <summary>
	/// Holding the lock stops a running refresh from restarting the stopwatch after this clears it,
	/// which would lose the invalidation.
	/// </summary>
	private async Task InvalidateCacheAsync()
	{
		using var refreshLockReleaser = await _refreshLock.LockAsync(CancellationToken.None).ConfigureAwait(false);

		_timeSinceLastFullUpdate = null;
	}
}
