/*
 * Answers a UI request for how much annual leave each listed user still had in the year before the
 * one supplied. The handler asks AnnualLeaveReader for that single year and turns each returned
 * row into a model stamped with that year. It returns the models together as one array.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.AnnualLeave;

[UiRequest]
public record GetRemainingAnnualLeaveForPreviousYearRequest(int CurrentYear, int[] UserIds) : IRequest<GetRemainingAnnualLeaveForPreviousYearResponse>;

public record GetRemainingAnnualLeaveForPreviousYearResponse(UserRemainingAnnualLeaveForYearModel[] RemainingAnnualLeaves);

public record UserRemainingAnnualLeaveForYearModel(int Year, int UserId, decimal RemainingDays);

public class GetRemainingAnnualLeaveForPreviousYearRequestHandler : IRequestHandler<GetRemainingAnnualLeaveForPreviousYearRequest, GetRemainingAnnualLeaveForPreviousYearResponse>
{
    private readonly AnnualLeaveReader _annualLeaveReader;

    public GetRemainingAnnualLeaveForPreviousYearRequestHandler(AnnualLeaveReader annualLeaveReader)
    {
        _annualLeaveReader = annualLeaveReader;
    }

    public async Task<GetRemainingAnnualLeaveForPreviousYearResponse> Handle(GetRemainingAnnualLeaveForPreviousYearRequest request, CancellationToken cancellationToken)
    {
        // The year looked up is one less than CurrentYear, and it is passed as both year arguments
        // to the reader.
        var year = request.CurrentYear - 1;
        // The reader's asynchronous sequence is projected row by row and collected into an array,
        // with the cancellation token passed to both the read and the collection.
        var remainingAnnualLeaves = await _annualLeaveReader.GetAnnualLeaveRemainingAsync(year, year, request.UserIds, cancellationToken)
            .Select(r => new UserRemainingAnnualLeaveForYearModel(year, r.UserId, r.TotalDaysRemaining))
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        return new GetRemainingAnnualLeaveForPreviousYearResponse(remainingAnnualLeaves);
    }
}
