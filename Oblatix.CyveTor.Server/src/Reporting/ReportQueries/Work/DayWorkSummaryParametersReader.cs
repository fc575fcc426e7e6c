/*
 * Gathers the inputs for the day work summary step. It reads one snapshot of the active-time
 * settings, turns the query into a timeline query and loads the matching activity timelines. It
 * then loads work settings for the owners of those timelines over the same date range and collects
 * the ids of archived users. Both the timeline query and the result use that one settings
 * snapshot. Timelines must be read before work settings, because the owner ids come from them.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;

public class DayWorkSummaryParametersReader(
    ActivityTimeTimelineReader activityTimeTimelineReader,
    WorkSettingsParametersReader workSettingsParametersReader,
    IUserDatabase userDatabase,
    GlobalAppSettings appSettings)
{
    public async Task<DayWorkSummaryCreateGroupedParameters<TGroup>> GetGroupedAsync<TGroup>(DayWorkSummaryQuery<TGroup> query, CancellationToken cancellationToken = default)
    {
        var activeTimeSettings = appSettings.GetSnapshot().GetWorkTimeActiveTime();
        var timelinesQuery     = query.ToGetActivityTimeTimelinesQuery(activeTimeSettings);

        var activityTimeTimelines = await activityTimeTimelineReader.GetAsync(timelinesQuery, cancellationToken).ConfigureAwait(false);

        // Owner ids are made distinct so each user's settings are asked for once; when no timeline
        // matches, the list is empty.
        var workSettingsQuery = new WorkSettingsParametersQuery(
        [
            ..activityTimeTimelines.Select((ActivityTimeTimeline t) => t.OwnerId).Distinct()
        ], query.From, query.To);


        var workSettings = await workSettingsParametersReader.GetByUserAsync(workSettingsQuery, cancellationToken).ConfigureAwait(false);

        // Archived users keep their timelines; the summary step expects no work of them after their
        // last activity.
        var archivedUsers = (await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
                          .Where((ServerUser u) => u.ActiveStatus == ServerUserStatus.Archived)
                          .Select((ServerUser u) => u.UserId)
                          .ToHashSet();

        return new DayWorkSummaryCreateGroupedParameters<TGroup>(
            workSettings,
            activityTimeTimelines,
            activeTimeSettings,
            archivedUsers,
            query.From,
            query.To,
            query.Grouping,
            query.HoursOfDay);
    }
}
