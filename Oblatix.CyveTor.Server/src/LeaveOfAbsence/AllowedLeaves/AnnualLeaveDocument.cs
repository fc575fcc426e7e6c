/*
 * Flat storage form of AnnualLeave, with conversions in both directions. The carry-over object is
 * split into a nullable day count and a nullable expiry date, and the timestamp is kept as
 * formatted text.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;

public class AnnualLeaveDocument
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int Year { get; set; }
    public DateOnly? CarryOverExpirationDate { get; set; }
    public decimal Days { get; set; }
    public decimal? CarryOverDays { get; set; }
    public string? Timestamp { get; set; }
    public DateTime UpdatedUtcTime { get; set; }

    public AnnualLeaveDocument(int id, int userId, int year, DateOnly? carryOverExpirationDate,
        decimal numberOfDays, decimal? carryOverDays,
        string? timestamp, DateTime updatedUtcTime)
    {
        Id = id;
        UserId = userId;
        Year = year;
        CarryOverExpirationDate = carryOverExpirationDate;
        Days = numberOfDays;
        CarryOverDays = carryOverDays;
        Timestamp = timestamp;
        UpdatedUtcTime = updatedUtcTime;
    }

    public AnnualLeave CreateFromDocument()
    {
        // A carry-over is rebuilt only when both parts are present, so 3 carry-over days with no
        // expiry date come back as no carry-over at all.
        return new AnnualLeave(Id, UserId, Year, Days, 
            CarryOverDays is not null && CarryOverExpirationDate is not null ? 
                new AnnualLeaveCarryOver(CarryOverDays.Value, CarryOverExpirationDate.Value) : 
                null,
            RandomSequence.Parse(Timestamp), UpdatedUtcTime);
    }

    public static AnnualLeaveDocument Create(AnnualLeave allowedLeave)
    {
        // A leave without carry-over stores null for both parts, and a leave without a timestamp,
        // as when newly created, stores a null Timestamp.
        return new AnnualLeaveDocument(allowedLeave.Id, allowedLeave.UserId, allowedLeave.Year, allowedLeave.CarryOver?.ExpirationDate, 
            allowedLeave.Days, 
            allowedLeave.CarryOver?.Days,
            allowedLeave.Timestamp?.Format(), 
            allowedLeave.UpdatedUtcTime);
    }
}
