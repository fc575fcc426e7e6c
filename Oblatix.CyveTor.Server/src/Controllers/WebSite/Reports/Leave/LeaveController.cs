/*
 * Serves authenticated users under ui-api/leave, letting them list their own leave for a year,
 * delete leave, request or cancel a deletion, and fetch possible approvers. Most actions pass
 * straight to the leave services, turning timestamp text into a RandomSequence first. The approver
 * list is built here by combining users, teams and authorization data: the caller's teams and the
 * server scope decide which users count as allowed to edit leave.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave
{
	[Authorize]
	[Route("ui-api/leave")]
	public class LeaveController : Controller
	{
		private readonly AuthorizationReader _authorizationReader;
		private readonly LeaveControllerService _leaveControllerService;
		private readonly LeaveService _leaveService;
		private readonly TeamDatabase _teamDatabase;
		private readonly IUserAccessor _userAccessor;
		private readonly IUserDatabase _userDatabase;

		public LeaveController(IUserAccessor userAccessor, LeaveService leaveService, LeaveControllerService leaveControllerService, AuthorizationReader authorizationReader, IUserDatabase userDatabase, TeamDatabase teamDatabase)
		{
			_userAccessor = userAccessor;
			_leaveService = leaveService;
			_leaveControllerService = leaveControllerService;
			_authorizationReader = authorizationReader;
			_userDatabase = userDatabase;
			_teamDatabase = teamDatabase;
		}

		/// <summary>
		/// The user id comes from the signed-in caller, not from the request, so only the caller's
		/// own leave for that year is returned.
		/// </summary>
		[HttpGet, Route("currentUserAll")]
		public Task<LeaveWithUserAndDateTimeModel[]> GetAllForCurrentUser(int year, CancellationToken cancellationToken) => _leaveControllerService.GetLeavesForYearForCurrentUserAsync(year, _userAccessor.User.UserId, cancellationToken);

		[HttpPost, Route("delete")]
		public async Task Delete(int id)
			=> await _leaveService.DeleteAsync(id, default);

		[HttpPost, Route("requestDelete")]
		public async Task<EditLeaveResult> RequestDelete(int id, int approverId, string timestamp, CancellationToken cancellationToken)
		{
			// The approver id and parsed timestamp go to the service as given, and its result is
			// returned unchanged.
			var editLeaveResult = await _leaveControllerService.RequestDelete(id, approverId, RandomSequence.Parse(timestamp), cancellationToken);
			return editLeaveResult;
		}

		[HttpPost, Route("cancelDeleteLeaveRequest")]
		public async Task<EditLeaveResult> CancelDeleteLeaveRequest(int? id, string timestamp, CancellationToken cancellationToken)
		{
			var editLeaveResult = await _leaveControllerService.CancelDeleteRequest(id, RandomSequence.Parse(timestamp), cancellationToken);
			return editLeaveResult;
		}

		[HttpGet, Route("approverList")]
		public async Task<LeaveUserModel[]> GetApproverList(CancellationToken cancellationToken)
		{
			// Every user is loaded, and the authorization check below narrows them.
			var users = await _userDatabase.GetAllUsersAsync(cancellationToken);

			var allTeams = await _teamDatabase.GetAllAsync(cancellationToken);

			// Resource scopes for the check are one team key per team where the caller is a member
			// with no environment, plus the server key. For example, membership in teams 3 and 7
			// gives Team(3), Team(7) and Server. Since Server is always appended, the array is
			// never empty.
			var resources = allTeams
				.Where(t => t.Members.Any(m => m.UserId == _userAccessor.User.UserId && m.EnvironmentId is null))
				.Select(t => ResourceKey.Team(t.TeamId))
				.Append(ResourceKey.Server)
				.ToArray();

			var authorizedUsers = await _authorizationReader.GetAuthorizedUsersAsync(resources, Operation.EditLeave, users, cancellationToken);

			// The caller is dropped from the result, so the list holds only other users who may
			// edit leave.
			return authorizedUsers.Where(u => u.UserId != _userAccessor.User.UserId).Select(LeaveUserModel.Create).ToArray();
		}
	}
}
