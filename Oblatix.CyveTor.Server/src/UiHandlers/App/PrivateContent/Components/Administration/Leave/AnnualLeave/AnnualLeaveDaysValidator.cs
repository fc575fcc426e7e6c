/*
 * Enforces how finely annual leave amounts may be split. The day count and the optional carry-over
 * must be whole numbers, or may also end in .5 when half-day leave is enabled; any other value
 * throws InvalidOperationException. The file also declares the private UI request record that
 * carries the id of the annual leave to delete.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.AnnualLeave;

public static class AnnualLeaveDaysValidator
{
    public static void ValidateAnnualLeaveDays(
        decimal numberOfDays,
        decimal? carryOverDays,
        bool halfDayLeaveEnabled)
    {
        // Taking a value modulo 1 leaves only its fractional part, for example 3.5 % 1 is 0.5 and
        // 3 % 1 is 0.
        const int divisor = 1;
        
        if (halfDayLeaveEnabled)
        {
            var daysParts = numberOfDays % 1;
            
            if (daysParts != 0 && daysParts != 0.5m)
            {
                throw new InvalidOperationException(
                    "Number of days must be in increments of 0.5 when half-day leave is enabled");
            }
                
            if (carryOverDays.HasValue && carryOverDays % divisor is not (0 or 0.5m))
            {
                throw new InvalidOperationException(
                    "Carry over days must be in increments of 0.5 when half-day leave is enabled");
            }
        }
        else
        {
            if (numberOfDays % 1 != 0)
            {
                throw new InvalidOperationException("Number of days must be in increments of 1");
            }

            // A null carry-over lifts the modulo result to null and passes; 2.5 gives 0.5 and
            // throws.
            if (carryOverDays % divisor is not (0 or null))
            {
                throw new InvalidOperationException("Carry over days must be in increments of 1");
            }
        }
    }
}

/// <summary>
/// Deletes annual leave.
/// </summary>
[UiRequest(UiRequestAccess.Private)]
public record DeleteAnnualLeaveRequest(int Id) : IRequest<Unit>;
