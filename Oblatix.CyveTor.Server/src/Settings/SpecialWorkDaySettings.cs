/*
 * Converts work-day entries between their settings form and the WorkDayWithName form. Create maps
 * null to null and otherwise copies the date and name. The snapshot extensions read the stored
 * lists and key them by date; an empty list gives an empty dictionary, and two entries on the same
 * date make ToDictionary throw ArgumentException.
 */
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Settings
{
    public record SpecialWorkDaySettings(DateOnly Date, string Name)
    {
        public static SpecialWorkDaySettings? Create(WorkDayWithName? workFreeDay)
        {
            if (workFreeDay != null)
            {
                return new SpecialWorkDaySettings(workFreeDay.Date, workFreeDay.Name);
            }

            return null;
        }
    }
    
    public static class SpecialWorkDaySettingsExtensions
    {
        public static IReadOnlyDictionary<DateOnly, WorkDayWithName> GetWorkFreeDays(this IGlobalAppSettingsSnapshot snapshot)
        {
            return snapshot
                .GetWorkFreeDaysSettings()
                .Select(WorkDayWithName.Create)
                .ToDictionary(x => x.Date);
        }
        
        public static IReadOnlyDictionary<DateOnly, WorkDayWithName> GetAdditionalWorkDays(this IGlobalAppSettingsSnapshot snapshot)
        {
            return snapshot
                .GetAdditionalWorkDaysSettings()
                .Select(WorkDayWithName.Create)
                .ToDictionary(x => x.Date);
        }
    }
}
