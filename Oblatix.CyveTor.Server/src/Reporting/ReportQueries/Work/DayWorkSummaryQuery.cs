/*
 * Describes a grouped day work summary request and turns it into an activity timeline query.
 * Factory methods fix the grouping to per user or per user environment. Extension methods replace
 * the optional timeline filter, and the conversion joins that filter with the schema filter taken
 * from the active-time settings. Each Filter method makes a `with` copy that sets Filter, so when
 * two are chained only the last one holds.
 */
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;

public record DayWorkSummaryQuery<TGroup>(
    DateOnly                           From,
    DateOnly                           To,
    bool                               IncludeTaggedTimes,
    Func<Timeline, bool>?              Filter,
    WorkTimelineGrouping<TGroup>       Grouping,
    TimeOnlyHoursInterval              HoursOfDay);

public static class DayWorkSummaryQuery
{
    /// <summary>
    /// hoursOfDay defaults to null and goes into the record unchanged; tagged times stay out unless
    /// includeTaggedTimes is true.
    /// </summary>
    public static DayWorkSummaryQuery<int> GroupByUser(DateOnly from, DateOnly to, TimeOnlyHoursInterval hoursOfDay = null, bool includeTaggedTimes = false)
        => new(from, to, includeTaggedTimes, null, WorkTimelineGrouping.ByUser, hoursOfDay);

    public static DayWorkSummaryQuery<UserEnvironment> GroupByUserEnvironment(DateOnly from, DateOnly to, TimeOnlyHoursInterval hoursOfDay = null, bool includeTaggedTimes = false)
        => new(from, to, includeTaggedTimes, null, WorkTimelineGrouping.ByUserEnvironment, hoursOfDay);
}

public record UserEnvironment(int UserId, string EnvironmentId);

public static class DayWorkSummaryQueryExtensions
{
    public static DayWorkSummaryQuery<TGroup> FilterForUser<TGroup>(this DayWorkSummaryQuery<TGroup> query, int UserId)
        => query with
        {
            Filter = t => t.OwnerId == UserId
        };

    public static DayWorkSummaryQuery<TGroup> FilterForTeam<TGroup>(this DayWorkSummaryQuery<TGroup> query, Team team)
        => query with
        {
            Filter = t => team.Includes(t.OwnerId, t.EnvironmentId)
        };

    public static DayWorkSummaryQuery<TGroup> FilterForUserEnvironment<TGroup>(this DayWorkSummaryQuery<TGroup> query, UserEnvironment userEnvironment)
        => query with
        {
            Filter = t => t.OwnerId == userEnvironment.UserId && t.EnvironmentId == userEnvironment.EnvironmentId
        };

    public static ActivityTimeTimelineQuery ToGetActivityTimeTimelinesQuery<TGroup>(this DayWorkSummaryQuery<TGroup> query, ServerActiveTimeSettings activeTimeSettings)
    {
        var timelineSchemaFilter = activeTimeSettings.Source.GetTimelineSchemaFilter(query.IncludeTaggedTimes);

        // A timeline passes only when its schema type name passes the schema filter and, if a
        // Filter is set, that filter too. A null Filter lets through every timeline the schema
        // filter allows.
        return new(query.From, query.To, timeline => timelineSchemaFilter(timeline.Schema.Type.Name) && (query.Filter?.Invoke(timeline) ?? true));
    }
}
