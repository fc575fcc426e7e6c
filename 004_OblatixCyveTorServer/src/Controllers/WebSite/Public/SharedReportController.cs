/*
 * Answers hash-addressed requests for a shared report's settings, chart data and time-sheet table.
 * Every action first loads the shared report by its hash. When multitenancy is enabled, it then
 * builds the report owner's user context and keeps a scope for it open until the action returns.
 * The chart action runs one tag report per stored tag combination. The table action streams
 * matching time-sheet activities into a tree builder, rounds the totals, then cuts the tree into
 * per-column groups capped at a requested item count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.SharedReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Activities;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.CyveTorGrammar;
using Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.TimeSheet;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Mvc;
using TagLabels = Oblatix.CyveTor.Shared.Tags.Labels.TagLabels;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Public
{
	[Route("ui-api/sharedReport")]
	public class SharedReportController : Controller
	{
		private readonly SharedReportsDatabase _sharedReportsDatabase;
		private readonly TagReports _tagReports;
		private readonly AnalyticsService _analyticsService;
		private readonly MTGrammarWrapper _queryParser;
		private readonly TimeSheetActivityReader _timeSheetActivityReader;
		private readonly IUserDatabase _userDatabase;
		private readonly ITimelineService _timelineService;
		private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
		private readonly GlobalAppSettings _globalAppSettings;
		private readonly IMultitenancySettings _multitenancySettings;
		private readonly TranslationCache _translationCache;
		/// <summary>
		/// Paired with the context factory below: that factory builds a context for the report
		/// owner, and this one opens a disposable scope for it.
		/// </summary>
		private readonly IUserContextScopeFactory _userContextScopeFactory;
		private readonly UserContextFactory _userContextFactory;

		public SharedReportController(
			SharedReportsDatabase sharedReportsDatabase,
			TagReports tagReports,
			AnalyticsService analyticsService,
			MTGrammarWrapper queryParser,
			TimeSheetActivityReader timeSheetActivityReader,
			IUserDatabase userDatabase,
			ITimelineService timelineService,
			TimelineEnvironmentDatabase timelineEnvironmentDatabase,
			GlobalAppSettings globalAppSettings,
			IMultitenancySettings multitenancySettings,
			TranslationCache translationCache,
			IUserContextScopeFactory userContextScopeFactory,
			UserContextFactory userContextFactory
		)
		{
			_sharedReportsDatabase = sharedReportsDatabase;
			_tagReports = tagReports;
			_analyticsService = analyticsService;
			_queryParser = queryParser;
			_timeSheetActivityReader = timeSheetActivityReader;
			_userDatabase = userDatabase;
			_timelineService = timelineService;
			_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
			_globalAppSettings = globalAppSettings;
			_multitenancySettings = multitenancySettings;
			_userContextScopeFactory = userContextScopeFactory;
			_userContextFactory = userContextFactory;
			_translationCache = translationCache;
		}

		[HttpGet]
		[Route("{hash}/settings")]
		public async Task<IActionResult> GetSettings(string hash, CancellationToken cancellationToken)
		{
			SharedReport? sharedReport = await _sharedReportsDatabase.GetSharedReportByHashAsync(hash, cancellationToken);
			// An unknown hash gives 404 here, while the two report actions answer 403 for the same
			// case.
			if (sharedReport == null)
				return StatusCode(404);
			// The using declaration holds the owner's scope open until the action returns, so the
			// settings snapshot below is taken inside it.
			using var userContextScope = CreateUserContextScope(await CreateUserContextIfMultitenatAsync(sharedReport.OwnerId, cancellationToken));
			var globalSettingsSnapshot = _globalAppSettings.GetSnapshot();
			return new ObjectResult(SharedReportSettings.CreateFromServerSettings(globalSettingsSnapshot));
		}

		[HttpGet]
		[Route("getSharedReport")]
		public async Task<IActionResult> GetSharedReport(DateOnly from, DateOnly to, string groupBy, string hash, CancellationToken cancellationToken)
		{
			SharedReport? sharedReport = await _sharedReportsDatabase.GetSharedReportByHashAsync(hash, cancellationToken);
			if (sharedReport == null)
				return StatusCode(403);
			using var userContextScope = CreateUserContextScope(await CreateUserContextIfMultitenatAsync(sharedReport.OwnerId, cancellationToken));
			// A missing or unrecognised groupBy falls back to totals by tag; Enum.TryParse also
			// accepts numeric strings.
			if (!Enum.TryParse(groupBy, out TagReportTotalBy total))
			{
				total = TagReportTotalBy.Tag;
			}
			Date fromDate = from.ToDate();
			Date toDate = to.ToDate();
			// Under multitenancy the report query is limited to the owner's id; otherwise null is
			// passed and the owner filter is left to CreateReportQueryAsync.
			var ownerOnly = _multitenancySettings.Enabled ? new[] { sharedReport.OwnerId } : null;
			var reportQuery = await _analyticsService.CreateReportQueryAsync(ReportGroupType.API, null, ownerOnly, cancellationToken);
			List<Tuple<string, TagReportResult>> tagReportResultByTagCombination = new();
			// Tag reports run one after another, and each result is paired with its combination in
			// the order the report stores them.
			foreach (var tagCombination in sharedReport.TagCombinations)
			{
				// BillableFilterType is cast straight to TagLabelFilterType, so the stored integer
				// must use that enum's values.
				var tagReportResult = await _tagReports.GetAsync(new GetTagsQuery(
					fromDate, toDate, null, null, tagCombination,
					total, new TagLabelFilter(TagLabels.Billable, (TagLabelFilterType)sharedReport.BillableFilterType), reportQuery), cancellationToken);
				tagReportResultByTagCombination.Add(Tuple.Create(tagCombination, tagReportResult));
			}
			return new ObjectResult(SharedReportViewModel.Create(sharedReport.Name, tagReportResultByTagCombination.ToArray()));
		}

		[HttpGet]
		[Route("getSharedReportTable")]
		public async Task<IActionResult> GetSharedReportTable(DateOnly from, DateOnly to, string groupBy, string hash,
			int maxResultCount, CancellationToken cancellationToken)
		{
			SharedReport? sharedReport = await _sharedReportsDatabase.GetSharedReportByHashAsync(hash, cancellationToken);
			if (sharedReport == null)
				return StatusCode(403);
			using var userContextScope = CreateUserContextScope(await CreateUserContextIfMultitenatAsync(sharedReport.OwnerId, cancellationToken));
			var settingsSnapshot = _globalAppSettings.GetSnapshot();
			var dayStartShift = settingsSnapshot.GetDayStartShift();
			var ownerOnly = _multitenancySettings.Enabled ? new[] { sharedReport.OwnerId } : null;
			var reportQuery = await _analyticsService.CreateReportQueryAsync(ReportGroupType.API, null, ownerOnly, cancellationToken);
			// Only the first tag combination is used, and the report must have at least one or the
			// indexing throws. It is wrapped into a case-insensitive, start-anchored pattern, so
			// "ClientA" becomes #"(?i:^ClientA)".
			QueryToActivityMatcher queryMatcher = new(this._queryParser, "#\"(?i:^" + sharedReport.TagCombinations[0] + ")\"",
				DefaultNodeBehavior.OrOperator);
			// Only the value 1 restricts the table to billable activities; any other value reads
			// all activities.
			bool onlyBillable = sharedReport.BillableFilterType == 1;
			var timeSheetTotalType = GetTimeSheetTotalByFromGroupByParam(groupBy);
			var totalsColumnGenerator = new TotalsColumnGenerator(settingsSnapshot.GetGeneralFirstDayOfWeek(), timeSheetTotalType, false, from, to);
			var translation = await this._translationCache.GetTranslationAsync(false, cancellationToken);
			ColumnOption[] columnOptions = new ColumnOption[]
			{
				ColumnOptions.GetColumn(ColumnType.Tag, translation),
			};
			var timeSheetTreeBuilder = new TimeSheetTreeBuilder(columnOptions, false, true, totalsColumnGenerator, dayStartShift);
			await this.AddActivitesToTimesheetTreeBuilderAsync(reportQuery, from, to, onlyBillable, queryMatcher, timeSheetTreeBuilder, dayStartShift, cancellationToken);
			var timeSheetRounding = new TimeSheetRounding(false, 0, RoundingOption.Nearest, false);
			// Rounded totals must be computed here, because GetSharedReportTableGroups reads
			// RoundedPartialTotals from the tree nodes.
			timeSheetTreeBuilder.UpdateRoundedTotals(timeSheetRounding);
			List<TagNode>? treeList = timeSheetTreeBuilder.GetTreeList(scrollToToday: true, false, translation);
			// An empty tree yields a null body rather than an empty group list.
			if (treeList == null || !treeList.Any())
				return new ObjectResult(null);
			SharedReportTableGroupViewModel[]? groups = GetSharedReportTableGroups(totalsColumnGenerator, treeList, maxResultCount, dayStartShift);
			return new ObjectResult(new SharedReportTableViewModel { Groups = groups });
		}

		/// <summary>
		/// For each timeline in the report query, loads its user, timeline and environment. It
		/// reads activities from the shifted start of fromDate to the shifted end of toDate, and
		/// adds to the builder only those the query matcher accepts.
		/// </summary>
		private async Task AddActivitesToTimesheetTreeBuilderAsync(CommonReportQuery reportQuery, DateOnly fromDate, DateOnly toDate, bool onlyBillable,
			QueryToActivityMatcher queryMatcher, TimeSheetTreeBuilder timeSheetTreeBuilder, DayStartShift shiftDayStart, CancellationToken cancellationToken)
		{
			foreach (var timelineUnit in reportQuery.Timelines)
			{
				// Single() throws unless the lookup returns exactly one user for the timeline
				// owner.
				var serverUser = (await _userDatabase.GetUsersAsync(cancellationToken, timelineUnit.Owner.UserId)).Single();
				var timeline = await _timelineService.GetTimelineAsync(timelineUnit.TimelineKey, cancellationToken);
				var environment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken);
				// The enumeration is given CancellationToken.None, so the request token only
				// cancels the lookups above.
				await _timeSheetActivityReader.EnumerateActivitiesAsync(serverUser,
					timeline, environment,
					fromDate.StartDateTime(shiftDayStart), toDate.EndDateTime(shiftDayStart),
					onlyBillable, shiftDayStart,
					(TimeSheetActivity x) =>
					{
						if (queryMatcher.IsSatisfiedBy(x))
							timeSheetTreeBuilder.AddActivity(x);
					}, CancellationToken.None);
			}
		}

		/// <summary>
		/// Walks the totals columns in order; columnIndex stays aligned with each node's
		/// RoundedPartialTotals so a column's value is read at the same position. Groups are added
		/// until the running item count reaches maxResultCount.
		/// </summary>
		private SharedReportTableGroupViewModel[] GetSharedReportTableGroups(TotalsColumnGenerator totalsColumnGenerator, List<TagNode> tagNodes, int maxResultCount, DayStartShift shiftDayStart)
		{
			int itemCount = 0;
			int columnIndex = 0;
			List<SharedReportTableGroupViewModel> list = new List<SharedReportTableGroupViewModel>();
			foreach (var col in totalsColumnGenerator.Columns)
			{
				// Totals nodes and nodes with nothing booked in this column are skipped.
				var items = tagNodes
					.Where(node => !node.IsTotalsNode && node.RoundedPartialTotals[columnIndex] > 0)
					.Select(node =>
					{
						// Comments are taken from this column's day start up to the next column's
						// day start. A MinValue date leaves the start open, and the last column
						// leaves the end open.
						var notesEnumerable = node.GetDistinctCommentsInRange(col.Date == DateOnly.MinValue ? null : col.Date.RealDayStartTime(shiftDayStart),
							totalsColumnGenerator.Columns.Count > columnIndex + 1 ? totalsColumnGenerator.Columns[columnIndex + 1].Date.RealDayStartTime(shiftDayStart) : null);
						// Seconds convert to hours, so a partial total of 5400 becomes 1.5.
						return new SharedReportTableGroupItemViewModel(TagNode.GetDisplayName(node), notesEnumerable.CombineNotes(";"), TimeSpan.FromSeconds(node.RoundedPartialTotals[columnIndex]).TotalHours);
					})
					.OrderByDescending(item => item.TotalHours)
					.ToArray();

				// The index still advances on an empty column so it stays matched to the next
				// column.
				if (items.Length == 0)
				{
					columnIndex++;
					continue;
				}

				// The total is summed before any truncation below, so a cut-off group's total can
				// include hours from items it no longer lists.
				var total = items.Sum(item => item.TotalHours);
				// With maxResultCount 10, seven items already added and five here, only three are
				// taken, the group is left expanded and the walk stops. Reaching exactly the cap
				// also stops. With a cap of 0, the first non-empty column is still added, with no
				// items.
				if (itemCount + items.Length >= maxResultCount)
				{
					items = items.Take(maxResultCount - itemCount).ToArray();
					list.Add(new SharedReportTableGroupViewModel(col.Date.ToDateTime(), items, total, isCollapsed: false));
					break;
				}

				itemCount += items.Length;
				// Groups added before the cap is reached are marked collapsed.
				list.Add(new SharedReportTableGroupViewModel(col.Date.ToDateTime(), items, total, isCollapsed: true));
				columnIndex++;
			}
			return list.ToArray();
		}

		/// <summary>
		/// Uses the same fallback to Tag as GetSharedReport, then maps the report grouping onto the
		/// time-sheet total type.
		/// </summary>
		private TotalType GetTimeSheetTotalByFromGroupByParam(string groupBy)
		{
			if (!Enum.TryParse(groupBy, out TagReportTotalBy totalBy))
			{
				totalBy = TagReportTotalBy.Tag;
			}
			return totalBy switch
			{
				TagReportTotalBy.Project => TotalType.Project,
				TagReportTotalBy.Tag => TotalType.Tag,
				TagReportTotalBy.Component => TotalType.Component,
				TagReportTotalBy.Client => TotalType.Client,
				TagReportTotalBy.User => TotalType.User,
				_ => TotalType.Tag
			};
		}

		/// <summary>
		/// Returns null when multitenancy is off. Otherwise it loads the owner and builds a context
		/// for them, and it throws when the owner id is null or matches no user.
		/// </summary>
		async Task<UserContext?> CreateUserContextIfMultitenatAsync(string? userId, CancellationToken cancellationToken = default)
		{
			if (_multitenancySettings.Enabled)
			{
				if (userId == null)
				{
					throw new InvalidOperationException("Shared report owner is null.");
				}
				// int.Parse throws a FormatException when the stored owner id is not numeric.
				var user = (await _userDatabase.GetUsersAsync(cancellationToken, int.Parse(userId)))
					.SingleOrDefault();
				if (user == null)
				{
					throw new InvalidOperationException($"User {userId} not found.");
				}
				return await _userContextFactory.CreateAsync(user, cancellationToken);
			}

			return null;
		}

		/// <summary>
		/// Returning Disposable.Empty for a null context lets callers use the same using
		/// declaration whether or not multitenancy applies.
		/// </summary>
		IDisposable CreateUserContextScope(UserContext? userContext)
		{
			if (userContext != null)
				return _userContextScopeFactory.Create(userContext);

			return Disposable.Empty;
		}
	}
}
