/*
 * Handles a private-only UI request that saves a leave entry for a user. The handler first rejects
 * half-day leave when the global settings have it switched off. It then converts the request's
 * fields into the arguments LeaveControllerService.SaveAsync takes, and returns Unit once that
 * call completes. When the request gives no user id, the current user's id is used instead.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

[UiRequest(UiRequestAccess.PrivateOnly)]
public record EditLeaveRequest(
    int? Id,
    int? UserId,
    DateOnly From,
    DateOnly To,
    int TypeId,
    DayFractionTypeModel DayFractionType,
    int? ApproverId,
    string Timestamp) : IRequest<Unit>;

public class EditLeaveRequestHandler : IRequestHandler<EditLeaveRequest, Unit>
{
    private readonly LeaveControllerService _leaveControllerService;
    private readonly IUserAccessor _userAccessor;
    private readonly GlobalAppSettings _appSettings;

    public EditLeaveRequestHandler(
        LeaveControllerService leaveControllerService,
        IUserAccessor userAccessor,
        GlobalAppSettings appSettings)
    {
        _leaveControllerService = leaveControllerService;
        _userAccessor = userAccessor;
        _appSettings = appSettings;
    }

    public async Task<Unit> Handle(EditLeaveRequest request, CancellationToken cancellationToken)
    {
        // Settings are read from a fresh snapshot on each call, and the check runs before
        // SaveAsync, so a rejected half-day request never reaches the service.
        if (request.DayFractionType == DayFractionTypeModel.HalfDay && !_appSettings.GetSnapshot().GetHalfDayLeaveEnabled())
        {
            throw new InvalidOperationException("Half day leave is not enabled and therefore not allowed");
        }

        // Id and ApproverId are passed on as given, even when null; the timestamp string goes
        // through RandomSequence.Parse and the fraction type is converted first.
        await _leaveControllerService.SaveAsync(
            leaveId: request.Id,
            userIdForLeave: request.UserId ?? _userAccessor.User.UserId,
            from: request.From, 
            to: request.To, 
            leaveTypeId: request.TypeId, 
            dayFractionType: request.DayFractionType.ToDayFractionType(),
            approverId: request.ApproverId, 
            timestamp: RandomSequence.Parse(request.Timestamp),
            cancellationToken).ConfigureAwait(false);

        return Unit.Value;
    }
}
