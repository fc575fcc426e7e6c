/*
 * Turns each user's per-day work summaries into one overview row for a chosen date. For every
 * entry of the user-to-summaries map, it picks that date's summary and derives status text and
 * icon colour through the helpers in the other part of this record. It also compares the actual
 * start against any required start, converts the user's active client stopwatches, and totals
 * worked and expected time since the week and month start dates. The general expected hours are
 * the fallback when the helper finds no per-user duration. Last-activity seconds are filled in
 * only when the chosen date is today.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Modules.Helpers;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
// ReSharper disable ClassNeverInstantiated.Global


namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Overview;


public partial record OverviewUserModel
{
    /// <summary>
    /// Returns one row per map entry, in the map's enumeration order. The key supplies the id and
    /// display name, and its summary array is searched by date, so two summaries with the same date
    /// make SingleOrDefault throw.
    /// </summary>
    public static OverviewUserModel[] Create(DateOnly date,
                                             DateOnly today,
                                             DateOnly weekStartDate,
                                             DateOnly monthStartDate,
                                             GetLastActiveTimeGroup[] lastActiveTimeResult,
                                             bool requiredPresenceEnabled,
                                             TimeOnlySeconds? requiredPresenceFrom,
                                             double generalExpectedUserWorkHours,
                                             Server.ClientStates.ClientState[] clientStates,
                                             Dictionary<int, RequiredPresence> expectedPresenceByUser,
                                             Dictionary<int, int> expectedWorkHoursByUser,
                                             Dictionary<ServerUser, DayWorkSummary[]> dayWorkSummaryMapWithUsernames,
                                             Translation translation)
    {
        // Example: 7.5 hours becomes 27000 seconds; Convert.ToInt32 rounds fractional seconds
        // rather than truncating them.
        var generalExpectedUserWorkHoursInSeconds = Convert.ToInt32(TimeSpan.FromHours(generalExpectedUserWorkHours)
                                                                             .TotalSeconds);

        return dayWorkSummaryMapWithUsernames
            .Select(userSummaries =>
            {
                const decimal Multiple = 100;

                // Only days with some active time, or on which the user should be at work, are
                // kept; these rows feed the chosen day's times and the week and month totals.
                var userDayWorkRows = userSummaries.Value
                                       .Where(row => row.ActiveTime > TimeSpanSeconds.Zero || row.ShouldBeAtWork)
                                       .ToArray();

                var dayWorkSummary = userDayWorkRows.SingleOrDefault(row => row.Date == date);
                // Looked up in the unfiltered summaries, so leave type and day status are still
                // found for a day the filter above dropped, while times and durations come from
                // the filtered row and stay null for it.
                var day = userSummaries.Value.SingleOrDefault(summary => summary.Date == date);


                var leaveType = day?.LeaveType;

                // The same status set drives the label, the icon colour and the UserStatus array
                // of the result.
                var userStatusSet = day.GetUserDayStatus(today);
                var userStatus = GetUserStatusString(userStatusSet, leaveType, translation, date, today);

                var iconColor = GetIconColor(userStatusSet, leaveType);

                // The helper is given the user id, a presence built from the general required
                // start time, and the per-user presence map.
                var requiredPresenceForUser =
                    CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(userSummaries.Key.UserId,
                                                                            new(requiredPresenceFrom,
                                                                                                      default),
                                                                            expectedPresenceByUser);

                // With required presence turned off no expected start is reported, which also
                // makes isStartTimeOk true below.
                var expectedStartTime
                    = !requiredPresenceEnabled
                        ? null
                        : requiredPresenceForUser.FromTotalSeconds;

                // Start and end are whole seconds taken from the day interval, and stay null when
                // the user has no kept row or no interval for the date.
                var startTime
                    = dayWorkSummary?.DayInterval is null
                        ? null
                        : (int?)(int)dayWorkSummary.DayInterval.Start.ToTimeSpanSeconds();

                var endTime
                    = dayWorkSummary?.DayInterval is null
                        ? null
                        : (int?)(int)dayWorkSummary.DayInterval.End.ToTimeSpanSeconds();

                // Lateness counts only when both values exist: a start of 32400 against an
                // expected 30600 gives false, while a missing start or expected start gives true.
                var isStartTimeOk = startTime is null || expectedStartTime is null || startTime <= expectedStartTime;

                // One stopwatch per client state of this user; elapsed seconds run from the
                // stopwatch start to the current UTC clock, truncated to int, and the colour is a
                // '#'-prefixed RGB string derived from the tags.
                var stopwatchInfo = clientStates
                                    .Where(clientState => clientState.UserId == userSummaries.Key.UserId)
                                    .Select(clientState
                                                => new StopwatchModel(clientState.StopwatchState.Tags,
                                                                      (int)(Clock.DateTimeUtcNow()
                                                                            - clientState.StopwatchState.StartTime.UtcDateTime)
                                                                      .TotalSeconds,
                                                                      clientState.StopwatchState.Notes,
                                                                      "#"
                                                                      + ColorHelper.ToRgbString(
                                                                          RandomColorGenerator.GetRandomColor(clientState
                                                                          .StopwatchState
                                                                          .Tags))))
                                    .ToArray();

                // Zero work time is reported as null, which also keeps the away percentage below
                // from dividing by zero.
                var duration = (int?)dayWorkSummary?.WorkTime is 0 or null
                                   ? null
                                   : (int?)dayWorkSummary?.WorkTime;


                // A per-user expected duration takes precedence; otherwise the general value
                // computed above applies.
                var expectedUserWorkHoursInSeconds =
                    CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(userSummaries.Key.UserId,
                                                                            expectedWorkHoursByUser)
                    ?? generalExpectedUserWorkHoursInSeconds;

                var awayTimeSeconds = (int?)dayWorkSummary?.AwayTime;

                // Example: 900 seconds away over a duration of 3600 gives 900 / 3600 * 100 = 25.0,
                // rounded to one decimal; the result is null when either value is missing.
                decimal? awayTimePercent =
                    awayTimeSeconds is not null && duration is not null
                        ? Math.Round((decimal)awayTimeSeconds.Value / duration.GetValueOrDefault() * Multiple, 1)
                        : null;


                // Last-active groups are keyed by the user id as a string, so the id is compared
                // in that form.
                var userIdAsString = userSummaries.Key.UserId.ToString();
                int? secondsSinceLastActiveTime = null;

                // Any guards the Single call, which would still throw if two groups shared this
                // id.
                if (lastActiveTimeResult.Any(group => group.GroupId == userIdAsString))
                {
                    secondsSinceLastActiveTime =
                        GetSecondsSinceLastActiveTime(date,
                                                      today,
                                                      lastActiveTimeResult.Single(group => group.GroupId == userIdAsString)
                                                                          .LastActiveTime);
                }


                // The week and month windows take every kept row from the start date on except
                // today, so the running totals leave out the current, incomplete day.
                var userWorkHoursFromStartDate
                    = userDayWorkRows.Where(row => row.Date >= weekStartDate && row.Date != today)
                                     .ToArray();

                var userWorkHoursFromStartMonthDate
                    = userDayWorkRows.Where(row => row.Date >= monthStartDate && row.Date != today)
                                     .ToArray();

                // The sums are cast to int? so the deltas below are nullable ints; an empty window
                // sums to 0 rather than null.
                var userExpectedHoursInWeek = (int?)userWorkHoursFromStartDate.Sum(row => row.ExpectedWorkTime);
                var userExpectedHoursInMonth = (int?)userWorkHoursFromStartMonthDate.Sum(row => row.ExpectedWorkTime);

                var userWorkedHoursInWeek = (int?)userWorkHoursFromStartDate.Sum(row => row.WorkTime);
                var userWorkedHoursInMonth = (int?)userWorkHoursFromStartMonthDate.Sum(row => row.WorkTime);

                // A positive delta means more worked than expected: 144000 worked against 115200
                // expected gives 28800.
                var deltaWeek = userWorkedHoursInWeek - userExpectedHoursInWeek;
                var deltaMonth = userWorkedHoursInMonth - userExpectedHoursInMonth;


                // Overtime is flagged only with required presence enabled and a positive expected
                // duration; a duration of 32400 against an expected 28800 is over by 3600 and
                // gives true.
                var hasOverTime = requiredPresenceEnabled
                                  && expectedUserWorkHoursInSeconds > 0
                                  && duration is not null
                                  && duration - expectedUserWorkHoursInSeconds > 0;

                return new OverviewUserModel(userSummaries.Key.UserId.ToString(),
                                             userSummaries.Key.DisplayName,
                                             userStatus,
                                             iconColor,
                                             startTime,
                                             endTime,
                                             isStartTimeOk,
                                             expectedStartTime,
                                             awayTimeSeconds,
                                             secondsSinceLastActiveTime,
                                             stopwatchInfo,
                                             expectedUserWorkHoursInSeconds,
                                             duration,
                                             deltaWeek,
                                             deltaMonth,
                                             hasOverTime,
                                             awayTimePercent,
                                             userStatusSet.ToArray());
            })
            .ToArray();
    }

    /// <summary>
    /// Returns null unless the date is today and a last-active time exists. Activity within the
    /// last ten minutes counts as 0; otherwise the elapsed seconds are returned, for example 1500
    /// for activity 25 minutes ago.
    /// </summary>
    private static int? GetSecondsSinceLastActiveTime(DateOnly date,
                                                      DateOnly today,
                                                      DateTime? lastActiveTime)
    {
        // ReSharper disable once InvertIf
        if (lastActiveTime is null || date != today)
        {
            return null;
        }

        var now = Clock.DateTimeUtcNow()
                       .AddMinutes(-10);

        // The clock is read again here, so the elapsed value comes from a second reading rather
        // than from the ten-minute cutoff.
        return lastActiveTime > now
                   ? 0
                   : Convert.ToInt32((Clock.DateTimeUtcNow() - lastActiveTime.Value).TotalSeconds);
    }
}
