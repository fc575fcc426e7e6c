/*
 * Lists all annual leave allowances for one year, joined with the user each belongs to. It reads
 * every leave record, keeps those for the requested year, fetches just the users they refer to,
 * and maps each record into a response model.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.AnnualLeave;

public class GetAllAnnualLeaveForYearRequestHandler : IRequestHandler<GetAllAnnualLeaveForYearRequest, GetAllAnnualLeaveForYearResponse>
{
    private readonly AnnualLeaveDatabase _annualLeaveDaysDatabase;
    private readonly IUserDatabase _userDatabase;

    public GetAllAnnualLeaveForYearRequestHandler(
        AnnualLeaveDatabase annualLeaveDaysDatabase,
        IUserDatabase userDatabase)
    {
        _annualLeaveDaysDatabase = annualLeaveDaysDatabase;
        _userDatabase = userDatabase;
    }

    public async Task<GetAllAnnualLeaveForYearResponse> Handle(GetAllAnnualLeaveForYearRequest request, CancellationToken cancellationToken)
    {
        // All records are loaded and then filtered by year in memory.
        var allAnnualLeaves = (await _annualLeaveDaysDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(al => al.Year == request.Year).ToArray();

        // Distinct ids, so a user with several records is requested once.
        var userIds = allAnnualLeaves.Select(x => x.UserId).Distinct().ToArray();
        // Indexed by UserId so each leave record can look up its user directly.
        var users = (await _userDatabase.GetUsersAsync(cancellationToken, userIds).ConfigureAwait(false)).ToDictionary(x => x.UserId);

        var annualLeaves = allAnnualLeaves.Select(x =>
        {
            // If a leave's user is not among the returned users, this indexer throws
            // KeyNotFoundException and the whole request fails.
            var user = users[x.UserId];
            return new AnnualLeaveModel(
                x.Id,
                x.Year,
                new AnnualLeaveUserModel(user.UserId, user.Username, user.DisplayName),
                x.Days,
                x.CarryOver?.ExpirationDate,
                x.CarryOver?.Days);
        }).ToArray();

        return new GetAllAnnualLeaveForYearResponse(annualLeaves);
    }
}
