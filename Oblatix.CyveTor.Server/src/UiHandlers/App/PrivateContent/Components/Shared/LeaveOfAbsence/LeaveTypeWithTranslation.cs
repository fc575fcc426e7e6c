/*
 * Builds a display record from a leave type, taking the translated name when a translation key is
 * set and the stored name otherwise.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Shared.LeaveOfAbsence;

public record LeaveTypeWithTranslation(int Id, string Name, string Color, string SpecialType, bool IsEditable)
{
    [return: NotNullIfNotNull("leaveType")]
    public static LeaveTypeWithTranslation? Create(LeaveType? leaveType, ITranslation translation)
    {
        // A null leave type yields null, matching the attribute; only types without a special type
        // are editable, and the special type is kept as its string form.
        return leaveType is null
            ? null
            : new LeaveTypeWithTranslation(
                leaveType.Id,
                leaveType.NameTranslationKey is null
                    ? leaveType.Name
                    : translation.Translate(leaveType.NameTranslationKey),
                leaveType.Color,
                leaveType.SpecialType?.ToString(),
                leaveType.SpecialType is null);
    }
}
