/*
 * Works out, for a proposed leave period, how many work days it covers and by how many days it
 * exceeds annual leave. The handler builds an interval from the from and to dates and converts the
 * UI day-fraction model. It then hands the work to the leave controller service and copies that
 * service's two figures into the response.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;



namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;



[ UiRequest( UiRequestAccess.CurrentUserOnly ) ]
public record GetNewAnnualLeaveSummaryRequest(
    int? UserId, DateOnly NewLeaveFrom, DateOnly NewLeaveTo, DayFractionTypeModel DayFractionType, int? IgnoreLeaveId ) : IRequest<GetNewAnnualLeaveSummaryResponse>;

public record GetNewAnnualLeaveSummaryResponse( decimal WorkDays, decimal AnnualLeaveDaysExceeded );

public class GetNewAnnualLeaveSummaryRequestHandler(
    LeaveControllerService leaveControllerService, IUserAccessor userAccessor ) : IRequestHandler<GetNewAnnualLeaveSummaryRequest, GetNewAnnualLeaveSummaryResponse>
{
    public async Task<GetNewAnnualLeaveSummaryResponse> Handle( GetNewAnnualLeaveSummaryRequest request, CancellationToken cancellationToken )
    {
        var newLeave = Interval.Create( request.NewLeaveFrom, request.NewLeaveTo );

        // A null UserId falls back to the signed-in user's id. IgnoreLeaveId and the cancellation
        // token are passed on unchanged.
        var userSummary = await leaveControllerService.GetNewAnnualLeaveSummaryAsync(
            request.UserId ?? userAccessor.User.UserId, newLeave, request.DayFractionType.ToDayFractionType(),
            request.IgnoreLeaveId,
            cancellationToken );

        return new GetNewAnnualLeaveSummaryResponse( userSummary.WorkDays, userSummary.AnnualLeaveDaysExceeded );
    }
}
