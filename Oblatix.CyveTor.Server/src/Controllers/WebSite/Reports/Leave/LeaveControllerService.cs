/*
 * Serves leave data to the web reports. It loads leaves through LeaveService and enriches each one
 * with its user, leave type, approver, working-day count and allowed operations. It then shapes
 * them into per-user or per-team groups, personal legends, yearly summaries and annual-leave
 * balance checks. Most list reads first resolve user ids and visibility in CreateLeaveQueryAsync,
 * and every read enriches through the GetLeavesWithUserAndDateTimeAsync pair. The save,
 * delete-request and cancel methods turn DBConcurrencyException into
 * EditLeaveResult.ConcurrencyError, and several methods read year 0 as the current UTC year.
 */
using System.Data;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Users.Filtering;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;

public class LeaveControllerService
{
	private readonly RangeServiceProvider _rangeServiceProvider;
	private readonly TeamDatabase _teamDatabase;
	private readonly LeaveService _leaveService;
	private readonly IUserDatabase _userDatabase;
	private readonly LeaveTypeDatabase _leaveTypeDatabase;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly IUserAccessor _userAccessor;
	private readonly TranslationCache _translationCache;
	private readonly IMultitenancySettings _multitenancySettings;
	private readonly ITenantAccessor _tenantAccessor;
	private readonly AuthorizationReader _authorizationReader;
	private readonly AnnualLeaveReader _annualLeaveReader;
	private readonly VisibleUsersChecker _visibleUsersChecker;

	public LeaveControllerService(
		TeamDatabase teamDatabase,
		RangeServiceProvider rangeServiceProvider,
		LeaveService leaveService,
		IUserDatabase userDatabase,
		LeaveTypeDatabase leaveTypeDatabase,
		GlobalAppSettings globalAppSettings,
		IAuthorizationTokenAccessor authorizationTokenAccessor,
		IUserAccessor userAccessor,
		TranslationCache translationCache,
		IMultitenancySettings multitenancySettings,
		ITenantAccessor tenantAccessor,
		AuthorizationReader authorizationReader,
		AnnualLeaveReader annualLeaveReader,
		VisibleUsersChecker visibleUsersChecker)
    {
	    _teamDatabase = teamDatabase;
		_rangeServiceProvider = rangeServiceProvider;
		_leaveService = leaveService;
		_userDatabase = userDatabase;
		_leaveTypeDatabase = leaveTypeDatabase;
		_globalAppSettings = globalAppSettings;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_userAccessor = userAccessor;
		_translationCache = translationCache;
		_multitenancySettings = multitenancySettings;
		_tenantAccessor = tenantAccessor;
		_authorizationReader = authorizationReader;
		_annualLeaveReader = annualLeaveReader;
		_visibleUsersChecker = visibleUsersChecker;
	}

	/// <summary>
	/// Throws NotFoundException for an unknown id, then sends the single leave through the shared
	/// enrichment path so it is built the same way as the list results; Single expects exactly one
	/// enriched leave back for the one leave passed in.
	/// </summary>
	public async Task<LeaveWithUserAndDateTimeModel> GetWithUserAsync(int id, CancellationToken cancellationToken)
	{
		var leave = await _leaveService.GetAsync(id, cancellationToken).ConfigureAwait(false);
		if (leave == null)
		{
			throw new NotFoundException($"Leave with id {id} was not found");
		}

		var leaves = await GetLeavesWithUserAndDateTimeAsync(new[] { leave }, cancellationToken).ConfigureAwait(false);

		return LeaveWithUserAndDateTimeModel.Create(leaves.Single());
	}

	/// <summary>
	/// Returns leaves for all followed users according to team or users filter
	/// </summary>
	public async Task<LeaveByGroup[]> CreateDataForAttendanceDetailsAsync(
		int? teamId,
		string[] userIds,
		int currentUserId,
		DateOnly from,
		DateOnly to,
		GroupByUnit groupByUnit,
		CancellationToken cancellationToken)
	{
		// Resolves which user ids to load from the team, user filter or grouping, narrowed by the
		// leave-visibility setting.
		var leaveQuery = await CreateLeaveQueryAsync(
			teamId,
			userIds,
			currentUserId,
			from,
			to,
			groupByUnit,
			cancellationToken).ConfigureAwait(false);

		var leaves = await GetLeavesWithUserAndDateTimeAsync(leaveQuery, cancellationToken).ConfigureAwait(false);

		var leavesGroupedByUser = leaves
								  .GroupBy(x => x.User)
								  .ToArray();

		var rangeService = _rangeServiceProvider.Create();

		// Builds one group per user over the from..to window and drops users whose leaves yield no
		// work days in that window.
		var response = leavesGroupedByUser.Select(x => LeaveByGroup.CreateFromResult(
			x.ToArray(),
			x.Key.UserId.ToString(),
			x.Key.Username,
			x.Key.DisplayName,
			rangeService,
			from,
			to))
			.Where(x => x.LeaveWorkDays.Length > 0)
			.ToArray();

		// Only the per-user response above is filtered for empty groups; the team path below
		// rebuilds its groups from leavesGroupedByUser, so a team group can be empty.
		if (groupByUnit != GroupByUnit.Team)
		{
			return response;
		}

		// Team grouping is limited to teams the caller's token allows for ViewTimelines; with
		// none, the result is empty even when leaves were found.
		var authorizedTeamIds = _authorizationTokenAccessor.Token.GetAuthorizedTeamIds(Operation.ViewTimelines);
		if (!authorizedTeamIds.Any())
		{
			return Array.Empty<LeaveByGroup>();
		}
		
		var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		var authorizedTeams = teams.Where(x => authorizedTeamIds.Contains(x.TeamId));

		var leavesByGroup = new List<LeaveByGroup>();
		foreach (var team in authorizedTeams)
		{
			// A user who belongs to several authorized teams contributes the same leaves to each
			// of those team groups.
			var teamLeavesGroup = leavesGroupedByUser
				.Where(x => team.Members.Any(m => m.UserId == x.Key.UserId))
				.SelectMany(x => x)
				.ToArray();
			
			// The team name fills both the name and display-name slots, and the team id serves as
			// the group id.
			leavesByGroup.Add(LeaveByGroup.CreateFromResult(
				teamLeavesGroup,
				team.TeamId.ToString(),
				team.Name,
				team.Name,
				rangeService,
				from,
				to));
		}

		return leavesByGroup.ToArray();

	}

	public async Task<NewAnnualLeaveSummaryModel> GetNewAnnualLeaveSummaryAsync(
		int userId,
		Interval<DateOnly> newLeave,
		DayFractionType dayFractionType,
		int? ignoreLeaveId,
		CancellationToken cancellationToken = default)
	{
		// A user may check their own leave without extra rights; checking another user's leave
		// requires EditLeave on that user, and a failed check throws.
		if (userId != _userAccessor.User.UserId)
		{
			await _authorizationReader
				.AssertAuthorizedAsync(_authorizationTokenAccessor.Token, userId, Operation.EditLeave, cancellationToken)
				.ConfigureAwait(false);
		}

		var globalAppSettings = _globalAppSettings.GetSnapshot();
		var workFreeDays = globalAppSettings.GetWorkFreeDays().Keys.ToHashSet();
		var additionalWorkDays = globalAppSettings.GetAdditionalWorkDays().Keys.ToHashSet();

		// The work-day count of the requested span is scaled by the day fraction, so a span of 5
		// work days with fraction value f gives 5×f.
		var newLeaveWorkDays = newLeave.WorkDays(workFreeDays, additionalWorkDays) * dayFractionType.ToDayFractionValue();

		// When the annual allowance feature is off, no balance is computed and the overflow is
		// reported as 0.
		if (!_globalAppSettings.GetSnapshot().GetAnnualLeaveAllowanceEnabled())
		{
			return new NewAnnualLeaveSummaryModel(
				newLeaveWorkDays,
				0);
		}
		
		// Widens the query to whole calendar years, so a leave from 20 Dec 2024 to 5 Jan 2025
		// loads 1 Jan 2024 to 31 Dec 2025, and each touched year's balance sees all of that year's
		// leaves.
		var query = new LeaveQuery(
			new[] { userId },
			new DateOnly(newLeave.Start.Year, 1, 1),
			new DateOnly(newLeave.End.Year, 12, 31));

		var leavesForPeriod = await _leaveService.GetAnnualLeavesAsync(query, cancellationToken).ConfigureAwait(false);

		// Leaves out the leave being edited so its old dates are not counted alongside the new
		// interval; a null ignoreLeaveId matches no leave.
		var remainingLeaveAllocations = leavesForPeriod
			.Where(l => l.Id != ignoreLeaveId)
			.ToArray();

		// The reader gets the existing annual leaves plus the new interval as a pending leave, and
		// the results are keyed by year; two entries for the same year would make
		// ToDictionaryAsync throw.
		var leaveRemainingByYear = await _annualLeaveReader.GetAnnualLeaveRemainingAsync(
				newLeave.Start.Year,
				newLeave.End.Year,
				[userId],
				remainingLeaveAllocations,
				[new UserLeaveInterval(userId, newLeave.Start, newLeave.End, dayFractionType)],
				cancellationToken)
			.ToDictionaryAsync(
				l => l.Year,
				cancellationToken)
			.ConfigureAwait(false);

		// Sums how far each year goes below zero. For example, remaining balances of -2 and 3 give
		// an overflow of 2, and a year missing from the dictionary counts as 0.
		decimal newLeaveOverflowDays = 
			newLeave.Start.Year
				.Through(newLeave.End.Year)
				.Select(year => leaveRemainingByYear.GetValueOrDefault(year)?.TotalDaysRemaining ?? 0)
				.Where(totalDaysRemaining => totalDaysRemaining < 0)
				.Select(totalDaysRemaining => -1 * totalDaysRemaining)
				.Sum();
		
		return new NewAnnualLeaveSummaryModel(
			newLeaveWorkDays,
			newLeaveOverflowDays);
	}

	public async Task<AttendanceLegend> CreatePersonalLeaveLegendDataAsync(
		int year,
		int userId)
	{
		// A year of 0 means the current UTC year, and the range covers the whole calendar year.
		var from = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 1, 1);
		var to = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 12, 31);
		var legend = new AttendanceLegend();

		var allLeaves = await _leaveService.GetAsync(
			new LeaveQuery(new[] { userId }, from, to),
			CancellationToken.None).ConfigureAwait(false);

		var leaves = await GetLeavesWithUserAndDateTimeAsync(allLeaves, CancellationToken.None).ConfigureAwait(false);

		var rangeService = _rangeServiceProvider.Create();

		// Needed to pick out annual-type leaves for the balance; no cancellation token is passed
		// on this path.
		var annualLeaveType = await _leaveTypeDatabase.GetAnnualLeaveType().ConfigureAwait(false);
		
		if (_globalAppSettings.GetSnapshot().GetAnnualLeaveAllowanceEnabled())
		{
			// Only annual-type leaves count toward the balance. The resolved year is passed here.
			var annualLeaveRemaining = await _annualLeaveReader.GetAnnualLeaveRemainingAsync(
					from.Year,
					from.Year,
					[userId],
					allLeaves.Where(x => x.LeaveTypeId == annualLeaveType.Id),
					[])
				.SingleAsync()
				.ConfigureAwait(false);

			// SingleAsync expects the reader to return exactly one entry for one user and one
			// year.
			legend.AnnualLeaveRemaining = YearAnnualLeaveRemainingModel.Create(annualLeaveRemaining);
		}
		
		// The weekend and work-free counts cover the whole year, whether or not the user took
		// leave.
		legend.WeekendsCount = rangeService.GetWeekendDays(from, to).Length;
		
		legend.WorkFreeDaysCount = rangeService.GetWorkFreeDays(from, to, true).Length;

		// Totals per leave type use the NoOfWorkingDays already computed during enrichment.
		legend.Types = leaves
					.GroupBy(x => x.LeaveType)
					.Select(g => new LeaveByTypeTotalWorkDays(
						g.Key,
						g.Sum(l => l.NoOfWorkingDays)))
					.ToArray();

		return legend;
	}

	/// <summary>
	/// Returns leaves for all followed users according to team or users filter
	/// </summary>
	public async Task<LeaveWithUserAndDateTimeModel[]> GetForUsersAsync(int? teamId,
		string[] userIds,
		int currentUserId,
		GroupByUnit groupByUnit,
		CancellationToken cancellationToken)
	{
		// MinValue to MaxValue puts no date bound on the query, so every leave of the resolved
		// users is returned.
		var leaveQuery = await CreateLeaveQueryAsync(
			teamId,
			userIds,
			currentUserId,
			DateOnly.MinValue,
			DateOnly.MaxValue,
			groupByUnit,
			cancellationToken).ConfigureAwait(false);

		var leaves = await GetLeavesWithUserAndDateTimeAsync(leaveQuery, cancellationToken).ConfigureAwait(false);

		return leaves.Select(LeaveWithUserAndDateTimeModel.Create).ToArray();
	}

	/// <summary>
	/// Picks the group a report shows. With team grouping it returns either the first group or one
	/// merged unnamed group of all work days; otherwise it looks the group up by id.
	/// </summary>
	public LeaveByGroup GetLeavesByGroup(
		LeaveByGroup[] leavesByGroups,
		bool isSingleUser,
		GroupByUnit groupByUnit,
		string? groupId)
	{
		if (groupByUnit == GroupByUnit.Team & (isSingleUser))
		{
			// Returns null when there are no groups, despite the null-forgiving operator.
			return leavesByGroups.FirstOrDefault()!;
		}

		if (groupByUnit is GroupByUnit.Team && !isSingleUser)
		{
			return new LeaveByGroup
			{
				LeaveWorkDays = leavesByGroups.SelectMany(l => l.LeaveWorkDays).ToArray()
			};
		}

		if (groupId != null)
		{
			// An id such as "12;abc" is matched by its part before the first ';' ("12");
			// SingleOrDefault throws if two groups share that id.
			return leavesByGroups.SingleOrDefault(l => l.GroupId == (groupId.Contains(';') ? groupId.Split(";").First() : groupId));
		}

		return null;
	}

	public async Task<LeaveWithUserAndDateTimeModel[]> GetLeavesForYearForCurrentUserAsync(
		int year,
		int currentUserId,
		CancellationToken cancellationToken)
	{
		// A year of 0 means the current UTC year.
		var from = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 1, 1);
		var to = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 12, 31);

			// Builds the query directly for the given user, without the visibility step in
			// CreateLeaveQueryAsync.
			var leaves = await GetLeavesWithUserAndDateTimeAsync(new LeaveQuery([currentUserId], from, to), cancellationToken).ConfigureAwait(false);

		return leaves.Select(LeaveWithUserAndDateTimeModel.Create).ToArray();
	}

	public async Task<EditLeaveResult> SaveAsync(
		int? leaveId,
		int userIdForLeave,
		DateOnly from,
		DateOnly to,
		int leaveTypeId,
		DayFractionType dayFractionType,
		int? approverId,
		RandomSequence timestamp,
		CancellationToken cancellationToken)
	{
		try
		{
			// A null leaveId creates a new leave; otherwise the leave is updated, which requires a
			// timestamp, and a missing one throws ArgumentNullException that is not caught here.
			var result = leaveId == null
				? await _leaveService.CreateAsync(userIdForLeave, from, to, leaveTypeId, dayFractionType, approverId, cancellationToken)
				: await _leaveService.UpdateAsync(leaveId.Value, from, to, leaveTypeId, dayFractionType, timestamp ?? throw new ArgumentNullException(nameof(timestamp)), cancellationToken);

			// A null result from the service is reported as a collision rather than a success.
			return result != null ? EditLeaveResult.Success : EditLeaveResult.CollisionError;
		}
		catch (DBConcurrencyException)
		{
			return EditLeaveResult.ConcurrencyError;
		}
	}

	public async Task<EditLeaveResult> RequestDelete(int leaveId, int approverId, RandomSequence timestamp, CancellationToken cancellationToken)
	{
		try
		{
			// Any failure other than a concurrency conflict propagates to the caller.
			await _leaveService.RequestDelete(leaveId, approverId, timestamp, cancellationToken);

			return EditLeaveResult.Success;
		}
		catch (DBConcurrencyException)
		{
			return EditLeaveResult.ConcurrencyError;
		}
	}

	public async Task<EditLeaveResult> CancelDeleteRequest(int? leaveId, RandomSequence? timestamp, CancellationToken cancellationToken)
	{
		try
		{
			// Both arguments must be non-null; a failed MustNotBeNull check throws before the
			// service is called and is not turned into a result.
			await _leaveService.CancelDeleteRequest(
				leaveId.MustNotBeNull(nameof(leaveId)),
				timestamp.MustNotBeNull(nameof(timestamp)),
				cancellationToken);

			return EditLeaveResult.Success;
		}
		catch (DBConcurrencyException)
		{
			return EditLeaveResult.ConcurrencyError;
		}
	}

	public async Task<LeaveDaysByUserByLeaveTypeForYearModel[]> GetLeaveSummaryDataAsync(
		int year,
		CancellationToken cancellationToken = default)
	{
		// Requires EditLeave with no specific target user before anything is loaded.
		await _authorizationReader
			.AssertAuthorizedAsync(_authorizationTokenAccessor.Token, null, Operation.EditLeave, cancellationToken)
			.ConfigureAwait(false);

		var from = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 1, 1);
		var to = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 12, 31);

		var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

		// With multitenancy on, the summary covers only the tenant's own user; otherwise it covers
		// the users the current user may EditLeave.
		if (_multitenancySettings.Enabled)
		{
			users = users.Where(u => u.UserId == _tenantAccessor.Tenant.UserId).ToArray();
		}
		else
		{
			users = await _authorizationReader
				.GetTargetUsersForOperationAsync(
					AuthorizationUser.Create(_userAccessor.User),
					Operation.EditLeave,
					users,
					cancellationToken)
				.ConfigureAwait(false);
		}

		var leaves = await _leaveService.GetAsync(new LeaveQuery(users.Select(u => u.UserId).ToArray(), from, to), cancellationToken).ConfigureAwait(false);

		var leavesWithUserAndDateTime = await GetLeavesWithUserAndDateTimeAsync(leaves, cancellationToken).ConfigureAwait(false);

		// Indexes enriched leaves by user id, so users without leaves get null below.
		var leavesByUserIds = leavesWithUserAndDateTime
							  .GroupBy(l => l.User.UserId)
							  .ToDictionary(
								  g => g.Key,
								  g => g.ToArray());

		var rangeService = _rangeServiceProvider.Create();


		var annualLeaveType = await _leaveTypeDatabase.GetAnnualLeaveType(cancellationToken).ConfigureAwait(false);

		// Stays null when the allowance feature is off, so each summary row gets a null balance.
		Func<int, YearAnnualLeaveRemainingModel>? createAnnualLeaveRemainingForUser = null;

		if (_globalAppSettings.GetSnapshot().GetAnnualLeaveAllowanceEnabled())
		{
			IReadOnlyDictionary<int, AnnualLeaveRemaining> annualLeaveRemainingByUserId = await _annualLeaveReader
				.GetAnnualLeaveRemainingAsync(
					from.Year,
					from.Year,
					users.Select(u => u.UserId),
					leaves.Where(x => x.LeaveTypeId == annualLeaveType.Id),
					[],
					cancellationToken)
				.ToDictionaryAsync(
					l => l.UserId,
					cancellationToken)
				.ConfigureAwait(false);

			// Users the reader returned no entry for get an empty balance for the year instead of
			// being left without one.
			createAnnualLeaveRemainingForUser = userId =>
				annualLeaveRemainingByUserId.TryGetValue(userId, out var annualLeaveRemaining)
					? YearAnnualLeaveRemainingModel.Create(annualLeaveRemaining)
					: YearAnnualLeaveRemainingModel.CreateEmpty(userId, from.Year);
		}

		return users
			   .Select(u => new
			   {
				   User = u,
				   Leaves = leavesByUserIds.GetValueOrDefault(u.UserId)
			   })
			   .Where(x => LeaveUserHelper.ShouldDisplayUser(x.User.ActiveStatus == ServerUserStatus.Deleted, false, x.Leaves != null))
			   .Select(x =>
			   {
				   var leaveUser = LeaveUserModel.Create(x.User);

				   // Users without leaves get an empty array of per-type totals.
				   var leavesByTypeTotalWorkDays = x.Leaves?
													.GroupBy(g => g.LeaveType)
													.Select(g =>
													{
														// Recomputes working days per leave using the same
														// formula as GetNoOfWorkingDays: work-day count
														// times day fraction value.
														var noOfWorkingDays = g.Sum(l =>
															rangeService.GetWorkDays(l.From, l.To).Length * l.DayFractionType.ToDayFractionValue());

														return new LeaveByTypeTotalWorkDays(
															g.Key,
															noOfWorkingDays);
													})
													.ToArray()
											   ?? Array.Empty<LeaveByTypeTotalWorkDays>();

				   return new LeaveDaysByUserByLeaveTypeForYearModel(
					   leaveUser,
					   leavesByTypeTotalWorkDays,
					   createAnnualLeaveRemainingForUser?.Invoke(x.User.UserId));
			   })
			   .ToArray();
	}

	private async Task<LeaveQuery> CreateLeaveQueryAsync(
		int? teamId,
		string[] userIds,
		int currentUserId,
		DateOnly from,
		DateOnly to,
		GroupByUnit groupByUnit,
		CancellationToken cancellationToken)
	{
		// The checks run in this order: teamId wins, then a lone "0" selects the current user,
		// then explicit ids are used; an empty filter falls back to all team members or all users.
		int[] userId = Array.Empty<int>();

		if (teamId != null)
		{
			// An unknown team id throws here rather than producing an empty query.
			var team = (await _teamDatabase.GetAsync(teamId.Value, cancellationToken).ConfigureAwait(false)).MustNotBeNull();
			userId = team.Members.Select(x => x.UserId).ToArray();
		}
		else if (userIds != null && userIds.Length == 1 && userIds[0] == "0")
		{
			userId = [currentUserId];
		}
		else if (userIds.Length > 0)
		{
			// Each entry is parsed as an integer, using only the part before ';' when present
			// ("7;x" gives 7); non-numeric text makes int.Parse throw.
			userId = userIds.Select(x => x.Contains(";") ? int.Parse(x.Split(";").First()) : int.Parse(x)).ToArray();
		}
		else if (userIds.Length == 0 && groupByUnit == GroupByUnit.Team)
		{
			var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
			// Distinct removes users who belong to several teams.
			userId = teams.SelectMany(x => x.Members).Select(x => x.UserId).Distinct().ToArray();
		}
		else if(userIds.Length == 0)
		{
			var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
			userId = users.Select(x => x.UserId).ToArray();
		}

		var usersCanSeeOtherUsersLeaves = _globalAppSettings.GetSnapshot().GetUsersCanSeeOtherUsersLeaves();

		// Only an explicit true keeps the ids unchanged; false or null narrows them to users
		// visible to the current user.
		if (usersCanSeeOtherUsersLeaves == true)
		{
			return new LeaveQuery(userId, from, to, true);
		}
		else
		{
			var visibleUsers = await _visibleUsersChecker.GetUsersVisibleToCurrentUserAsync(userId).ConfigureAwait(false);
			var visibleUsersIds = visibleUsers.Select(u => u.UserId).ToArray();
			return new LeaveQuery(visibleUsersIds, from, to, true);
		}
	}

	/// <summary>
	/// Counts work days between From and To using the range service and multiplies by the leave's
	/// day fraction value.
	/// </summary>
	private decimal GetNoOfWorkingDays(RangeService service, Server.LeaveOfAbsence.Leave leave)
	{
		var noOfWorkDays = service.GetWorkDays(leave.From, leave.To).Length *
		                   leave.DayFractionType.ToDayFractionValue();

		return noOfWorkDays;
	}

	/// <summary>
	/// Loads the leaves matching the query, then enriches them through the array overload.
	/// </summary>
	private async Task<LeaveWithUserAndDateTime[]> GetLeavesWithUserAndDateTimeAsync(LeaveQuery query,
		CancellationToken cancellationToken = default)
	{
		var leaves = await _leaveService.GetAsync(query, cancellationToken).ConfigureAwait(false);

		return await GetLeavesWithUserAndDateTimeAsync(leaves, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Loads all users, leave types, the translation and approvers on every call, then maps each
	/// leave; a leave whose user, type or id is missing from these lookups makes the indexers
	/// throw.
	/// </summary>
	private async Task<LeaveWithUserAndDateTime[]> GetLeavesWithUserAndDateTimeAsync(Server.LeaveOfAbsence.Leave[] leaves,
		CancellationToken cancellationToken = default)
	{
		var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

		var userById = users.ToDictionary(u => u.UserId);

		var leaveTypes = await _leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

		var leaveTypeById = leaveTypes.ToDictionary(lt => lt.Id);

		var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

		var rangeService = _rangeServiceProvider.Create();

		// Approvers are the users holding EditLeave at server scope.
		var approvers = await _authorizationReader.GetAuthorizedUsersAsync(ResourceKey.Server, Operation.EditLeave, users, cancellationToken).ConfigureAwait(false);
		var approverIds = approvers.Select(u => u.UserId).ToHashSet();

		var allowedOperationsByLeaveId = await _leaveService.GetAllowedOperationsByLeaveIdAsync(leaves, cancellationToken);

		// The approver id is kept only if that user still holds EditLeave, but the display name is
		// filled whenever the user exists, so a name can appear alongside a null approver id.
		return leaves.Select(leave =>
			LeaveWithUserAndDateTime.Create(
				leave: leave,
				user: userById[leave.UserId],
				leaveType: leaveTypeById[leave.LeaveTypeId],
				approverId: leave.ApproverId is not null && approverIds.Contains(leave.ApproverId.Value) ? leave.ApproverId : null,
				approverDisplayName: leave.ApproverId is not null && userById.TryGetValue(leave.ApproverId.Value, out var approver) ? approver.DisplayName : null,
				noOfWorkingDays: GetNoOfWorkingDays(rangeService, leave),
				allowedOperations: [..allowedOperationsByLeaveId[leave.Id]],
				translation
			))
			.ToArray();
	}
}
