/*
 * Gathers timelines for API handlers. Two public entry points each choose a timeline filter, then
 * share one private path. That path loads either every timeline or one timeline by key and narrows
 * them by the filter, ownership, environment and schema. It returns the result together with all
 * environments and all users. A separate check decides whether a user may republish a timeline,
 * based on ownership and a minimum age taken from global settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.Api
{
    using Shared = Oblatix.CyveTor.Shared;
    public class TimelinesHandlerHelper
    {
        private readonly ITimelineService _timelineService;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly IUserDatabase _userDatabase;
        private readonly TimelineServiceHelper _timelineServiceHelper;
        private readonly IUserAccessor _userAccessor;
        private readonly Oblatix.CyveTor.Shared.AppSettings.GlobalAppSettings _globalAppSettings;

        /// <summary>
        /// Stores the injected services as given; none is checked for null, so a missing one fails
        /// only when it is first used.
        /// </summary>
        public TimelinesHandlerHelper(
            ITimelineService timelineService,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase,
            IUserDatabase userDatabase,
            TimelineServiceHelper timelineServiceHelper,
            IUserAccessor userAccessor,
            Oblatix.CyveTor.Shared.AppSettings.GlobalAppSettings globalAppSettings)
        {
            _timelineService = timelineService;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _userDatabase = userDatabase;
            _timelineServiceHelper = timelineServiceHelper;
            _userAccessor = userAccessor;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Uses the Includes member of the supplied include rule as the timeline filter; the
        /// profiler scope covers the whole awaited call.
        /// </summary>
        public async Task<GetTimelinesResult> GetTimelinesAsync(
            string timelineKey,
            bool ownedOnly,
            string[] environmentIds,
            string schemaName,
            IncludeTimelineSourceType includeTimelineSourceType,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelinesHandlerHelper.GetTimelines"))
            {
                GetTimelinesResult result = await GetTimelinesWithFilterAsync(timelineKey, ownedOnly, environmentIds, schemaName, includeTimelineSourceType.Includes, cancellationToken).ConfigureAwait(false);
                return result;
            }
        }

        /// <summary>
        /// This variant takes no caller filter; instead it keeps timelines the current user owns
        /// plus any that are not private.
        /// </summary>
        public async Task<GetTimelinesResult> GetTimelinesForWebsiteAsync(
            string timelineKey,
            bool ownedOnly,
            string[] environmentIds,
            string schemaName,
            CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("TimelinesHandlerHelper.GetTimelines");

            GetTimelinesResult result = await GetTimelinesWithFilterAsync(timelineKey, ownedOnly, environmentIds, schemaName,
                t => t.OwnerId == _userAccessor.User.UserId || !t.IsTimelinePrivate(), cancellationToken).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Builds a lazily filtered sequence in which all filters must hold together. The Where
        /// clauses run only at the ToArray call, so the current user is read at that moment.
        /// </summary>
        private async Task<GetTimelinesResult> GetTimelinesWithFilterAsync(
            string timelineKey,
            bool ownedOnly,
            string[] environmentIds,
            string schemaName,
            Func<Timeline, bool> timelineFilter,
            CancellationToken cancellationToken)
        {
            IEnumerable<Timeline> filteredTimelines;
            // A null key loads every timeline. Otherwise it does a single lookup, and a missing
            // timeline yields an empty sequence rather than null.
            if (timelineKey == null)
            {
                filteredTimelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                Timeline t = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                filteredTimelines = t == null ? Array.Empty<Timeline>() : new[] { t };
            }

            if (timelineFilter != null)
            {
                filteredTimelines = filteredTimelines.Where(timelineFilter);
            }

            if (ownedOnly)
            {
                filteredTimelines = filteredTimelines.Where(x => x.OwnerId == _userAccessor.User.UserId);
            }

            // A null or empty environment list means no environment restriction is applied.
            if (environmentIds?.Any() == true)
            {
                filteredTimelines = filteredTimelines.Where(x => x.EnvironmentId.IsAnyOf(environmentIds));
            }

            // Compares the schema's type name exactly; a null or empty name skips this check.
            if (!string.IsNullOrEmpty(schemaName))
            {
                filteredTimelines = filteredTimelines.Where(x => x.Schema.Type.Name == schemaName);
            }

            // Environments and users are loaded in full whichever timelines survive, so an empty
            // timeline list still comes back with both.
            TimelineEnvironment[] timelineEnvironments = await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            // The filtered array goes to the helper, and the array the helper returns is what the
            // result carries.
            Timeline[] timelines = await _timelineServiceHelper.GetTimelinesVisibleToCurrentUserAsync(filteredTimelines.ToArray(), cancellationToken).ConfigureAwait(false);
            // Keys users by UserId; ToDictionary throws if two users share an id.
            var usersDictionary = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(u => u.UserId, u => u);
            return new GetTimelinesResult(timelines, timelineEnvironments, new Dictionary<int, ServerUser>(usersDictionary));
        }

        /// <summary>
        /// Only the owner passes; for the owner, the answer then depends on how long ago the
        /// timeline was last updated.
        /// </summary>
        public bool CanTimelineBeRepublished(Timeline timeline, int userId)
        {
            if (timeline.OwnerId != userId)
            {
                return false;
            }

            TimeSpan generalMinRepublishTime = _globalAppSettings.GetSnapshot().GetGeneralMinRepublishTime();
            TimeSpan timelineAge = DateTime.UtcNow - timeline.LastUpdate.UpdatedUtcTime;
            // True only when the minimum is non-negative and has been reached. With a 10-minute
            // minimum, a last update 12 minutes ago gives true, while 8 minutes ago gives false; a
            // negative minimum also gives false.
            bool generalTimeNotElapsed = generalMinRepublishTime >= TimeSpan.Zero && timelineAge >= generalMinRepublishTime;
            return generalTimeNotElapsed;
        }
    }
}
