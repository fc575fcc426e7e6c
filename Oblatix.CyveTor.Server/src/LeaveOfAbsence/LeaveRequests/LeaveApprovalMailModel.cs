/*
 * Builds the label/value pairs for a leave approval mail, taking labels from a translation lookup
 * and falling back to English text whenever the translation is null or the lookup gives null.
 */
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests;

/// <summary>
/// IsApproved is nullable, so a third state besides approved and rejected can be carried.
/// </summary>
public record LeaveApprovalMailModel(
    bool? IsApproved,
    string Subject,
    string Title,
    string NameLabel,
    string NameValue,
    string LeaveTypeLabel,
    string LeaveTypeValue,
    string FromLabel,
    string FromValue,
    string ToLabel,
    string ToValue,
    string BeforeUrlMessage,
    string Url,
    string UrlLabel,
    string ReasonLabel,
    string ReasonValue)
{
    /// <summary>
    /// Any day fraction other than FullDay adds the translated half-day suffix. A null leaveType
    /// leaves just that suffix, because concatenating a null string adds nothing. Dates use
    /// ToLongDateString, so they follow the current culture. The approver's notes fill the Reason
    /// field.
    /// </summary>
    public static LeaveApprovalMailModel Create(
        Leave leave,
        string subject,
        string title,
        bool? isApproved,
        string approverNotes,
        Translation? translation,
        string username,
        LeaveType? leaveType,
        string url = "",
        string beforeUrlMessage = "",
        string urlLabel = "") =>
        new(isApproved,
            subject,
            title,
            translation?.Mapper.GetValueOrDefault("name") ?? "Name",
            username,
            translation?.Mapper.GetValueOrDefault("type") ?? "Type",
            leaveType?.Name + (leave.DayFractionType != DayFractionType.FullDay ? " (" + (translation?.Mapper.GetValueOrDefault("calendar.halfADay") ?? "half a day") + ")" : ""),
            translation?.Mapper.GetValueOrDefault("from") ?? "From",
            leave.From.ToLongDateString(),
            translation?.Mapper.GetValueOrDefault("to") ?? "To",
            leave.To.ToLongDateString(),
            beforeUrlMessage,
            url,
            urlLabel,
            translation?.Mapper.GetValueOrDefault("reason") ?? "Reason",
            approverNotes);
}
