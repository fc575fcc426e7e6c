/*
 * Subscribes once to running-state changes of automatic category assignment. For each change, it
 * sends a client event to the users who may edit productivity on the server, then records the flag
 * for the tenant. Start must run once before any event arrives and throws on a second call, and
 * Dispose ends the subscription. Each event is handled by an async task that is not awaited, so
 * the flag is written only after both user lookups finish. Readers see false until then.
 */
using System.Collections.Concurrent;
using Oblatix.CyveTor.Server.ClientEvents;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;

/// <summary>
/// Relays running-state changes of automatic category assignment to users allowed to edit
/// productivity on the server, and caches the latest state for readers, per tenant (user) with
/// multitenancy.
/// </summary>
public class AutomaticCategoriesUpdateRunningProvider : IDisposable
{
	const string AutomaticCategoriesUpdateRunningChangedEventName = "AutomaticCategoriesUpdateRunningChanged";

	/// <summary>
	/// Reads the entry for the current tenant; when there is no entry yet, GetValueOrDefault yields
	/// false.
	/// </summary>
	public bool IsAutomaticCategoriesUpdateRunning => _isRunningByTenant.GetValueOrDefault(TenantKey);

	readonly ConcurrentDictionary<int, bool> _isRunningByTenant = new();
	/// <summary>
	/// Without multitenancy every caller maps to the single key -1; with it, the current user's id
	/// is the key.
	/// </summary>
	int TenantKey => _multitenancySettings.Enabled ? _userAccessor.User.UserId : -1;

	readonly ClientEventSender _clientEventSender;
	readonly IObservable<AutomaticCategoriesUpdateRunningChanged> _isServiceRunningObservable;
	readonly IUserDatabase _userDatabase;
	readonly AuthorizationReader _authorizationReader;
	readonly IUserAccessor _userAccessor;
	readonly IMultitenancySettings _multitenancySettings;
	IDisposable? _automaticUpdateRunningSubscription;

	public AutomaticCategoriesUpdateRunningProvider(
		ClientEventSender clientEventSender,
		IObservable<AutomaticCategoriesUpdateRunningChanged> isServiceRunningObservable,
		IUserDatabase userDatabase,
		AuthorizationReader authorizationReader,
		IUserAccessor userAccessor,
		IMultitenancySettings multitenancySettings)
	{
		_clientEventSender = clientEventSender;
		_isServiceRunningObservable = isServiceRunningObservable;

		_userDatabase = userDatabase;
		_authorizationReader = authorizationReader;
		_userAccessor = userAccessor;
		_multitenancySettings = multitenancySettings;
	}

	public void Start()
	{
		if (_automaticUpdateRunningSubscription is not null)
		{
			throw new InvalidOperationException("AutomaticUpdateRunningSubscription already started");
		}

		_automaticUpdateRunningSubscription = _isServiceRunningObservable.SafeSubscribe(OnIsServiceRunningChanged);
	}

	void OnIsServiceRunningChanged(AutomaticCategoriesUpdateRunningChanged isRunningEvent)
	{
		SendClientEventForUsers(isRunningEvent).Forget();
	}

	async Task SendClientEventForUsers(AutomaticCategoriesUpdateRunningChanged isRunningEvent) 
	{
		ServerUser[] users;
		// Taken once before the awaits, so the key stays fixed for the rest of this handler.
		int tenantKey = TenantKey;
		if (_multitenancySettings.Enabled)
		{
			users = [_userAccessor.User];
		}
		else
		{
			users = await _userDatabase.GetAllUsersAsync(CancellationToken.None);
		}

		var ownerUsers = await _authorizationReader.GetAuthorizedUsersAsync(ResourceKey.Server, Operation.EditProductivity, users, CancellationToken.None);
		// This line is skipped if either lookup throws, which leaves the previous value in place.
		_isRunningByTenant[tenantKey] = isRunningEvent.IsRunning;

		foreach (var user in ownerUsers)
		{
			// Only the event name is sent; the new value is not part of the message.
			_clientEventSender.SendAndForget(user.UserId, AutomaticCategoriesUpdateRunningChangedEventName);
		}
	}

	public void Dispose()
	{
		_automaticUpdateRunningSubscription?.Dispose();
	}
}
