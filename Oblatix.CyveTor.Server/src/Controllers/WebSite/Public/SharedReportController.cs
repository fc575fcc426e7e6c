/*
 * Serves shared reports to callers who supply only the report's hash. Each endpoint first looks
 * the report up by hash. When multitenancy is enabled, it builds a user context for the report's
 * owner and does its work inside a scope for that context, so queries and settings are read as the
 * owner. GetSharedReport returns tag-report totals for each stored tag combination.
 * GetSharedReportTable builds a timesheet tree for the first tag combination, then splits it into
 * per-period groups capped at maxResultCount. An unknown hash yields 404 for settings and 403 for
 * report data.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.SharedReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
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
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Public;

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
	/// These two factories are used only by the helpers at the end: one creates the owner's
	/// context, the other activates it for the duration of a using block.
	/// </summary>
	private readonly IUserContextScopeFactory _userContextScopeFactory;
	private readonly UserContextFactory _userContextFactory;

	public SharedReportController(SharedReportsDatabase sharedReportsDatabase, TagReports tagReports, AnalyticsService analyticsService, MTGrammarWrapper queryParser, TimeSheetActivityReader timeSheetActivityReader, IUserDatabase userDatabase, ITimelineService timelineService, TimelineEnvironmentDatabase timelineEnvironmentDatabase, GlobalAppSettings globalAppSettings, IMultitenancySettings multitenancySettings, TranslationCache translationCache, IUserContextScopeFactory userContextScopeFactory, UserContextFactory userContextFactory)
	{
		this._sharedReportsDatabase = sharedReportsDatabase;
		this._tagReports = tagReports;
		this._analyticsService = analyticsService;
		this._queryParser = queryParser;
		this._timeSheetActivityReader = timeSheetActivityReader;
		this._userDatabase = userDatabase;
		this._timelineService = timelineService;
		this._timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		this._globalAppSettings = globalAppSettings;
		this._multitenancySettings = multitenancySettings;
		this._userContextScopeFactory = userContextScopeFactory;
		this._userContextFactory = userContextFactory;
		this._translationCache = translationCache;
	}

	/// <summary>
	/// Returns a settings view derived from the global app settings snapshot, taken while the
	/// owner's scope is active; an unknown hash gives 404.
	/// </summary>
	[HttpGet("{hash}/settings")]
	public async Task<IActionResult> GetSettings(string hash, CancellationToken cancellationToken)
	{
		SharedReport sharedReportOrNull = await this._sharedReportsDatabase.GetSharedReportByHashAsync(hash, cancellationToken);
		if (sharedReportOrNull == null)
			return (IActionResult)new StatusCodeResult(404);
		using (this.CreateUserContextScope(await this.CreateUserContextIfMultitenatAsync(sharedReportOrNull.OwnerId, cancellationToken)))
			return (IActionResult)new ObjectResult((object)SharedReportSettings.CreateFromServerSettings(this._globalAppSettings.GetSnapshot()));
	}

	[HttpGet("getSharedReport")]
	public async Task<IActionResult> GetSharedReport(DateOnly from, DateOnly to, string groupBy, string hash, CancellationToken cancellationToken)
	{
		SharedReport report = await this._sharedReportsDatabase.GetSharedReportByHashAsync(hash, cancellationToken);
		if (report == null)
			return (IActionResult)new StatusCodeResult(403);
		string[] serverIds;
		Date fromDate;
		Date toDate;
		SharedReportViewModel viewModel;
		using (this.CreateUserContextScope(await this.CreateUserContextIfMultitenatAsync(report.OwnerId, cancellationToken)))
		{
			TagReportTotalBy tagReportTotalBy;
			// A missing or unparsable groupBy falls back to Day. Enum.TryParse is case-sensitive
			// here, so "week" becomes Day, and it also accepts numeric strings.
			if (!Enum.TryParse<TagReportTotalBy>(groupBy, out tagReportTotalBy))
				tagReportTotalBy = TagReportTotalBy.Day;
			fromDate = from.ToDate();
			toDate = to.ToDate();
			// In multitenant mode the report query is limited to the owner's id; otherwise null is
			// passed and CreateReportQueryAsync decides the scope.
			serverIds = this._multitenancySettings.Enabled ? new string[1]
			{
				report.OwnerId
			} : null;
			// The report query is built once and reused for every tag combination in the loop
			// below.
			CommonReportQuery commonReportQuery = await this._analyticsService.CreateReportQueryAsync(ReportGroupType.Tags, default(int?), serverIds, cancellationToken, true);
			List<Tuple<string, TagReportResult>> tagReportResultByTagCombination = new List<Tuple<string, TagReportResult>>();
			// Produces one tag report per stored combination, in stored order, each paired with
			// its combination string. An empty TagCombinations gives an empty array.
			foreach (string tagCombination in report.TagCombinations)
			{
				// The stored BillableFilterType integer is cast straight to TagLabelFilterType and
				// applied to the Billable label.
				TagReportResult tagReportResult = await this._tagReports.GetAsync(new GetTagsQuery(fromDate, toDate, null, null, tagCombination, tagReportTotalBy, new TagLabelFilter(TagLabels.Billable, (TagLabelFilterType)report.BillableFilterType), commonReportQuery), cancellationToken);
				tagReportResultByTagCombination.Add(Tuple.Create<string, TagReportResult>(tagCombination, tagReportResult));
			}
			viewModel = SharedReportViewModel.Create(report.Name, tagReportResultByTagCombination.ToArray());
		}
		return (IActionResult)new ObjectResult((object)viewModel);
	}

	/// <summary>
	/// Returns the first tag combination's activities as per-period groups of rows. It returns 403
	/// for an unknown hash and a null body when nothing matches.
	/// </summary>
	[HttpGet("getSharedReportTable")]
	public async Task<IActionResult> GetSharedReportTable(DateOnly from, DateOnly to, string groupBy, string hash, int maxResultCount, CancellationToken cancellationToken)
	{
		SharedReport report = await this._sharedReportsDatabase.GetSharedReportByHashAsync(hash, cancellationToken);
		if (report == null)
			return (IActionResult)new StatusCodeResult(403);
		SharedReportTableGroupViewModel[] groups;
		using (this.CreateUserContextScope(await this.CreateUserContextIfMultitenatAsync(report.OwnerId, cancellationToken)))
		{
			IGlobalAppSettingsSnapshot settingsSnapshot = this._globalAppSettings.GetSnapshot();
			Oblatix.CyveTor.Shared.Time.DayStartShift dayStartShift = settingsSnapshot.GetDayStartShift();
			string[] serverIds;
			CommonReportQuery query;
			QueryToActivityMatcher queryMatcher;
			TimeSheetTreeBuilder timeSheetTreeBuilder;
			if (!this._multitenancySettings.Enabled)
				serverIds = null;
			else
				serverIds = new string[1] { report.OwnerId };
			query = await this._analyticsService.CreateReportQueryAsync(ReportGroupType.Tags, default(int?), serverIds, cancellationToken, true);
			// Only TagCombinations[0] is used, so an empty list throws here. It is placed in a
			// (?i:^...) pattern inside a tag query: for example "Client" becomes #"(?i:^Client)".
			// Nodes not matched are excluded by default.
			queryMatcher = new QueryToActivityMatcher(this._queryParser, $"#\"(?i:^{report.TagCombinations[0]})\"", DefaultNodeBehavior.Exclude);
			// Only the stored value 1 restricts reading to billable activities; any other value
			// reads all activities.
			bool onlyBillable = report.BillableFilterType == 1;
			// The generator yields one totals column per period between from and to, grouped by
			// groupBy with Day as the fallback. Its columns drive the grouping in
			// GetSharedReportTableGroups.
			TotalsColumnGenerator totalsColumnGenerator = new(settingsSnapshot.GetGeneralFirstDayOfWeek(), GetTimeSheetTotalByFromGroupByParam(groupBy), false, from, to);
			Translation translation = await this._translationCache.GetTranslationAsync(false, cancellationToken);
			ColumnOption[] columns = new ColumnOption[1] { ColumnOptions.GetColumn(ColumnType.Activity, (ITranslation)translation) };
			// The tree has a single Activity column, and totals use the day-start shift, so a
			// day's boundary follows the configured shift.
			timeSheetTreeBuilder = new TimeSheetTreeBuilder((IEnumerable<IColumnOption>)columns, false, true, (IColumnGenerator)totalsColumnGenerator, dayStartShift);
			await this.AddActivitesToTimesheetTreeBuilderAsync(query, from, to, onlyBillable, queryMatcher, timeSheetTreeBuilder, dayStartShift, cancellationToken);
			// Rounded totals must be computed before the tree is read, because
			// GetSharedReportTableGroups works from RoundedPartialTotals.
			timeSheetTreeBuilder.UpdateRoundedTotals(new TimeSheetRounding(false, 0, default(RoundingOption), false));
			List<TagNode> treeList = timeSheetTreeBuilder.GetTreeList(true, false, (ITranslation)translation);
			// An empty tree produces a null body rather than a view model with no groups.
			if (treeList == null || !((IReadOnlyCollection<TagNode>)treeList).Any<TagNode>())
				return (IActionResult)new ObjectResult(null);
			groups = this.GetSharedReportTableGroups(totalsColumnGenerator, treeList, maxResultCount, dayStartShift);
		}
		return (IActionResult)new ObjectResult((object)new SharedReportTableViewModel()
		{
			Groups = groups
		});
	}

	/// <summary>
	/// For each timeline in the query, this loads the owner, the timeline and its environment, then
	/// streams the timeline's activities. Only activities the matcher accepts are added to the
	/// builder. Single throws unless exactly one user is returned for the owner id.
	/// </summary>
	private async Task AddActivitesToTimesheetTreeBuilderAsync(
		CommonReportQuery reportQuery,
		DateOnly fromDate,
		DateOnly toDate,
		bool onlyBillable,
		QueryToActivityMatcher queryMatcher,
		TimeSheetTreeBuilder timeSheetTreeBuilder,
		Oblatix.CyveTor.Shared.Time.DayStartShift shiftDayStart,
		CancellationToken cancellationToken)
	{
		foreach (CommonReportTimeline commonTimeline in reportQuery.Timelines)
		{
			ServerUser[] owners = await this._userDatabase.GetUsersAsync(cancellationToken, commonTimeline.Owner.UserId);
			ServerUser user = ((IEnumerable<ServerUser>)owners).Single<ServerUser>();
			Timeline timeline = await this._timelineService.GetTimelineAsync(commonTimeline.TimelineKey, cancellationToken);
			TimelineEnvironment timelineEnvironment = await this._timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken);
			// The range runs from the shifted start of fromDate to the shifted end of toDate. The
			// enumeration itself is given CancellationToken.None, so only the preceding lookups
			// observe cancellation.
			await this._timeSheetActivityReader.EnumerateActivitiesAsync(user, timeline, timelineEnvironment, fromDate.StartDateTime((TimeSpan)shiftDayStart), toDate.EndDateTime((TimeSpan)shiftDayStart), onlyBillable, shiftDayStart, activity =>
			{
				if (!queryMatcher.IsSatisfiedBy((IParsableActivity)activity))
					return;
				timeSheetTreeBuilder.AddActivity(activity);
			}, CancellationToken.None);
		}
	}

	/// <summary>
	/// Walks the totals columns in order. For each column it keeps non-total nodes whose partial
	/// total in that column is positive, sorted by hours, largest first. Columns with no such nodes
	/// are skipped, and the row count across all groups is capped at maxResultCount. Example with
	/// maxResultCount 5: a first column with 3 rows adds a group with the flag true and makes
	/// resultCount 3. A second column with 4 rows gives 3 + 4 &gt;= 5, so 2 rows are kept, the
	/// group is flagged false, and the loop stops.
	/// </summary>
	private SharedReportTableGroupViewModel[] GetSharedReportTableGroups(
		TotalsColumnGenerator totalsColumnGenerator,
		List<TagNode> nodes,
		int maxResultCount,
		Oblatix.CyveTor.Shared.Time.DayStartShift shiftDayStart)
	{
		int resultCount = 0;
		int columnIndex = 0;
		List<SharedReportTableGroupViewModel> groupList = new List<SharedReportTableGroupViewModel>();
		// columnIndex must advance in step with the columns, which is why both the empty and the
		// non-empty branch increment it. The lambdas below read it when ToArray runs, before it
		// changes.
		foreach (TotalsColumn totalsColumn in totalsColumnGenerator.Columns)
		{
			SharedReportTableGroupItemViewModel[] items = nodes.Where<TagNode>((Func<TagNode, bool>)(n => !n.IsTotalsNode && n.RoundedPartialTotals[columnIndex] > 0)).Select<TagNode, SharedReportTableGroupItemViewModel>((Func<TagNode, SharedReportTableGroupItemViewModel>)(n =>
			{
				// The comment range runs from this column's start to the next column's start. A
				// column dated DateOnly.MinValue leaves the start open, and the last column leaves
				// the end open.
				DateTime? columnStart = totalsColumn.Date == DateOnly.MinValue ? new DateTime?() : new DateTime?((DateTime)totalsColumn.Date.RealDayStartTime(shiftDayStart));
				DateTime? nextColumnStart = totalsColumnGenerator.Columns.Count <= columnIndex + 1 ? new DateTime?() : new DateTime?((DateTime)totalsColumnGenerator.Columns[columnIndex + 1].Date.RealDayStartTime(shiftDayStart));
				IEnumerable<string> distinctCommentsInRange = n.GetDistinctCommentsInRange(columnStart, nextColumnStart);
				// Partial totals are seconds, converted to hours: 5400 seconds gives 1.5.
				return new SharedReportTableGroupItemViewModel(TagNode.GetDisplayName(n, null), NotesUtil.CombineNotes(distinctCommentsInRange, ";", true), TimeSpan.FromSeconds((double)n.RoundedPartialTotals[columnIndex]).TotalHours);
			})).OrderByDescending<SharedReportTableGroupItemViewModel, double>((Func<SharedReportTableGroupItemViewModel, double>)(x => x.TotalHours)).ToArray<SharedReportTableGroupItemViewModel>();
			if (items.Length == 0)
			{
				++columnIndex;
			}
			else
			{
				// totalHours is summed before any trimming, so a truncated group still reports the
				// whole column's hours.
				double totalHours = ((IEnumerable<SharedReportTableGroupItemViewModel>)items).Sum<SharedReportTableGroupItemViewModel>((Func<SharedReportTableGroupItemViewModel, double>)(t => t.TotalHours));
				// Because the test is >=, exactly reaching the cap also ends the loop with the
				// flag false: 3 + 2 = 5 keeps both rows. A maxResultCount of zero or less makes
				// Take return no rows for the first non-empty column.
				if (resultCount + items.Length >= maxResultCount)
				{
					items = ((IEnumerable<SharedReportTableGroupItemViewModel>)items).Take<SharedReportTableGroupItemViewModel>(maxResultCount - resultCount).ToArray<SharedReportTableGroupItemViewModel>();
					groupList.Add(new SharedReportTableGroupViewModel(totalsColumn.Date.ToDateTime(), items, totalHours, false));
					break;
				}
				resultCount += items.Length;
				groupList.Add(new SharedReportTableGroupViewModel(totalsColumn.Date.ToDateTime(), items, totalHours, true));
				++columnIndex;
			}
		}
		return groupList.ToArray();
	}

	/// <summary>
	/// Maps groupBy onto the timesheet TotalType with the same Day fallback as GetSharedReport; any
	/// unmapped value also gives Day.
	/// </summary>
	private TotalType GetTimeSheetTotalByFromGroupByParam(string groupBy)
	{
		TagReportTotalBy totalBy;
		if (!Enum.TryParse<TagReportTotalBy>(groupBy, out totalBy))
			totalBy = TagReportTotalBy.Day;
		return totalBy switch
		{
			TagReportTotalBy.Range => TotalType.Range,
			TagReportTotalBy.Day => TotalType.Day,
			TagReportTotalBy.Week => TotalType.Week,
			TagReportTotalBy.Month => TotalType.Month,
			TagReportTotalBy.Year => TotalType.Year,
			_ => TotalType.Day
		};
	}

	/// <summary>
	/// Returns null when multitenancy is off, so callers fall back to no scope. Otherwise the owner
	/// id must parse as an int, because int.Parse throws on other text. An id that matches no user
	/// throws InvalidOperationException.
	/// </summary>
	private async Task<UserContext?> CreateUserContextIfMultitenatAsync(
		string userId,
		CancellationToken cancellationToken = default (CancellationToken))
	{
		if (!this._multitenancySettings.Enabled)
			return null;
		if (userId == null)
			throw new InvalidOperationException("Shared report owner is null.");
		ServerUser[] owners = await this._userDatabase.GetUsersAsync(cancellationToken, int.Parse(userId));
		if (!(((IEnumerable<ServerUser>)owners).SingleOrDefault<ServerUser>() is ServerUser user))
			throw new InvalidOperationException($"User {userId} not found.");
		return await this._userContextFactory.CreateAsync(user, cancellationToken);
	}

	/// <summary>
	/// A null context yields Disposable.Empty, so callers can always wrap their work in a using
	/// block whether or not multitenancy is enabled.
	/// </summary>
	private IDisposable CreateUserContextScope(UserContext? userContext)
	{
		if (!(userContext == null))
			return this._userContextScopeFactory.Create(userContext);
		return (IDisposable)Disposable.Empty;
	}
}
