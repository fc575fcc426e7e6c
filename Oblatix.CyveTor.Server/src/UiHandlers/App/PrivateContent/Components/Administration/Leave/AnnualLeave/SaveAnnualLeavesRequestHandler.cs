/*
 * Saves each listed user's annual leave allowance for the request's year. Days and carry-over are
 * validated against whether half-day leave is enabled. Users with zero or negative days are
 * skipped after validation, and the rest are stored one at a time with the request's carry-over
 * expiry date.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.AnnualLeave;

public record SaveAnnualLeaveUserModel(
    decimal NumberOfDays,
    int UserId,
    string Username,
    decimal? CarryOverDays);

public class SaveAnnualLeavesRequestHandler(
    AnnualLeaveDatabase annualLeaveDaysDatabase,
    GlobalAppSettings globalAppSettings)
    : IRequestHandler<SaveAnnualLeavesRequest, Unit>
{
    public async Task<Unit> Handle(SaveAnnualLeavesRequest request, CancellationToken cancellationToken)
    {
        foreach (var dbUser in request.Users)
        {
            // The settings snapshot is re-read on each iteration.
            var halfDayLeaveEnabled = globalAppSettings.GetSnapshot().GetHalfDayLeaveEnabled();
            AnnualLeaveDaysValidator.ValidateAnnualLeaveDays(
                dbUser.NumberOfDays,
                dbUser.CarryOverDays,
                halfDayLeaveEnabled);
            
            // Validation runs first, so even skipped users must pass it.
            if (dbUser.NumberOfDays <= 0)
            {
                continue;
            }

            var settings = Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves.AnnualLeave.CreateNew(
                dbUser.UserId,
                request.Year,
                dbUser.NumberOfDays,
                AnnualLeaveCarryOver.Create(dbUser.CarryOverDays, request.CarryOverExpDate));

            // Saves ignore the request's cancellation token; users saved earlier stay saved if a
            // later user fails validation.
            await annualLeaveDaysDatabase.SaveAsync(settings, CancellationToken.None).ConfigureAwait(false);
        }

        return Unit.Value;
    }
}
