/*
 * Returns the ids of users who have an annual leave record for a requested year. The handler loads
 * every record from AnnualLeaveDatabase, then filters by year in memory and keeps only the user
 * ids.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.AnnualLeave;

[UiRequest]
public record GetUsersWithDefinedAnnualLeaveRequest(int Year) : IRequest<GetUsersWithDefinedAnnualLeaveResponse>;

public record GetUsersWithDefinedAnnualLeaveResponse(int[] UserIds);

public class GetUsersWithDefinedAnnualLeaveRequestHandler : IRequestHandler<GetUsersWithDefinedAnnualLeaveRequest, GetUsersWithDefinedAnnualLeaveResponse>
{
    private readonly AnnualLeaveDatabase _annualLeaveDaysDatabase;

    public GetUsersWithDefinedAnnualLeaveRequestHandler(AnnualLeaveDatabase annualLeaveDaysDatabase)
    {
        _annualLeaveDaysDatabase = annualLeaveDaysDatabase;
    }

    public async Task<GetUsersWithDefinedAnnualLeaveResponse> Handle(GetUsersWithDefinedAnnualLeaveRequest request, CancellationToken cancellationToken)
    {
        var annualLeaves = await _annualLeaveDaysDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // Ids are not de-duplicated, so a user with several records for the year appears once per
        // record; a year with no records yields an empty array.
        var userIds = annualLeaves.Where(x => x.Year == request.Year)
            .Select(u => u.UserId)
            .ToArray();

        return new GetUsersWithDefinedAnnualLeaveResponse(userIds);
    }
}
