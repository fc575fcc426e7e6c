/*
 * Serves the approver's leave-request screen. One GET lists pending requests, and two POSTs record
 * a decision on a request or on a request to delete a leave. The listing is delegated to
 * LeaveRequestsControllerService, which loads all users, leave types and leaves. It keeps the
 * leaves the current user approves for users they may edit leave for, and turns each into a
 * LeaveModel with a translated type and a working-day count. Each row carries its Timestamp as a
 * string. The POST actions parse such a string and pass it to LeaveService, turning a
 * DBConcurrencyException into a false result.
 */
using System.Data;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;

[Route("ui-api/leaveRequests")]
[Authorize]
public class LeaveRequestsController : Controller
{
    private readonly LeaveRequestsControllerService _leaveRequestsController;
    private readonly Server.LeaveOfAbsence.LeaveService _leaveService;

    public LeaveRequestsController(LeaveRequestsControllerService leaveRequestsController,
        Server.LeaveOfAbsence.LeaveService leaveService)
    {
        _leaveRequestsController = leaveRequestsController;
        _leaveService = leaveService;
    }

    [HttpGet]
    [Route("getAllUnapproved")]
    public async Task<LeavesViewModel> GetAllUnapproved(CancellationToken cancellationToken)
    {
        // The service does all the filtering to the caller's own pending items; this action only
        // wraps the resulting array in the view model.
        var leaveRequests = await _leaveRequestsController.GetAllUnapprovedLeaveRequestsForApproverAsync(cancellationToken);

        return new LeavesViewModel(leaveRequests);
    }

    ///<returns>returns true when request is successfull</returns>
    [HttpPost]
    [Route("setApproved")]
    public async Task<bool> SetApproved(int id, bool isApproved, string? approverNotes, string timestamp, CancellationToken cancellationToken)
    {
        try
        {
            timestamp.MustNotBeNull(nameof(timestamp));

            if (isApproved)
            {
                // The id is passed together with the parsed timestamp; Parse reads the same string
                // form that the listing produces with Timestamp.ToString().
                await _leaveService.ApproveAsync(id, RandomSequence.Parse(timestamp), cancellationToken);
            }
            else
            {
                await _leaveService.DenyAsync(id, approverNotes!, RandomSequence.Parse(timestamp), cancellationToken);
            }
        }
        catch (DBConcurrencyException)
        {
            // A concurrency conflict is reported as false rather than as an error; any other
            // exception still reaches the caller.
            return false;
        }

        return true;
    }

    ///<returns>returns true when request is successfull</returns>
    [HttpPost]
    [Route("setDeleteApproved")]
    public async Task<bool> SetDeleteApproved(int id, bool isDeleteApproved, string? approverNotes, string timestamp, CancellationToken cancellationToken)
    {
        try
        {
            // Same shape as SetApproved, but for a request to delete a leave: either approve the
            // deletion, or deny it with the approver's notes.
            if (isDeleteApproved)
            {
                await _leaveService.ApproveDeleteAsync(id, RandomSequence.Parse(timestamp), cancellationToken);
            }
            else
            {
                await _leaveService.DenyDeleteAsync(id, approverNotes!, RandomSequence.Parse(timestamp), cancellationToken);
            }
        }
        catch (DBConcurrencyException)
        {
            return false;
        }

        return true;
    }
}

public class LeaveRequestsControllerService
{
    private readonly Server.LeaveOfAbsence.LeaveService _leaveService;
    private readonly IUserDatabase _userDatabase;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly TranslationCache _translationCache;
    private readonly IUserAccessor _userAccessor;
    private readonly AuthorizationReader _authorizationReader;

    public LeaveRequestsControllerService(Server.LeaveOfAbsence.LeaveService leaveService,
        IUserDatabase userDatabase,
        LeaveTypeDatabase leaveTypeDatabase,
        RangeServiceProvider rangeServiceProvider,
        TranslationCache translationCache,
        IUserAccessor userAccessor,
        AuthorizationReader authorizationReader)
    {
        _leaveService = leaveService;
        _userDatabase = userDatabase;
        _leaveTypeDatabase = leaveTypeDatabase;
        _rangeServiceProvider = rangeServiceProvider;
        _translationCache = translationCache;
        _userAccessor = userAccessor;
        _authorizationReader = authorizationReader;
    }

    public async Task<LeaveModel[]> GetAllUnapprovedLeaveRequestsForApproverAsync(CancellationToken cancellationToken)
    {
        ServerUser[] allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        // Authorization narrows all users to those the current user may perform EditLeave on;
        // their ids go into a set so the per-leave check is a hash lookup.
        ServerUser[] targetUsers = await _authorizationReader.GetTargetUsersForOperationAsync(AuthorizationUser.Create(_userAccessor.User), Operation.EditLeave, allUsers, cancellationToken).ConfigureAwait(false);
        IReadOnlySet<int> targetUserIds = targetUsers.Select(u => u.UserId).ToHashSet();

        // The lookup is built from all users, not just the targets; ToDictionary throws if two
        // users share an id.
        Dictionary<int, ServerUser> userById = allUsers.ToDictionary(u => u.UserId);

        LeaveType[] leaveTypesArray = await _leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        Dictionary<int, LeaveType> leaveTypes = leaveTypesArray.ToDictionary(lt => lt.Id);

        Server.LeaveOfAbsence.Leave[] leavesArray = await _leaveService.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // A leave is kept only when the current user is its approver, its owner is in the
        // authorized set, and its status is Pending or PendingDelete.
        IEnumerable<Server.LeaveOfAbsence.Leave> leaves = leavesArray.Where(x => x.ApproverId == _userAccessor.User.UserId && targetUserIds.Contains(x.UserId) && x.ApprovalStatus is LeaveApprovalStatus.Pending or LeaveApprovalStatus.PendingDelete);

        Oblatix.CyveTor.Shared.TranslationServices.ITranslation translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

        // One RangeService is created here and shared by every row's working-day count.
        RangeService rangeService = _rangeServiceProvider.Create();

        // The userById and leaveTypes indexers throw KeyNotFoundException if a leave refers to a
        // user or leave type that was not loaded.
        return leaves.Select(x => new Models.LeaveModel(x.Id,
            LeaveUserModel.Create(userById[x.UserId]),
            LeaveTypeModel.Create(leaveTypes[x.LeaveTypeId], translation),
            x.From.ToDateTime(),
            x.To.ToDateTime(),
            x.ApprovalStatus,
            x.ApproverId,
            x.ApproverNotes,
            GetNoOfWorkingDays(rangeService, x.From, x.To, x.DayFractionType),
            x.Timestamp.ToString()
            )).ToArray();
    }

    /// <summary>
    /// Counts the work days between the two dates through RangeService and scales them by the day
    /// fraction, e.g. 4 work days with a fraction value of 0.5 give 2.
    /// </summary>
    private decimal GetNoOfWorkingDays(RangeService service, DateOnly fromDate, DateOnly toDate, DayFractionType dayFractionType)
    {
        DateOnly[] workDays = service.GetWorkDays(fromDate, toDate);
        return workDays.Length * dayFractionType.ToDayFractionValue();
    }
}
