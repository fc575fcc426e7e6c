/*
 * Schedule with frequency, optional month and day, weekdays, and time of day.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public record ScheduleSettings(string Frequency, int? Month, int? Day, int[] DaysOfWeek, TimeOnlyMinutes TimeOfDay);
