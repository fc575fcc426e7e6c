/*
 * Immutable leave-type value; CreateNew builds an unsaved one with Id 0, no timestamp and the
 * current UTC time as its update time.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public record LeaveType(int Id, string Name, string? NameTranslationKey, string Color, SpecialLeaveType? SpecialType, RandomSequence? Timestamp, DateTime UpdatedUtcTime)
{
    public static LeaveType CreateNew(string name, string color) 
        => new(Id: 0, Name: name, NameTranslationKey: null, Color: color, SpecialType: null, Timestamp: null, UpdatedUtcTime: DateTime.UtcNow);
}
