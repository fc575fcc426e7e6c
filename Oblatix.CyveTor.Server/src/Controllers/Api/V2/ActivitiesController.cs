/*
 * Serves the activities of one timeline to an authorized GET. It returns either a full snapshot
 * for a time window or only the changes made after a client-supplied change marker. Get loads the
 * timeline and its optional environment, checks read access, and then uses the parsed marker to
 * choose one of the two private paths. Both paths read the activity report, whose
 * SubscriptionPosition is sent back to the client, and both build a TimelineResource with the
 * owner, lock state and legacy id. Under the SourceIds update protocol, the update path also turns
 * numeric entity ids into source ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.Timelines.Legacy;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.Api.V2
{
	[Route("api/timelines/{timelineId}/activities")]
	[Authorize]
	public class ActivitiesController : Controller
	{
		private readonly ITimelineService _timelineService;
		private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
		private readonly IActivityReportDatabase _activityReportDatabase;
		private readonly TimelineLockService _timelineLockService;
		private readonly IUserDatabase _userDatabase;
		private readonly IActivityReader _activityReader;
		private readonly TimelineServiceHelper _timelineServiceHelper;
		private readonly LegacyTimelineDatabase _legacyTimelineDatabase;
		private readonly IUris _uris;
		private readonly IUserAccessor _userAccessor;
		private readonly ErrorHelper _errorHelper;

		public ActivitiesController(
			ITimelineService timelineService, TimelineEnvironmentDatabase timelineEnvironmentDatabase,
			IActivityReportDatabase activityReportDatabase, TimelineLockService timelineLockService,
			IUserDatabase userDatabase, IActivityReader activityReader, TimelineServiceHelper timelineServiceHelper,
			LegacyTimelineDatabase legacyTimelineDatabase, IUris uris, IUserAccessor userAccessor,
			ErrorHelper errorHelper
		)
		{
			_timelineService = timelineService;
			_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
			_activityReportDatabase = activityReportDatabase;
			_timelineLockService = timelineLockService;
			_userDatabase = userDatabase;
			_activityReader = activityReader;
			_timelineServiceHelper = timelineServiceHelper;
			_legacyTimelineDatabase = legacyTimelineDatabase;
			_uris = uris;
			_userAccessor = userAccessor;
			_errorHelper = errorHelper;
		}

		[HttpGet]
		[ApiVersion(2)]
		public async Task<object> Get(
			string timelineId, DateTimeOffset fromTime, DateTimeOffset toTime,
			string updatedAfterTimestamp,
			CancellationToken cancellationToken
		)
		{
			try
			{
				var timeline = await _legacyTimelineDatabase.GetTimelineAsync(timelineId, cancellationToken);
				// A timeline that has no PublicChangeLog is reported as not found, the same as a
				// timeline that does not exist.
				if (timeline == null || timeline.PublicChangeLog == null) throw new NotFoundException("Timeline does not exist: " + timelineId);

				// The environment is fetched only when the timeline names one. Otherwise it stays
				// null, and that null also feeds the device display name used in the access check.
				TimelineEnvironment? timelineEnvironment = timeline.EnvironmentId != null
					? await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken)
					: null;

				var hasAccessToTimeline = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId,
					timeline.GetDeviceDisplayName(timelineEnvironment), timeline.EnvironmentId,
					TimelineAccessType.Read,
					cancellationToken
				);
				// A denial is thrown as a SecurityException, so the catch below logs it before it
				// reaches the caller.
				if (!hasAccessToTimeline)
				{
					throw new System.Security.SecurityException("Not allowed.");
				}

				// A null parse result selects the full snapshot, and any other result selects the
				// incremental path with that marker.
				var updatedAfterChangeId = RandomSequence.Parse(updatedAfterTimestamp);

				if (updatedAfterChangeId == null)
					return await GetAllActivitiesAsync(timeline, timelineEnvironment, fromTime.DateTime, toTime.DateTime, cancellationToken);

				return await GetUpdatedActivitiesAsync(timeline, timelineEnvironment, fromTime.DateTime, toTime.DateTime, updatedAfterChangeId,
					cancellationToken);
			}
			catch (Exception ex) when (!ex.IsCancelledBy(cancellationToken))
			{
				// Any failure other than this request's own cancellation is logged with timeline
				// context and rethrown unchanged. Cancellation passes through without a log entry.
				ApplicationLog.WriteError(await _errorHelper.CreateTimelineErrorMessageAsync(ex, timelineId, cancellationToken));
				throw;
			}
		}

		/// <summary>
		/// Builds the full snapshot of activities between fromTime and toTime, without a change
		/// marker.
		/// </summary>
		private async Task<TimelineResource> GetAllActivitiesAsync(Timeline timeline, TimelineEnvironment? timelineEnvironment,
			DateTime fromTime,
			DateTime toTime,
			CancellationToken cancellationToken
		)
		{
			// With no report, no activities are read, and the resource is built from an empty
			// result with a null position.
			var report = await _activityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken);
			// Single throws if the lookup yields no owner or more than one, and Get then logs that
			// failure. This call uses CancellationToken.None, so request cancellation does not
			// stop the owner lookup.
			var owner = (await _userDatabase.GetUsersAsync(CancellationToken.None, timeline.OwnerId)).Single();

			var activityResult = new ActivityReaderResult();
			if (report != null)
			{
				// The read covers only this timeline's key and the requested window, with
				// translation turned off.
				activityResult = await _activityReader.GetBatchAsync(
					new GetActivitiesQuery.General(new[] { timeline.TimelineKey }, fromTime, toTime),
					CreateActivityBatchOptions.Default with { Translate = false },
					cancellationToken
				).ConfigureAwait(false);
			}

			// The null passed here is the updated-after sequence, which only the incremental path
			// supplies.
			return TimelineResource.Create(
				_uris, _userAccessor.User.UserId,
				owner, timeline, timelineEnvironment, fromTime, toTime, null,
				report?.SubscriptionPosition, _timelineLockService.IsTimelineLocked(timeline.TimelineKey),
				await _legacyTimelineDatabase.GetLegacyTimelineIdAsync(timeline.PublishKey, cancellationToken),
				activityResult
			);
		}

		/// <summary>
		/// Returns only the entities changed between the client's marker and the report's current
		/// SubscriptionPosition, along with the ids of deleted entities.
		/// </summary>
		private async Task<TimelineResource> GetUpdatedActivitiesAsync(Timeline timeline,
			TimelineEnvironment? timelineEnvironment, DateTime fromTime, DateTime toTime,
			RandomSequence updatedAfterChangeId, CancellationToken cancellationToken
		)
		{
			var report = await _activityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken);
			var owner = (await _userDatabase.GetUsersAsync(CancellationToken.None, timeline.OwnerId)).Single();

			// For example, if the report is at sequence 40 and the client asks for changes after
			// 40, nothing is read. The client gets an empty result together with the current
			// position.
			if (report == null || report.SubscriptionPosition.Sequence <= updatedAfterChangeId.Sequence)
				// no changes since the requested update sequence
				return TimelineResource.Create(
					_uris, _userAccessor.User.UserId,
					owner, timeline, timelineEnvironment, fromTime, toTime,
					null, report?.SubscriptionPosition, _timelineLockService.IsTimelineLocked(timeline.TimelineKey),
					await _legacyTimelineDatabase.GetLegacyTimelineIdAsync(timeline.PublishKey, cancellationToken),
					new ActivityReaderResult()
				);

			// Updates are read from the client's marker up to the report position and limited to
			// the requested window.
			var updates = await _activityReader.GetUpdatesAsync(new GetUpdatesQuery(timeline.TimelineKey, updatedAfterChangeId,
					report.SubscriptionPosition, fromTime, toTime, false), GetUpdatesOptions.Default with { Translate = false }, cancellationToken
				)
				.ConfigureAwait(false);

			// A set is used so that a source id shared by several deleted activities appears only
			// once.
			var deletedActivitySourceIds = new HashSet<string>();
			if (timeline.UpdateProtocol == TimelineUpdateProtocol.SourceIds)
			{
				// Under SourceIds, activities that lack a source id are collected together with
				// every deleted activity id, so a single lookup resolves both groups.
				int[] activityIdsWithoutSourceId = updates.CreatedOrUpdatedActivities.Values
					.Where(a => a.SourceId == null).Select(a => a.ActivityId)
					.Concat(updates.DeletedActivityIds).ToArray();

				if (activityIdsWithoutSourceId.Any())
				{
					var sourceIds = await _timelineService.GetEntitySourceIdsAsync(timeline.TimelineKey,
						EntityTypes.Activity, activityIdsWithoutSourceId, cancellationToken);

					// Each returned pair goes one of two ways. A deleted id adds its source id to
					// the deleted set, and any other id writes the source id onto the matching
					// created or updated activity.
					foreach (var kv in sourceIds)
						if (updates.DeletedActivityIds.Contains(kv.Key))
							deletedActivitySourceIds.Add(kv.Value);
						else
							updates.CreatedOrUpdatedActivities[kv.Key].SourceId = kv.Value;
				}
			}
			else
			{
				// Under any other protocol, deleted ids are sent as their numeric text, so 17
				// becomes "17".
				deletedActivitySourceIds.UnionWith(updates.DeletedActivityIds.Select(id => id.ToString()));
			}

			var updatesResult = new ActivityReaderResult();
			// The updates are copied into a fresh ActivityReaderResult so that the resource can be
			// built through the same Create call as the snapshot.
			updates.CreatedOrUpdatedActivities.Each(kv => updatesResult.Activities.Add(kv.Key, kv.Value));
			updates.CreatedOrUpdatedGroups.Each(kv => updatesResult.Groups.Add(kv.Key, kv.Value));
			updates.CreatedOrUpdatedGroupLists.Each(kv => updatesResult.GroupLists.Add(kv.Key, kv.Value));
			updates.CreatedOrUpdatedFolders.Each(kv => updatesResult.Folders.Add(kv.Key, kv.Value));

			var timelineResource = TimelineResource.Create(
				_uris, _userAccessor.User.UserId,
				owner, timeline, timelineEnvironment, fromTime, toTime, updatedAfterChangeId.Sequence, report.SubscriptionPosition,
				_timelineLockService.IsTimelineLocked(timeline.TimelineKey),
				await _legacyTimelineDatabase.GetLegacyTimelineIdAsync(timeline.PublishKey, cancellationToken),
				updatesResult
			);
			// The deleted lists are set after Create because the shared Create call does not take
			// them.
			timelineResource.DeletedActivityIds = deletedActivitySourceIds.ToArray();

			// For folders, the source-id lookup runs only under SourceIds and only when there are
			// deletions. Otherwise the numeric ids are sent as text, which gives an empty array
			// when nothing was deleted. Only the values returned by the lookup are sent.
			timelineResource.DeletedFolderIds = timeline.UpdateProtocol == TimelineUpdateProtocol.SourceIds && updates.DeletedFolderIds.Any()
				? (await _timelineService.GetEntitySourceIdsAsync(timeline.TimelineKey, EntityTypes.Folder, updates.DeletedFolderIds.ToArray(), cancellationToken)).Select(kv => kv.Value).ToArray()
				: updates.DeletedFolderIds.Select(id => id.ToString()).ToArray();

			// Group lists follow the same rule as folders.
			timelineResource.DeletedGroupListIds = timeline.UpdateProtocol == TimelineUpdateProtocol.SourceIds && updates.DeletedGroupListIds.Any()
				? (await _timelineService.GetEntitySourceIdsAsync(timeline.TimelineKey, EntityTypes.GroupList, updates.DeletedGroupListIds.ToArray(), cancellationToken)).Select(kv => kv.Value).ToArray()
				: updates.DeletedGroupListIds.Select(id => id.ToString()).ToArray();

			// Groups follow the same rule as folders.
			timelineResource.DeletedGroupIds = timeline.UpdateProtocol == TimelineUpdateProtocol.SourceIds && updates.DeletedGroupIds.Any()
				? (await _timelineService.GetEntitySourceIdsAsync(timeline.TimelineKey, EntityTypes.Group, updates.DeletedGroupIds.ToArray(), cancellationToken)).Select(kv => kv.Value).ToArray()
				: updates.DeletedGroupIds.Select(id => id.ToString()).ToArray();

			return timelineResource;
		}
	}
}
