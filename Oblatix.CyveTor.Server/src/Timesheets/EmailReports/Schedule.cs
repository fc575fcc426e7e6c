/*
 * Holds a report schedule and builds it from settings, parsing the frequency name
 * case-insensitively and casting each day number to DayOfWeek.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public record Schedule(
    ScheduleFrequency Frequency,
    int? Month,
    int? Day,
    IReadOnlySet<DayOfWeek>? DaysOfWeek,
    TimeOnlyMinutes TimeOfDay)
{
    public static Schedule CreateFromSettings(ScheduleSettings settings)
    {
        // An unrecognised frequency name leaves frequency at the enum's default value.
        Enum.TryParse(settings.Frequency, true, out ScheduleFrequency frequency);
        var daysOfWeek = settings.DaysOfWeek?.Select(d => (DayOfWeek) d).ToHashSet();

        return new Schedule(frequency, settings.Month, settings.Day, daysOfWeek, settings.TimeOfDay);
    }
}
