/*
 * Serializable form of a leave type: it adds the owning tenant's user id and stores the timestamp
 * and special type as strings, converting both ways with LeaveType.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public record LeaveTypeDocument(int Id, int? OwnerId, string Name, string? NameTranslationKey, string Color, string? SpecialType, string? Timestamp, DateTime UpdatedUtcTime)
{
    /// <summary>
    /// Redeclared as settable so the database's metadata callback can overwrite these four; the
    /// other positional properties stay init-only.
    /// </summary>
    public int Id { get; set; } = Id;
    public int? OwnerId { get; set; } = OwnerId;
    public string? Timestamp { get; set; } = Timestamp;
    public DateTime UpdatedUtcTime { get; set; } = UpdatedUtcTime;

    public LeaveType CreateLeaveType() => new(Id: Id, Name: Name, NameTranslationKey: NameTranslationKey, Color: Color, SpecialType: ParseSpecialLeaveType(SpecialType), Timestamp: RandomSequence.Parse(Timestamp), UpdatedUtcTime: UpdatedUtcTime);
    
    public static LeaveTypeDocument Create(LeaveType leave, int? ownerId) => new(Id: leave.Id, OwnerId: ownerId, Name: leave.Name, NameTranslationKey: leave.NameTranslationKey, Color: leave.Color, SpecialType: FormatSpecialLeaveType(leave.SpecialType), Timestamp: leave.Timestamp?.Format(), UpdatedUtcTime: leave.UpdatedUtcTime);

    [return: NotNullIfNotNull(nameof(specialLeaveType))]
    private static string? FormatSpecialLeaveType(SpecialLeaveType? specialLeaveType)
    {
        // Only AnnualLeave has a text form; any other enum value throws, and null maps to null.
        return specialLeaveType switch
        {
            SpecialLeaveType.AnnualLeave => "AnnualLeave",
            null => null,
            not null => throw new ArgumentOutOfRangeException(nameof(specialLeaveType), specialLeaveType, $"Unknown special leave type")
        };
    }

    [return: NotNullIfNotNull(nameof(specialLeaveType))]
    private static SpecialLeaveType? ParseSpecialLeaveType(string? specialLeaveType)
    {
        // This is the inverse mapping: an unknown string throws ArgumentOutOfRangeException
        // instead of being dropped, so a stored value outside this list makes CreateLeaveType
        // fail.
        return specialLeaveType switch
        {
            "AnnualLeave" => SpecialLeaveType.AnnualLeave,
            not null => throw new ArgumentOutOfRangeException(nameof(specialLeaveType), specialLeaveType, $"Unknown special leave type"),
            null => null
        };
    }
}
