/*
 * Copies a leave type's name, translation key and color into a flat record, and Create turns a
 * null leave type into a null result instead of failing.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard
{
    public record LeaveTypeWithTranslatedName(string Name, string NameTranslationKey, string Color)
    {
        public static LeaveTypeWithTranslatedName? Create(LeaveType? leaveType)
        {
            if (leaveType == null)
                return null;
            return new LeaveTypeWithTranslatedName(leaveType.Name, leaveType.NameTranslationKey, leaveType.Color);
        }
    }
}
