/*
 * Defines a per-user, per-year record of remaining annual leave, built either by copying an
 * AnnualLeaveRemaining object field for field or as an empty placeholder.
 */
using System;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models
{
    public record YearAnnualLeaveRemainingModel(
        int UserId, 
        int Year, 
        decimal TotalDaysRemaining, 
        decimal? CarryOverDaysRemaining,
        DateOnly? CarryOverExpirationDate
    )
    {
        public static YearAnnualLeaveRemainingModel Create(AnnualLeaveRemaining annualLeaveRemaining)
        {
            return new YearAnnualLeaveRemainingModel(
                annualLeaveRemaining.UserId, annualLeaveRemaining.Year, 
                annualLeaveRemaining.TotalDaysRemaining,
                annualLeaveRemaining.CarryOverDaysRemaining,
                annualLeaveRemaining.CarryOverExpirationDate
            );
        }
        
        /// <summary>
        /// Yields zero total days with null carry-over days and expiration date, because default
        /// for the nullable parameters is null rather than zero.
        /// </summary>
        public static YearAnnualLeaveRemainingModel CreateEmpty(int userId, int year) =>
            new(userId, year, 
                decimal.Zero, default, default
            );
    }
}
