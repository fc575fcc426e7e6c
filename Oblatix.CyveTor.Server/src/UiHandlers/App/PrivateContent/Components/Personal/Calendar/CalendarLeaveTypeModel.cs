/*
 * Maps a leave type into a flat calendar record, copying its fields and turning its special type
 * and timestamp into model and string forms.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Calendar;

public record CalendarLeaveTypeModel(
	int Id,
	string Name,
	string NameTranslationKey,
	string Color,
	SpecialLeaveTypeModel? SpecialType,
	string? Timestamp,
	DateTime UpdatedUtcTime)
{
    public static CalendarLeaveTypeModel? CreateFromType(LeaveType? type)
    {
	    // A null type yields null, and a null Timestamp stays null without Format being called.
	    return type is null
		    ? null
		    : new(
			    type.Id,
			    type.Name,
			    type.NameTranslationKey,
			    type.Color,
			    type.SpecialType.ToSpecialLeaveTypeModel(),
			    type.Timestamp?.Format(),
			    type.UpdatedUtcTime
		    );
    }
}
