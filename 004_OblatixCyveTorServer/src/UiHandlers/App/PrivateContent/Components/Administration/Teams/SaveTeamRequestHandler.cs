/*
 * Saves a team's name and, optionally, its member list, after checking that the caller may edit
 * teams. Each selected member arrives as a username, optionally followed by ';' and a device
 * display name. Usernames are resolved to server users; under Windows authentication, names
 * unknown to the database are also looked up as Windows users. Device names are mapped to
 * environment ids before the team is stored.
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

[UiRequest(UiRequestAccess.Default)]
public record SaveTeamRequest(int? TeamId, string TeamName, string[]? SelectedUsers) : IRequest<Unit>;

public class SaveTeamRequestHandler(
	IUserDatabase userDatabase,
	IUserService userService,
	TeamDatabase teamDatabase,
	IWindowsUserFinder windowsUserFinder,
	IAuthorizationTokenAccessor authorizationTokenAccessor,
	GlobalAppSettings globalAppSettings,
	TimelineEnvironmentDatabase timelineEnvironmentDatabase)
	: IRequestHandler<SaveTeamRequest, Unit>
{
	public async Task<Unit> Handle(SaveTeamRequest request, CancellationToken cancellationToken)
	{
		authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

		var allTeams = await teamDatabase.GetAllAsync(CancellationToken.None);
		// Keyed by device display name; environments that share one resolve to a single id.
		var environmentIdsByDeviceDisplayNames = await GetEnvironmentIdOrDeviceDisplayName(true, cancellationToken).ConfigureAwait(false);

		// The team being edited is excluded from this check, so renaming a team to its own name
		// with different casing passes, while for a new team every existing name counts.
		if (allTeams.Any(a => !(request.TeamId != null && a.TeamId == request.TeamId)
			&& a.Name.Equals(request.TeamName, StringComparison.OrdinalIgnoreCase)))
		{
			throw new Exception("Team with name " + request.TeamName + " already exists.");
		}

		var team = request.TeamId == null ? Team.CreateNew(request.TeamName, null)
			: allTeams.Single(a => a.TeamId == request.TeamId.Value).UpdateName(request.TeamName);

		// A team with a Source is treated as external and read-only here; the check is skipped
		// when TeamId is 0.
		if (team.TeamId != 0 && team.Source != null)
		{
			throw new InvalidOperationException("Can no edit external team.");
		}

		// SelectedUsers is declared nullable; an empty selection clears the members.
		if (request.SelectedUsers != null)
		{
			var parsedTeamMembers = request.SelectedUsers.Select(ParseTeamMember).ToArray();

			var parsedUsernames = parsedTeamMembers.Select(a => a.Username).Distinct().ToArray();

			var serverUsers = (await GetServerUsersAsync(parsedUsernames, cancellationToken)).ToDictionary(a => a.Username, a => a, StringComparer.OrdinalIgnoreCase);

			// Selections whose username matched no server user are silently dropped, and a device
			// name with no environment entry makes the dictionary indexer throw
			// KeyNotFoundException.
			team = team.SetMembers(parsedTeamMembers.Where(a => serverUsers.ContainsKey(a.Username)).Select(a =>
				new TeamMember(serverUsers[a.Username].UserId, string.IsNullOrEmpty(a.DeviceDisplayName) ? null : environmentIdsByDeviceDisplayNames[a.DeviceDisplayName])));
		}

		await teamDatabase.SaveAsync(team, cancellationToken);

		return Unit.Value;
	}

	private async Task<Dictionary<string, string>> GetEnvironmentIdOrDeviceDisplayName(bool getEnvironmentIdAsValue, CancellationToken cancellationToken)
	{
		if (getEnvironmentIdAsValue)
		{
			var environments = await timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

			// Several environments can share one display name; the last in the order the database
			// returns wins.
			return environments.GroupBy(a => a.DeviceDisplayName).ToDictionary(g => g.Key, g => g.Last().Environment.EnvironmentId);
		}
		else
		{
			var environments = await timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

			return environments.ToDictionary(a => a.Environment.EnvironmentId, a => a.DeviceDisplayName);
		}
	}

	private (string Username, string? DeviceDisplayName) ParseTeamMember(string a)
	{
		var idx = a.IndexOf(';');

		// Splits at the first ';': "alice;PC1" gives ("alice", "PC1"), while "bob" gives ("bob",
		// null); only the unsplit case is trimmed.
		return idx != -1 && idx != a.Length - 1 ? (a.Substring(0, idx), a.Substring(idx + 1))
			: (a.Trim(), null);
	}

	private async Task<ServerUser[]> GetServerUsersAsync(string[] parsedUsernames, CancellationToken cancellationToken)
	{
		var databaseServerUsers = (await userDatabase.GetAllUsersAsync(cancellationToken)).Where(a => parsedUsernames.Any(
			b => a.Username.Equals(b, StringComparison.OrdinalIgnoreCase))).ToArray();

		// Outside Windows authentication, only names already in the user database resolve.
		if (globalAppSettings.GetSnapshot(null, false).AuthenticationType() != "Windows")
		{
			return databaseServerUsers;
		}

		// On Windows only, names missing from the database go through the Windows user finder;
		// results that are not IUserSource, null included, are discarded before
		// GetOrCreateUsersAsync, whose users are merged with the database ones.
		IUserSource[] windowsUsers = OperatingSystem.IsWindows() ? parsedUsernames.Except(databaseServerUsers.Select(a => a.Username).Distinct(), StringComparer.OrdinalIgnoreCase)
			.Select(windowsUserFinder.Find).OfType<IUserSource>().ToArray() : [];

		var serverUsers = await userService.GetOrCreateUsersAsync(windowsUsers, cancellationToken);

		return databaseServerUsers.Union(serverUsers).ToArray();
	}
}
