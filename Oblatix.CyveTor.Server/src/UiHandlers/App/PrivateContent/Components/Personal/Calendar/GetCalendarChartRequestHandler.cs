/*
 * Builds the personal calendar chart for the current user from a date window padded by six months
 * on each side of the requested range. It loads every leave, keeps those overlapping the window
 * that the user may view, and picks the user rows from tenancy mode and a visibility setting. Rows
 * are filtered and ordered using pinned items, the leaves found and edit rights. Each leave and
 * each day in the window is then described against one shared pair of work-free and
 * additional-work-day dictionaries, so leave day counts and day info come from the same data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Calendar.Models;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Server.Users.Filtering;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Calendar;

public class GetCalendarChartRequestHandler : IRequestHandler<GetCalendarChartRequest, GetCalendarChartResponse>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly LeaveService _leaveService;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly IUserAccessor _userAccessor;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly VisibleUsersChecker _visibleUsersChecker;
    private readonly AuthorizationReader _authorizationReader;

    public GetCalendarChartRequestHandler(GlobalAppSettings appSettings, LeaveService leaveService, IUserDatabase userDatabase,
        IMultitenancySettings multitenancySettings, RangeServiceProvider rangeServiceProvider, IUserAccessor userAccessor,
        LeaveTypeDatabase leaveTypeDatabase, VisibleUsersChecker visibleUsersChecker, AuthorizationReader authorizationReader)
    {
        _appSettings = appSettings;
        _leaveService = leaveService;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _rangeServiceProvider = rangeServiceProvider;
        _userAccessor = userAccessor;
        _leaveTypeDatabase = leaveTypeDatabase;
        _visibleUsersChecker = visibleUsersChecker;
        _authorizationReader = authorizationReader;
    }

    public async Task<GetCalendarChartResponse> Handle(GetCalendarChartRequest request, CancellationToken cancellationToken)
    {
        // Widening the window lets the chart show data around the requested range; a one-month
        // request covers thirteen months of data.
        var fromDate = request.From.AddMonths(-6);
        var toDate = request.To.AddMonths(6);

        var snapshot = _appSettings.GetSnapshot();

        var pinnedItems = snapshot.GetPinnedItems();
        var usersCanSeeOtherUsersLeaves = snapshot.GetUsersCanSeeOtherUsersLeaves();

        // When users may see others' leaves, the set is left empty, and the user query below reads
        // an empty set as "load every user".
        var allUsersVisibleToCurrentUserIds = usersCanSeeOtherUsersLeaves
            ? new HashSet<int>()
            : (await _visibleUsersChecker.GetAllUsersVisibleToCurrentUserAsync(cancellationToken).ConfigureAwait(false)).Select(u => u.UserId).ToHashSet();

        var allLeaves = await _leaveService.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var allowedOperationsByLeaveId = await _leaveService.GetAllowedOperationsByLeaveIdAsync(allLeaves, cancellationToken).ConfigureAwait(false);

        // The overlap test is inclusive at both ends, so a leave ending on fromDate is kept. A
        // leave with no entry in the allowed-operations map is dropped, just like one without
        // View.
        var leaves = allLeaves.Where(l => l.To >= fromDate && l.From <= toDate)
            .Where(l => allowedOperationsByLeaveId.GetValueOrDefault(l.Id)?.Contains(LeaveOperation.View) ?? false)
            .ToArray();

        // Lets archived users stay in the chart while they have a viewable leave in the window.
        var userIdsWithLeave = leaves.Select(l => l.UserId).ToHashSet();

        // In multitenancy mode the chart only ever has the current user's row.
        var serverUsers = _multitenancySettings.Enabled
            ? new[] { _userAccessor.User }
            : allUsersVisibleToCurrentUserIds.Any()
                ? await _userDatabase.GetUsersAsync(cancellationToken, allUsersVisibleToCurrentUserIds.ToArray()).ConfigureAwait(false)
                : await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

        // A pinned item's list index becomes its sort position; ToDictionary throws if the same
        // user is pinned twice. Both values are null when nothing is pinned.
        var positionByUserId = pinnedItems?.Select((i, index) => new { UserId = i.UserId, Position = index }).ToDictionary(x => x.UserId, x => (int?)x.Position);
        var pinnedUserIds = pinnedItems?.Select(i => i.UserId);

        var usersCanBeEdited = await _authorizationReader.GetTargetUsersForOperationAsync(
            AuthorizationUser.Create(_userAccessor.User),
            Operation.EditLeave,
            serverUsers,
            cancellationToken).ConfigureAwait(false);

        // The current user is added even if the authorization check did not return them, so their
        // own row is always editable.
        var usersCanBeEditedIds = usersCanBeEdited.Select(u => u.UserId).Append(_userAccessor.User.UserId).Distinct().ToHashSet();

        // An archived user stays only if pinned or holding a leave in the window. Rows sort as:
        // current user first, then pinned users in pin order, then editable before read-only, then
        // by name; for example, an unpinned editable user comes before an unpinned read-only one,
        // whatever their names.
        var calendarUsers = serverUsers
            .Select(u => new { User = u, Position = positionByUserId?.GetValueOrDefault(u.UserId), IsArchived = u.ActiveStatus == ServerUserStatus.Archived, CanBeEdited = usersCanBeEditedIds.Contains(u.UserId) })
            .Where(u => !u.IsArchived || u.Position != null || userIdsWithLeave.Contains(u.User.UserId))
            .OrderByDescending(u => u.User.UserId == _userAccessor.User.UserId)
            .ThenBy(x => x.Position ?? int.MaxValue)
            .ThenByDescending(x => x.CanBeEdited)
            .ThenBy(x => x.User.Name)
            .Select(x => new CalendarChartUserModel(x.User.UserId, x.User.DisplayName, x.User.Username, pinnedUserIds?.Contains(x.User.UserId) == true, x.CanBeEdited))
            .ToArray();

        // Only entries inside the padded window are kept; additional work days below get the same
        // filter.
        var workFreeDays = snapshot.GetWorkFreeDays()
            .Where(d => d.Key >= fromDate && d.Key <= toDate)
            .ToDictionary(d => d.Key, d => d.Value);

        var additionalWorkDays = snapshot.GetAdditionalWorkDays()
            .Where(d => d.Key >= fromDate && d.Key <= toDate)
            .ToDictionary(d => d.Key, d => d.Value);

        var calendarLeaves = new List<CalendarChartLeaveModel>();
        foreach (var leave in leaves)
        {
            // Each leave makes its own lookup of its leave type, one await per leave.
            var leaveType = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken).ConfigureAwait(false);

            calendarLeaves.Add(new CalendarChartLeaveModel(
                leave.Id,
                leave.UserId,
                CalendarLeaveTypeModel.CreateFromType(leaveType),
                leave.From,
                leave.To,
                leave.DayFractionType.ToDayFractionTypeModel(),
                Interval.Create(leave.From, leave.To).WorkDays(workFreeDays.Keys.ToHashSet(), additionalWorkDays.Keys.ToHashSet()),
                leave.ApproverId,
                leave.ApprovalStatus.ToLeaveApprovalStatusModel(),
                leave.Timestamp.ToString()));
        }

        var rangeService = _rangeServiceProvider.Create();

        return new GetCalendarChartResponse(calendarLeaves.ToArray(), calendarUsers, CreateWithFromAndTo(rangeService, workFreeDays, additionalWorkDays, fromDate, toDate));

        // Produces one entry for each day that rangeService returns between fromDate and toDate,
        // passing each day's weekend flag together with both dictionaries to the work-type model.
        static CalendarChartDayInfoModel[] CreateWithFromAndTo(RangeService rangeService, IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays, IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays, DateOnly fromDate, DateOnly toDate)
        {
            var allDays = rangeService.GetAllDays(fromDate, toDate);

            return allDays
                .Select(d => new CalendarChartDayInfoModel(d,
                    DayWorkTypeInfoViewModel.CreateFromModel(DayWorkTypeInfoModel.Create(d, workFreeDays, additionalWorkDays, d.IsWeekend()))))
                .ToArray();
        }
    }
}
