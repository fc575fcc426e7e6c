/*
 * Serves the tag analytics endpoint of the web UI. GetTags fills in defaults for its query
 * parameters, builds a tag-combination report query for the chosen team and users, runs it through
 * TagReports and shapes the result with TagReportViewModel. When the current user has a server tag
 * timeline, the view model's row colors are then replaced. SetColorsFromServerTagTimelineAsync
 * loads the group lists and groups published under that timeline, and GetColor picks each row's
 * color from them, keeping the generated color when nothing matches.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.Timelines;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Tags;

[Route("ui-api/analytics/tags")]
public class TagsController : Controller
{
    private readonly AnalyticsService _analyticsService;
    private readonly IActivityReportDatabase _activityReportDatabase;
    private readonly IClientContextAccessor _clientContextAccessor;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly TagReports _tagReports;
    private readonly IUserAccessor _userAccessor;


    public TagsController(TagReports tagReports, AnalyticsService analyticsService,
        ServerTagTimelineService serverTagTimelineService, IUserAccessor userAccessor,
        IActivityReportDatabase activityReportDatabase,
        IClientContextAccessor clientContextAccessor)
    {
        _tagReports = tagReports;
        _analyticsService = analyticsService;
        _serverTagTimelineService = serverTagTimelineService;
        _userAccessor = userAccessor;
        _activityReportDatabase = activityReportDatabase;
        _clientContextAccessor = clientContextAccessor;
    }

    /// <summary>
    /// Needs an authenticated user, because the color step reads the user's id.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("getTags")]
    public async Task<TagReportViewModel> GetTags(DateOnly? from, DateOnly? to, int? teamId, string[] userIds,
        string groupBy,
        string startTags, string daysOfWeek, string hoursOfDay, int billableFilter, CancellationToken cancellationToken)
    {
        // An unrecognized or missing groupBy falls back to totals by activity duration in hours.
        if (!Enum.TryParse(groupBy, out TagReportTotalBy tagReportTotalBy))
        {
            tagReportTotalBy = TagReportTotalBy.ActivityDurationInHours;
        }

        // A missing bound defaults to the current date from the client context, so omitting both
        // reports today only.
        var fromDate = from == null ? _clientContextAccessor.Context.Time.DateTime.ToDate() : from.Value.ToDate();
        var toDate = to == null ? _clientContextAccessor.Context.Time.DateTime.ToDate() : to.Value.ToDate();
        // Normalizes the start tags so they match the report's tag keys. For example, " dev ,api"
        // becomes "dev, api". Null becomes an empty string.
        startTags = startTags == null
            ? ""
            : string.Join(", ", startTags.Split(',').Select(a => a.Trim()));

        var baseQuery =
            await _analyticsService.CreateReportQueryAsync(ReportGroupType.TagCombination, teamId, userIds,
                cancellationToken);

        var reportResult = await _tagReports.GetAsync(new GetTagsQuery(
                fromDate,
                toDate,
                AnalyticsService.ParseDaysOfWeek(daysOfWeek),
                AnalyticsService.ParseHoursOfDay(hoursOfDay),
                startTags,
                tagReportTotalBy,
                new TagLabelFilter(TagLabels.Billable, (TagLabelFilterType)billableFilter),
                baseQuery),
            cancellationToken);

        // The normalized start tags are passed here as well, so the view model splits combinations
        // the same way the query did.
        var result = TagReportViewModel.CreateFromResult(reportResult, startTags);

        var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(_userAccessor.User.UserId, cancellationToken);

        // Without a server tag timeline, the generated colors from the view model are returned
        // unchanged.
        if (serverTagTimeline == null)
        {
            return result;
        }
        
        await SetColorsFromServerTagTimelineAsync(serverTagTimeline.PublishKey, reportResult, result, cancellationToken);

        return result;
    }

    private async Task SetColorsFromServerTagTimelineAsync(string serverTagTimelinePublishKey, TagReportResult reportResult, TagReportViewModel reportViewModel, CancellationToken cancellationToken)
    {
        // Group lists are requested once per distinct row key, ignoring case, and indexed the same
        // way so GetColor can look them up by key.
        var groupLists = (await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(
                serverTagTimelinePublishKey,
                reportResult.Rows.Select(a => a.Key).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), cancellationToken))
            .ToDictionary(a => a.Key, StringComparer.OrdinalIgnoreCase);
        // Only the groups referenced by the loaded lists are fetched.
        var groups = await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(
            serverTagTimelinePublishKey,
            groupLists.Values.SelectMany(a => a.GroupIds).Distinct().ToArray(), cancellationToken);
        var groupsById = groups.ToDictionary(a => a.GroupId);
        // Both indexes expect unique ids and keys, since ToDictionary throws on a repeat.
        var groupsByKey = groups.ToDictionary(a => a.Key, StringComparer.OrdinalIgnoreCase);

        reportViewModel.Rows.Each(a =>
        {
            a.Color = GetColor(a, groupLists, groupsByKey,
                groupsById);
        });
    }

    
    /// <summary>
    /// Checks sources in order of priority: the group list of a leaf row, then a group whose key
    /// equals the row name, then the color already on the row.
    /// </summary>
    private string GetColor(TagReportViewModelRow a, Dictionary<string, ReportGroupList> groupLists,
        Dictionary<string, ReportGroup> groupsByKey, Dictionary<int, ReportGroup> groupsById)
    {
        // Only a bracketed start-tag row has a LastKey. It finds a list only when some report
        // row's key equals the start tags.
        if (a.IsLast && groupLists.TryGetValue(a.LastKey, out var groupList))
        {
            // Each group id in the list must be among the loaded groups, or the dictionary lookup
            // throws.
            return "#" + TagUtil.GetColor(groupList.Color, groupList.GroupIds.Select(f => groupsById[f]).ToArray(), n => n.Color, p => p.SkipColor);
        }

        // use default group color if present
        if (groupsByKey.TryGetValue(a.Name, out var group))
        {
            return "#" + group.Color;
        }

        // use random color
        return a.Color;
    }
}
