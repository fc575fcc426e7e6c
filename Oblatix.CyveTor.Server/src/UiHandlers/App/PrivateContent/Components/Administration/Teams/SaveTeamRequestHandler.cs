/*
 * Saves a team from the administration UI after the EditTeams check. It loads every team and a map
 * from device display name to environment id, parses each selected entry as a username with an
 * optional device, and resolves the usernames to server users. Under Windows authentication on a
 * Windows host, usernames with no stored user are looked up through the Windows user finder and
 * created through the user service. Entries whose username still has no server user are dropped
 * before the team is saved.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

/// <summary>
/// Saves a team after checking rights, rejecting a duplicate name and refusing to edit a team that
/// has a source, then rebuilds members from the selection; an empty selection clears them.
/// </summary>
public class SaveTeamRequestHandler : IRequestHandler<SaveTeamRequest>
{
	private readonly IUserDatabase _userDatabase;
	private readonly IUserService _userService;
	private readonly TeamDatabase _teamDatabase;
	private readonly IWindowsUserFinder _windowsUserFinder;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

	public SaveTeamRequestHandler(
		IUserDatabase userDatabase,
		IUserService userService,
		TeamDatabase teamDatabase,
		IWindowsUserFinder windowsUserFinder,
		IAuthorizationTokenAccessor authorizationTokenAccessor,
		GlobalAppSettings globalAppSettings,
		TimelineEnvironmentDatabase timelineEnvironmentDatabase)
	{
		_userDatabase = userDatabase;
		_userService = userService;
		_teamDatabase = teamDatabase;
		_windowsUserFinder = windowsUserFinder;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_globalAppSettings = globalAppSettings;
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
	}
	
	public async Task<Unit> Handle(SaveTeamRequest request, CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

		// Uses CancellationToken.None, so the request's token only affects the later calls.
		var allTeams = await _teamDatabase.GetAllAsync(CancellationToken.None);
		
		var environmentIdsByDeviceDisplayNames =
			await GetEnvironmentIdOrDeviceDisplayName(true, cancellationToken).ConfigureAwait(false);

		// Names are compared ignoring case, and the team being edited is skipped. Renaming a team
		// from "Sales" to "SALES" therefore passes, while a second team named "sales" is rejected.
		if (allTeams.Any(t =>
			request.TeamId != t.TeamId &&
			t.Name.Equals(request.TeamName, StringComparison.OrdinalIgnoreCase)))
		{
			throw new Exception($"Team with name {request.TeamName} already exists.");
		}
		
		// Single throws if no stored team has the requested id.
		var team = request.TeamId == null
			? Team.CreateNew(request.TeamName, null)
			: allTeams.Single(t => t.TeamId == request.TeamId.Value).UpdateName(request.TeamName);

		if (team.TeamId != 0 && team.Source != null)
		{
			throw new InvalidOperationException("Can no edit external team.");
		}

		// An empty selection clears the members.
		if (request.SelectedUsers != null)
		{
			// A null selection skips this block and leaves the members as loaded.
			var parsedTeamMembers = request.SelectedUsers.Select(ParseTeamMember).ToArray();
			var parsedUsernames = parsedTeamMembers
				.Select(t => t.Username)
				.Distinct()
				.ToArray();
			// Distinct here is case-sensitive, but the matching in GetServerUsersAsync ignores
			// case.
			var serverUsers = await GetServerUsersAsync(parsedUsernames, cancellationToken);

			// Building this map throws if two matched users have usernames that differ only in
			// case.
			var serverUsersByUsername =
				serverUsers.ToDictionary(su => su.Username, su => su, StringComparer.OrdinalIgnoreCase);
			// An entry whose device display name has no matching environment makes the indexer
			// throw. An empty device name gives a member with no environment.
			team = team.SetMembers(
				parsedTeamMembers
					.Where(tm => serverUsersByUsername.ContainsKey(tm.Username))
					.Select(tm =>
						new TeamMember(serverUsersByUsername[tm.Username].UserId, string.IsNullOrEmpty(tm.DeviceDisplayName) ? null : environmentIdsByDeviceDisplayNames[tm.DeviceDisplayName])));
		}
		await _teamDatabase.SaveAsync(team, cancellationToken);
		return Unit.Value;
	}

	private async Task<Dictionary<string, string>> GetEnvironmentIdOrDeviceDisplayName(bool getEnvironmentIdAsValue, CancellationToken cancellationToken = default)
	{
		if (getEnvironmentIdAsValue)
		{
			var allTimelineEnvironments = await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
			// Environments that share a device display name resolve to a single id.
			return allTimelineEnvironments.GroupBy(e => e.DeviceDisplayName).ToDictionary(g => g.Key, g => g.Last().Environment.EnvironmentId);
		}

		// With false, the map goes the other way, from environment id to display name, and
		// duplicate ids make ToDictionary throw.
		var allTimelines = await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		return allTimelines.ToDictionary(e => e.Environment.EnvironmentId, e => e.DeviceDisplayName);
		
	}
	
	/// <summary>
	/// Splits at the first semicolon, so "alice;Laptop-1" gives ("alice", "Laptop-1") and "bob"
	/// gives ("bob", null). Only the path without a split trims the text.
	/// </summary>
	private (string Username, string? DeviceDisplayName) ParseTeamMember(string teamMember)
	{
		var separatorIndex = teamMember.IndexOf(';');
		if (separatorIndex != -1 && separatorIndex != teamMember.Length - 1)
		{
			return (teamMember[..separatorIndex], teamMember[(separatorIndex + 1)..]);
		}
		return (teamMember.Trim(), null);
	}

	private async Task<ServerUser[]> GetServerUsersAsync(string[] parsedUsernames, CancellationToken cancellationToken)
	{
		var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken);
		var existingUsers = allUsers.Where(a =>
				parsedUsernames.Any(p => a.Username.Equals(p, StringComparison.OrdinalIgnoreCase)))
			.ToArray();
		
		// Any other authentication type returns only the users already stored. The comparison with
		// "Windows" is case-sensitive.
		if (_globalAppSettings.GetSnapshot(null, false).AuthenticationType() != "Windows")
			return existingUsers;
		
		IUserSource[] newUsers;

		// Off Windows, no lookups happen and an empty list is passed on.
		if (OperatingSystem.IsWindows())
		{
			newUsers = parsedUsernames.Except(existingUsers.Select(x => x.Username).Distinct(), StringComparer.OrdinalIgnoreCase).Select(_windowsUserFinder.Find)
				.Where(u => u != null)
				.Cast<IUserSource>()
				.ToArray();
		}
		else
		{
			newUsers = [];
		}

		var createdUsers = await _userService.GetOrCreateUsersAsync(newUsers, cancellationToken);
		return existingUsers.Union(createdUsers).ToArray();
	}
}
