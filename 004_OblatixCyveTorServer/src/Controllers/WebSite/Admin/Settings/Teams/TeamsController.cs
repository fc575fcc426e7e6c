/*
 * Serves the admin team editor under ui-api/teams. Edit loads a team by id, or builds an unsaved
 * one when no id is given, and Delete removes a team by id. Both endpoints check the caller's
 * token for the EditTeams operation before touching any database. Edit combines three sources: the
 * team's members, the full user list, and a map from environment ids to device display names. The
 * result is a SaveTeamGetModel whose member strings are built by FormatTeamMember.
 */
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Teams;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Users;
using System.Linq;
using System.Threading;
using System;
using Oblatix.CyveTor.Server.Lib;
using System.Collections.Generic;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Teams
{
	[Route("ui-api/teams")]
	public class TeamsController: Controller
	{
		public TeamsController(
			IUserDatabase userDatabase,
			TeamDatabase teamDatabase,
			IAuthorizationTokenAccessor authorizationTokenAccessor, 
			TimelineEnvironmentDatabase timelineEnvironmentDatabase)
		{
			_userDatabase = userDatabase;
			_teamDatabase = teamDatabase;
			_authorizationTokenAccessor = authorizationTokenAccessor;
			_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		}

		[Authorize]
		[HttpGet]
		[Route("edit")]
		public async Task<object> Edit(int? teamId, CancellationToken cancellationToken)
		{
			// The permission check runs before any database read.
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);
			// A null id yields a placeholder named "new team", but the model below still returns
			// an empty Name for it.
			var team = teamId == null ? Team.CreateNew("new team", (TeamSource)null) : await _teamDatabase.GetAsync(teamId.Value, cancellationToken);

			// Maps environment id to device display name; ToDictionary throws if two environments
			// share an id.
			var deviceDisplayNamesByEnvironmentIds = await GetEnvironmentIdOrDeviceDisplayName().ConfigureAwait(false);

			// Loaded once and reused twice: AllUsers is deduplicated case-insensitively and
			// sorted, and member lookup runs against the same list.
			var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken);

			return new SaveTeamGetModel
			{
				Name = teamId == null ? "" : team.Name,
				AllUsers = allUsers.Select(a => a.Username).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToArray(),
				Users = team.Members
					.Select(a =>
					{
						// A member whose user id matches no user gets a null User and is dropped
						// by the Where below; a member with no environment id gets no source name.
						var userInTeam = allUsers.FirstOrDefault(c => c.UserId == a.UserId);
						return new
						{
							User = userInTeam,
							SourceName = string.IsNullOrEmpty(a.EnvironmentId) ? null : deviceDisplayNamesByEnvironmentIds.GetValueOrDefault(a.EnvironmentId)
						};
					})
					.Where(a => a.User != null)
					.Select(a => FormatTeamMember(a.User.Username, a.SourceName))
					.ToArray()
			};
		}

		[Authorize]
		[HttpPost]
		[Route("delete")]
		public async Task Delete(int teamId)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);
			// Uses CancellationToken.None, so the delete is not tied to any request token.
			await _teamDatabase.DeleteAsync(teamId, CancellationToken.None);
		}
		
		/// <summary>
		/// Appends the source after a semicolon: ("alice", "Laptop") gives "alice;Laptop", and
		/// ("alice", null) gives "alice".
		/// </summary>
		private string FormatTeamMember(string user, string sourceName)
		{
			if (sourceName != null)
			{
				return user + ";" + sourceName;
			}
			
			return user;
		}

		/// <summary>
		/// With the flag set, the map runs from display name to environment id instead; either way,
		/// a duplicate key throws.
		/// </summary>
		private async Task<Dictionary<string, string>> GetEnvironmentIdOrDeviceDisplayName(bool getEnvironmentIdAsValue = false)
		{
			return getEnvironmentIdAsValue
				? (await _timelineEnvironmentDatabase.GetAllAsync(CancellationToken.None).ConfigureAwait(false)).ToDictionary(a => a.DeviceDisplayName, a => a.Environment.EnvironmentId)
				: (await _timelineEnvironmentDatabase.GetAllAsync(CancellationToken.None).ConfigureAwait(false)).ToDictionary(a => a.Environment.EnvironmentId, a => a.DeviceDisplayName);
		}
		
		readonly IUserDatabase _userDatabase;
		readonly TeamDatabase _teamDatabase;
		readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
		readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
	}
}
