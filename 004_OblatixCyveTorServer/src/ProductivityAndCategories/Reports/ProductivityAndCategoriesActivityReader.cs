/*
 * Produces, for one user and time range, merged activity intervals labelled with a caller-chosen
 * group type. The public method keeps the user's viewable application and document timelines and
 * resolves that user's effective productivity assignments. It turns those assignments into groups
 * through a provider taken from the service container. It then waits on each timeline's activity
 * report, loads the report activities with their common groups, and keeps only category or project
 * activities whose assignment maps to a group. Finally it joins each group's intervals and yields
 * them. It yields nothing when the user is missing, no timeline qualifies or no assignment
 * resolves to a group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.CyveTor.Server.Indexes;
using Oblatix.CyveTor.Server.Data;
using Oblatix.CyveTor.Server.Helpers;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.RuleApplications;
using Oblatix.CyveTor.Server.Reporting;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;
using Oblatix.CyveTor.Server.AutoSwitch.RuleApplying;
using Oblatix.CyveTor.Common.Data;
using Oblatix.CyveTor.Shared.ActivitySearching;
using Oblatix.CyveTor.Shared.Caching;
using Oblatix.CyveTor.Shared.Collections;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Signaling;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Ui.Monitoring;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.IdGeneration;
using Oblatix.CyveTor.Server.Configuration;
using Oblatix.CyveTor.Server.ReferenceResolvers;
using Oblatix.CyveTor.Server.Timelines.TagCounters;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Categories.Database;
using Oblatix.CyveTor.Shared.ActivityHistory;
using Oblatix.CyveTor.Shared.ActivityPriorityGroups.Database;
using Oblatix.CyveTor.Shared.ActivityPriorityGroups.Database.Sql;
using Oblatix.CyveTor.Shared.Dialogs.MergeSimilarActivities;
using Oblatix.CyveTor.Shared.Ipc;
using Oblatix.CyveTor.Shared.Locking;
using Oblatix.CyveTor.Shared.Ontology;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Resources;
using Oblatix.CyveTor.Shared.Ui.WelcomeDialog;
using Oblatix.CyveTor.Shared.Workspaces;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;

/// <summary>
/// The group provider is not a constructor dependency because its closed type depends on the TGroup
/// of each call, so it is resolved from _serviceProvider inside the method.
/// </summary>
public class ProductivityAndCategoriesActivityReader(
	IUserDatabase userDatabase,
	ITimelineService timelineService,
	ProductivityAssignmentsReader assignmentsReader,
	TimelineFilterFactory timelineFilterFuncFactory,
	IServiceProvider serviceProvider,
	ReportService reportService,
	IActivityReportDatabase activityReportDatabase
)
{
	private readonly IUserDatabase _userDatabase = userDatabase;
	private readonly ITimelineService _timelineService = timelineService;
	private readonly ProductivityAssignmentsReader _assignmentsReader = assignmentsReader;
	private readonly TimelineFilterFactory _timelineFilterFactory = timelineFilterFuncFactory;
	private readonly IServiceProvider _serviceProvider = serviceProvider;
	private readonly ReportService _reportService = reportService;
	private readonly IActivityReportDatabase _activityReportDatabase = activityReportDatabase;

	/// <summary>
	/// The iterator is lazy: no lookup runs until enumeration starts, and a token passed through
	/// WithCancellation reaches cancellationToken because of EnumeratorCancellation.
	/// </summary>
	public async IAsyncEnumerable<ProductivityAndCategoriesActivity<TGroup>> GetActivitiesAsync<TGroup>(
		int userId,
		DateTime fromTime,
		DateTime toTime,
		string cacheId,
		[EnumeratorCancellation] CancellationToken cancellationToken = default
	)
		where TGroup : IProductivityAndCategoriesGroup
	{
		ServerUser? user = await _userDatabase.GetUserAsync(userId, cancellationToken);
		if (user == null)
		{
			yield break;
		}

		// The returned predicate decides which timelines the current context may view; it is
		// combined below with an ownership check on userId.
		var timelineOperationFilter =
			await _timelineFilterFactory.CreateForOperationAsync(Operation.ViewTimelines, cancellationToken);

		Timeline[] timelines = await _timelineService.GetTimelinesAsync(cancellationToken);
		// Only timelines whose schema type name is exactly one of these two strings are read;
		// others owned by the user are ignored.
		timelines = timelines
			.Where(a => timelineOperationFilter(a) && a.OwnerId == userId)
			.Where(
				a => a.Schema.Type.Name is "CyveTor/Applications" or "CyveTor/Documents"
			)
			.ToArray();
		if (!timelines.Any())
		{
			yield break;
		}

		// GetRequiredService throws when no provider is registered for this TGroup, so every group
		// type used here needs a registration.
		var groupProvider = _serviceProvider.GetRequiredService<IProductivityAndCategoriesActivityReaderGroupProvider<TGroup>>();

		ProductivityAssignments productivityAssignments = await _assignmentsReader.GetAsync(cancellationToken)
			.ConfigureAwait(false);

		// A single-user array is passed, so the per-user result should hold one entry; Single
		// throws if it holds none or several.
		IReadOnlyDictionary<AssignmentGroup, AssignmentValue> assignments =
			AssignmentResolver.GetEffectiveAssignmentsByUserId([user], productivityAssignments.All).Single().Value;

		IReadOnlyDictionary<AssignmentGroup, TGroup> groupByAssignmentGroup =
			await GetGroupsAsync<TGroup>(assignments, groupProvider, cancellationToken).ConfigureAwait(false);

		// Returning here avoids the report waits and database reads when no activity could be
		// matched to a group anyway.
		if (!groupByAssignmentGroup.Any())
		{
			yield break;
		}

		ProductivityActivities sourceActivities =
			await GetActivitiesAsync(timelines, fromTime, toTime, cancellationToken).ConfigureAwait(false);

		// Each activity is matched to its common group; activities without one, or whose report
		// type is neither Category nor Project, are dropped. For example, a Category activity
		// whose group key is K is looked up as AssignmentGroup(Category converted by
		// ToAssignmentGroupType, K). Activities with no mapped group are dropped, and the
		// intervals of each remaining group are then joined by JoinIntervals.
		foreach (var activity in sourceActivities.Activities
			.Select(
				a => new
				{
					Activity = a,
					CommonGroup = sourceActivities.CommonGroupByCommonId.GetValueOrDefault(a.CommonGroupId),
				}
			)
			.Where(
				a => a.CommonGroup?.ReportGroupType is (byte)ProductivityReportType.Category
					or (byte)ProductivityReportType.Project
			)
			.Select(
				a => new
				{
					a.Activity,
					Group = groupByAssignmentGroup.GetValueOrDefault(
						new AssignmentGroup(
							a.CommonGroup.ReportGroupType.ToAssignmentGroupType(),
							a.CommonGroup.GroupKey
						)
					)
				}
			)
			.Where(a => a.Group != null)
			.Select(a => new { a.Group, Interval = Interval.Create(a.Activity.StartTime, a.Activity.EndTime) })
			.GroupBy(a => a.Group)
			.Select(a => new { Group = a.Key, Intervals = a.Select(a => a.Interval).JoinIntervals() })
			.SelectMany(
				a => a.Intervals.Select(x => new ProductivityAndCategoriesActivity<TGroup>(a.Group, x.Start, x.End))
			))
		{
			// Results are yielded one at a time, but the full activity array has already been
			// loaded into memory.
			yield return activity;
		}
	}

	private async Task<ProductivityActivities> GetActivitiesAsync(
		IReadOnlyList<Timeline> timelines,
		DateTime fromTime,
		DateTime toTime,
		CancellationToken cancellationToken
	)
	{
		using (Profiler.Task(
			$"ProductivityAndCategoriesActivityReader.GetActivitiesAsync(timelines, fromTime, toTime)"
		))
		{
			using (Profiler.Task("WaitForReportsAsync"))
			{
				// Each timeline is waited on in turn with its last change sequence, which is null
				// when there is no change id. All waits finish before the report database is read
				// below.
				foreach (Timeline timeline in timelines)
				{
					await _reportService.WaitForReportAsync(
						"Activity",
						timeline.PublishKey,
						timeline.GetLastChangeId()?.Sequence,
						TimeSpan.FromSeconds(5),
						cancellationToken
					).ConfigureAwait(false);
				}
			}
			// One query covers every kept timeline, keyed by the set of TimelineKey values and the
			// requested range.
			ProductivityReportActivity[] allActivities = await _activityReportDatabase.GetProductivityActivitiesAsync(
				new ActivityReader.GetProductivityActivitiesQuery(
					timelines.Select(a => a.TimelineKey).ToHashSet(),
					fromTime,
					toTime
				),
				cancellationToken
			).ToArrayAsync(cancellationToken).ConfigureAwait(false);

			// Common groups are fetched once for the distinct ids seen in the activities, not per
			// activity, and keyed by CommonGroupId for the lookup in the public method.
			Dictionary<int, ProductivityReportCommonGroup> commonGroupByCommonGroupId = await _activityReportDatabase
				.GetProductivityCommonGroupsAsync(
					allActivities.Select(a => a.CommonGroupId).ToHashSet(),
					cancellationToken
				)
				.ToDictionaryAsync(a => a.CommonGroupId, cancellationToken)
				.ConfigureAwait(false);

			return new ProductivityActivities(allActivities, commonGroupByCommonGroupId);
		}
	}

	/// <summary>
	/// Pairs the loaded activities with their common-group lookup so both come back from a single
	/// awaited call.
	/// </summary>
	private record ProductivityActivities(
		IReadOnlyList<ProductivityReportActivity> Activities,
		IReadOnlyDictionary<int, ProductivityReportCommonGroup> CommonGroupByCommonId
	);

	/// <summary>
	/// Converts assignments keyed by assignment group into groups keyed the same way, using the
	/// provider's lookup from assignment value to TGroup.
	/// </summary>
	private async Task<IReadOnlyDictionary<AssignmentGroup, TGroup>> GetGroupsAsync<TGroup>(
		IReadOnlyDictionary<AssignmentGroup, AssignmentValue> assignments,
		IProductivityAndCategoriesActivityReaderGroupProvider<TGroup> groupProvider,
		CancellationToken cancellationToken
	)
		where TGroup : IProductivityAndCategoriesGroup
	{
		IReadOnlyDictionary<AssignmentValue, TGroup> groups = await groupProvider.GetGroupsAsync(
			assignments.Values,
			cancellationToken
		).ConfigureAwait(false);

		// An assignment whose value the provider did not return is left out, so the result can be
		// smaller than assignments. Two assignment groups with the same value map to the same
		// TGroup.
		return assignments.Select(a => new { AssignmentGroup = a.Key, ActivityGroup = groups.GetValueOrDefault(a.Value) })
			.Where(a => a.ActivityGroup != null)
			.ToDictionary(a => a.AssignmentGroup, a => a.ActivityGroup!);
	}
}
