/*
 * Creates or updates a user's annual leave allowance for one year. It first validates the day
 * counts against the half-day setting and builds the carry-over value, then loads and updates the
 * existing record or builds a new one, and saves it.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.AnnualLeave;

public class EditAnnualLeaveRequestHandler : IRequestHandler<EditAnnualLeaveRequest, Unit>
{
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly GlobalAppSettings _globalAppSettings;

    public EditAnnualLeaveRequestHandler(AnnualLeaveDatabase annualLeaveDatabase, GlobalAppSettings globalAppSettings)
    {
        _annualLeaveDatabase = annualLeaveDatabase;
        _globalAppSettings = globalAppSettings;
    }

    public async Task<Unit> Handle(EditAnnualLeaveRequest request, CancellationToken cancellationToken)
    {
        // Validation runs before any database access, using the current settings snapshot to
        // decide whether half-day amounts are allowed.
        AnnualLeaveDaysValidator.ValidateAnnualLeaveDays(request.NumberOfDays, request.CarryOverDays, _globalAppSettings.GetSnapshot().GetHalfDayLeaveEnabled());

        // Carry-over days and expiry come from the request as a pair and are combined into one
        // value.
        var carryOver = AnnualLeaveCarryOver.Create(request.CarryOverDays, request.CarryOverExp);

        LeaveOfAbsence.AllowedLeaves.AnnualLeave record;
        if (request.Id != null)
        {
            var leaveRecord = await _annualLeaveDatabase.GetAsync(request.Id.Value, cancellationToken).ConfigureAwait(false);
            {
                // An unknown id throws instead of silently creating a new record.
                record = leaveRecord ?? throw new InvalidOperationException(
                    $"Annual leave with id {request.Id} not found");
            }

            // The with-expression keeps the loaded record's other fields, such as its Id, while
            // replacing user, year, days and carry-over.
            record = record with { UserId = request.UserId, Year = request.Year, Days = request.NumberOfDays, CarryOver = carryOver };
        }
        else
        {
            record = LeaveOfAbsence.AllowedLeaves.AnnualLeave.CreateNew(request.UserId, request.Year, request.NumberOfDays, carryOver);
        }

        // The same save call serves both the updated and the newly created record.
        await _annualLeaveDatabase.SaveAsync(record, cancellationToken).ConfigureAwait(false);

        return Unit.Value;
    }
}
