using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Settings
{
    /// <summary>
    /// Converts times of day to seconds from the shifted start of the day.
    /// </summary>
    public static class WorkTimeSettingsExtensions
    {
        public static int StartTimeSpanToSecondsWithDayStartShift(this TimeSpan start, DayStartShift dayStartShift)
        {
            // Rounded to whole seconds; the shift is applied before converting.
            return Convert.ToInt32(start.AsShiftedStartTime(dayStartShift).TotalSeconds);
        }

        public static int EndTimeSpanToSecondsWithDayStartShift(this TimeSpan end, DayStartShift dayStartShift)
        {
            return Convert.ToInt32(end.AsShiftedEndTime(dayStartShift).TotalSeconds);
        }

        /// <summary>
        /// Used when we are only dealing with total duration time so <see cref="DayStartShift"/> shifts are not needed.   
        /// </summary>
        
        // ReSharper disable once InconsistentNaming
        public static int ExpectedWorkHoursToSeconds(this double workHours)
        {
            return Convert.ToInt32(TimeSpan.FromHours(workHours).TotalSeconds);
        }
    }
}
