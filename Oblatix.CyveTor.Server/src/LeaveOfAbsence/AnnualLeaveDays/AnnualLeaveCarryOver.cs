/*
 * Builds an optional carry-over of leave days with its expiry date, null unless both inputs have
 * values.
 */
namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays
{
    public record AnnualLeaveCarryOver(decimal Days, DateOnly ExpirationDate)
    {
        public static AnnualLeaveCarryOver? Create(decimal? days, DateOnly? expirationDate) =>
            days != null && expirationDate != null ? new(days.Value, expirationDate.Value) : null;
    }
}
