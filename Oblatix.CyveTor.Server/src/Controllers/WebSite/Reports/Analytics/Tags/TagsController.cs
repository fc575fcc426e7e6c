/*
 * Serves the tag analytics endpoint. GetTags builds a tag report query from the request, runs it
 * and turns the result into a TagReportViewModel. If the current user has a server tag timeline,
 * it then replaces the random row colors with colors stored for that timeline. Colors are looked
 * up through group lists keyed by report key and groups keyed by id and by tag name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Tags;

[Route("ui-api/analytics/tags")]
public class TagsController : Controller
{
	private readonly TagReports _tagReports;
	private readonly AnalyticsService _analyticsService;
	private readonly ServerTagTimelineService _serverTagTimelineService;
	private readonly IUserAccessor _userAccessor;
	private readonly IActivityReportDatabase _activityReportDatabase;
	private readonly IClientContextAccessor _clientContextAccessor;


	/// <summary>
	/// All dependencies arrive through constructor injection and are kept unchanged for the
	/// controller's lifetime.
	/// </summary>
	public TagsController(TagReports tagReports, AnalyticsService analyticsService, ServerTagTimelineService serverTagTimelineService, IUserAccessor userAccessor, IActivityReportDatabase activityReportDatabase, IClientContextAccessor clientContextAccessor)
	{
		_tagReports = tagReports;
		_analyticsService = analyticsService;
		_serverTagTimelineService = serverTagTimelineService;
		_userAccessor = userAccessor;
		_activityReportDatabase = activityReportDatabase;
		_clientContextAccessor = clientContextAccessor;
	}


	[Authorize]
	[HttpGet("getTags")]
	public async Task<TagReportViewModel> GetTags(
		DateOnly? from,
		DateOnly? to,
		int? teamId,
		string[] userIds,
		string groupBy,
		string startTags,
		string daysOfWeek,
		string hoursOfDay,
		int billableFilter,
		CancellationToken cancellationToken)
	{
		// An unknown or missing groupBy falls back to grouping by tag combination.
		if (!Enum.TryParse<TagReportTotalBy>(groupBy, out var tagReportTotalBy))
			tagReportTotalBy = TagReportTotalBy.TagCombination;

		// A missing date defaults to the client's current date, so with neither date given the
		// report covers one day.
		var fromDate = from?.ToDate() ?? _clientContextAccessor.Context.Time.DateTime.ToDate();
		var toDate = to?.ToDate() ?? _clientContextAccessor.Context.Time.DateTime.ToDate();

		// Normalizes the separators so that "a,b , c" becomes "a, b, c". The same string drives
		// both the query and the "[...]" names and LastKey values built by the view model.
		startTags = startTags == null ? "" : string.Join(", ", startTags.Split(',').Select(s => s.Trim()));

		var commonFilters = await _analyticsService.CreateReportQueryAsync(
			ReportGroupType.Tags,
			teamId,
			userIds,
			cancellationToken,
			false);

		// billableFilter is cast straight to TagLabelFilterType and used to filter on the billable
		// label.
		var reportResult = await _tagReports.GetAsync(
			new GetTagsQuery(
				fromDate,
				toDate,
				AnalyticsService.ParseDaysOfWeek(daysOfWeek),
				AnalyticsService.ParseHoursOfDay(hoursOfDay),
				startTags,
				tagReportTotalBy,
				new TagLabelFilter(TagLabels.Billable, (TagLabelFilterType)billableFilter),
				commonFilters),
			cancellationToken);

		var result = TagReportViewModel.CreateFromResult(reportResult, startTags);

		// Without a server tag timeline, the random colors from the view model are kept.
		var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(_userAccessor.User.UserId, cancellationToken);
		if (serverTagTimeline == null)
			return result;

		await SetColorsFromServerTagTimelineAsync(serverTagTimeline.PublishKey, reportResult, result,
			cancellationToken);

		return result;
	}

	async Task SetColorsFromServerTagTimelineAsync(string serverTagTimelinePublishKey, TagReportResult reportResult, TagReportViewModel reportViewModel, CancellationToken cancellationToken)
	{
		// Fetches group lists for each distinct report key, ignoring case. It then fetches every
		// group those lists refer to, deduplicated by id.
		var groupLists =
			(await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(serverTagTimelinePublishKey,
				reportResult.Rows.Select(r => r.Key).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
				cancellationToken))
			.ToDictionary(gl => gl.Key, StringComparer.OrdinalIgnoreCase);

		var groups =
			await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(serverTagTimelinePublishKey,
				groupLists.Values.SelectMany(g => g.GroupIds).Distinct().ToArray(),
				cancellationToken);

		var groupsById = groups.ToDictionary(g => g.GroupId);

		// ToDictionary throws if two groups share a key differing only in case, and likewise for
		// duplicate ids above.
		var groupsByKey = groups.ToDictionary(g => g.Key, StringComparer.OrdinalIgnoreCase);

		reportViewModel.Rows.Each(r => r.Color = GetColor(r, groupLists, groupsByKey, groupsById));
	}

	/// <summary>
	/// Picks a color in priority order. A last row whose start tags have a group list gets a color
	/// combined from the list and its groups. Otherwise a group whose key matches the row name
	/// supplies its color, and failing both the row keeps its random color.
	/// </summary>
	string GetColor(TagReportViewModelRow row, Dictionary<string, ReportGroupList> groupLists, Dictionary<string, ReportGroup> groupsByKey, Dictionary<int, ReportGroup> groupsById)
	{
		// Every id in the group list must be among the fetched groups, or the indexer throws.
		if (row.IsLast && groupLists.TryGetValue(row.LastKey, out var groupList))
			return "#" + TagUtil.GetColor(groupList.Color,
				groupList.GroupIds.Select(gid => groupsById[gid]).ToArray(),
				g => g.Color,
				g => g.SkipColor
			);

		if (groupsByKey.TryGetValue(row.Name, out var group))
			return "#" + group.Color;

		return row.Color;
	}
}
