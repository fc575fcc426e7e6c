/*
 * Converts the report-side yearly leave balance into a UI model that keeps the user, year, total
 * days remaining, and the optional carry-over days and expiry date.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

public record AnnualLeaveRemainingModel(
    int UserId,
    int Year,
    decimal TotalDaysRemaining,
    decimal? CarryOverDaysRemaining,
    DateOnly? CarryOverExpirationDate)
{
    /// <summary>
    /// Copies each field unchanged. A null input gives null rather than an empty model, so callers
    /// must handle a missing balance.
    /// </summary>
    public static AnnualLeaveRemainingModel? Create(YearAnnualLeaveRemainingModel? annualLeaveRemaining)
    {
        if (annualLeaveRemaining is not null)
        {
            return new AnnualLeaveRemainingModel(
                annualLeaveRemaining.UserId, 
                annualLeaveRemaining.Year,
                annualLeaveRemaining.TotalDaysRemaining, 
                annualLeaveRemaining.CarryOverDaysRemaining, 
                annualLeaveRemaining.CarryOverExpirationDate
            );
        }

        return null;
    }
}
