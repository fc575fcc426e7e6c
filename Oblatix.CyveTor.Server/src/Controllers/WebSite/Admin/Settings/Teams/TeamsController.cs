/*
 * Backs the admin team editor under ui-api/teams, where Edit describes one team or a blank new one
 * and Delete removes a team by id, both after asserting EditTeams. Edit joins team members with
 * the user list and the environment table, so each member shows as a username, optionally followed
 * by its environment's device display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Teams;

/// <summary>
/// Users entries have the form username or username;deviceDisplayName, as built by
/// FormatTeamMember.
/// </summary>
public class SaveTeamGetModel {
	public string   Name     { get; set; }
	public string[] AllUsers { get; set; }
	public string[] Users    { get; set; }
}

[Route ("ui-api/teams")]
public class TeamsController : Controller {
	private readonly IUserDatabase                 _userDatabase;
	private readonly TeamDatabase                  _teamDatabase;
	private readonly IAuthorizationTokenAccessor   _authorizationTokenAccessor;
	private readonly TimelineEnvironmentDatabase   _timelineEnvironmentDatabase;

	public TeamsController (
		IUserDatabase                 userDatabase,
		TeamDatabase                  teamDatabase,
		IAuthorizationTokenAccessor   authorizationTokenAccessor,
		TimelineEnvironmentDatabase   timelineEnvironmentDatabase) {
		_userDatabase                  = userDatabase;
		_teamDatabase                  = teamDatabase;
		_authorizationTokenAccessor    = authorizationTokenAccessor;
		_timelineEnvironmentDatabase   = timelineEnvironmentDatabase;
	}

	[Authorize]
	[HttpGet ("edit")]
	public async Task<object> Edit (int? teamId, CancellationToken cancellationToken) {
		_authorizationTokenAccessor.Token.AssertAuthorized (Operation.EditTeams);
		// Without a teamId, an unsaved team is created only to supply its member list, and the
		// returned Name is an empty string.
		var team = !teamId.HasValue
			? Team.CreateNew ("new team", null)
			: await _teamDatabase.GetAsync (teamId.Value, cancellationToken);
		var deviceDisplayNamesByEnvironmentIds = await GetEnvironmentIdOrDeviceDisplayName (getEnvironmentIdAsValue: false).ConfigureAwait (false);
		var allUsers = await _userDatabase.GetAllUsersAsync (cancellationToken);
		// AllUsers drops case-insensitive duplicate usernames, keeping the first seen, then sorts.
		// Users drops members whose UserId matches no user. A member with no environment id, or
		// one absent from the map, is shown by bare username.
		return new SaveTeamGetModel {
			Name     = !teamId.HasValue ? "" : team.Name,
			AllUsers = allUsers.Select (u => u.Username).Distinct (StringComparer.OrdinalIgnoreCase).Order ().ToArray (),
			Users    = team.Members.Select (gm => new { User = allUsers.FirstOrDefault (u => u.UserId == gm.UserId), SourceName = string.IsNullOrEmpty (gm.EnvironmentId) ? null : deviceDisplayNamesByEnvironmentIds.GetValueOrDefault (gm.EnvironmentId) }).Where (x => x.User != null).Select (x => FormatTeamMember (x.User.Username, x.SourceName)).ToArray (),
		};
	}

	[Authorize]
	[HttpPost ("delete")]
	public async Task Delete (int teamId) {
		_authorizationTokenAccessor.Token.AssertAuthorized (Operation.EditTeams);
		await _teamDatabase.DeleteAsync (teamId, CancellationToken.None);
	}

	/// <summary>
	/// Only a null sourceName omits the separator, so jdoe with PC-7 gives jdoe;PC-7.
	/// </summary>
	private string FormatTeamMember (string username, string sourceName) {
		return sourceName == null ? username : $"{username};{sourceName}";
	}

	/// <summary>
	/// Maps environment id and device display name in either direction. ToDictionary throws if the
	/// chosen key repeats.
	/// </summary>
	private async Task<Dictionary<string, string>> GetEnvironmentIdOrDeviceDisplayName (bool getEnvironmentIdAsValue) {
		return getEnvironmentIdAsValue
			? (await _timelineEnvironmentDatabase.GetAllAsync (CancellationToken.None).ConfigureAwait (false))
			.ToDictionary (e => e.DeviceDisplayName, e => e.Environment.EnvironmentId)
			: (await _timelineEnvironmentDatabase.GetAllAsync (CancellationToken.None).ConfigureAwait (false))
			.ToDictionary (e => e.Environment.EnvironmentId, e => e.DeviceDisplayName);
	}
}
