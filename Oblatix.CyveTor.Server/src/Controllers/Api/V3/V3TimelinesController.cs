/*
 * Serves the v3 timelines HTTP API: it lists the timelines visible to the caller and creates new
 * ones. Get fetches timelines through the handler helper, builds two key sets (timelines the user
 * may edit and server tag timelines for this device's environment), and passes lookups over those
 * sets to the resource factory. Post holds the caller's user delete lock for the whole request.
 * With no key it creates a server tag or auto tag timeline; with a key it takes a per-key update
 * lock, checks the schema, settles a duplicate key by republishing or rejecting, and creates a
 * master timeline. Both paths end by loading the new timeline's environment for the response.
 */
using Oblatix.CyveTor.Server.ClientEnvironmentHandling;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

using Shared = Oblatix.CyveTor.Shared;
[Route("api/timelines")]
[Authorize]
public class V3TimelinesController(TimelinesHandlerHelper timelinesHandlerHelper, TimelineLockService timelineLockService,
    ITimelineService timelineService, ServerTagTimelineService serverTagTimelineService, ServerAutoTagTimelineService serverAutoTagTimelineService,
    TimelineEnvironmentDatabase timelineEnvironmentDatabase, IUris uris, IUserAccessor userAccessor,
    Oblatix.CyveTor.Shared.Users.IUserDatabase userDatabase, TimelineServiceHelper timelineServiceHelper,
    GlobalAppSettings appSettings) : Controller
{
    [HttpGet]
    [ApiVersion(3)]
    public async Task<V3TimelinesResource> Get(string timelineKey, bool ownedOnly,
        string[] environmentId, string schemaName, CancellationToken cancellationToken)
    {
        // Source types are always All here, whatever the other filters are, so the permission and
        // tag checks below run over the full result.
        GetTimelinesResult timelines = await timelinesHandlerHelper.GetTimelinesAsync(timelineKey, ownedOnly, environmentId, schemaName,
            IncludeTimelineSourceType.All, cancellationToken);

        // Authorization for EditContent runs once over the whole list, and the keys go into a set
        // so the resource factory can answer each timeline with a set lookup.
        Timeline[] editContentAccessTimelines = await timelineServiceHelper.GetAuthorizedTimelinesAsync(timelines.Timelines, Operation.EditContent, cancellationToken);
        HashSet<string> timelinesWithEditContentAccess = editContentAccessTimelines.Select(t => t.TimelineKey).ToHashSet();

        // The device environment id is read once from a single settings snapshot, so every
        // timeline in this response is compared against the same value.
        string deviceEnvironmentId = appSettings.GetSnapshot().GetEnvironmentEnvironmentId();
        HashSet<string> serverTagTimelines = timelines.Timelines.Where(t => serverTagTimelineService.IsServerTagTimeline(t, deviceEnvironmentId))
            .Select(t => t.TimelineKey).ToHashSet();

        // The factory gets lookups as delegates rather than flags, so it decides per timeline id
        // which users, lock state, server tag status and edit access apply.
        return V3TimelinesResource.Create(uris,
            userAccessor,
            timelines.Timelines,
            timelines.TimelineEnvironments,
            V3TimelinePropertyResource.CreateDefault,
            id => timelines.Users[id],
            timelineLockService.IsTimelineLocked,
            id => serverTagTimelines.Contains(id),
            id => timelinesWithEditContentAccess.Contains(id));
    }

    [HttpPost]
    [ApiVersion(3)]
    public async Task<IActionResult> Post([FromBody] V3TimelineResource timelineResource)
    {
        // The lock for the caller's user id is held until the response object is built, covering
        // creation and the environment lookup.
        using (await userDatabase.LockDeleteAsync(userAccessor.User.UserId))
        {
            // Only the Tag branch sets this to true, so auto tag and keyed timelines are reported
            // as not server tag timelines.
            bool isServerTagTimeline = false;
            // If the request has no Properties, this stays null and is passed on unchanged to
            // every create call.
            TimelineProperty[] timelineProperties = timelineResource.Properties?.Select(tp => TimelineProperty.Create(tp.Name, tp.Value, tp.ValueHash)).ToArray();
            SystemEnvironment clientEnvironment = HttpContext.GetClientEnvironment();
            TimelineEnvironment timelineEnvironment;

            // create server tag or auto tag timeline
            Timeline timeline;
            // A null key is accepted only for the Tag and AutoTag schemas, whose services create
            // the timeline themselves. A missing schema falls through to the 400 below.
            if (timelineResource.TimelineKey == null)
            {
               if (timelineResource.Schema?.Name == ChangeLogSchemas.Tag.Type.Name)
               {
                   try
                   {
                       // Creation uses CancellationToken.None, so it is not tied to request
                       // cancellation. A concurrency conflict becomes a 409 carrying the exception
                       // message.
                       timeline = await serverTagTimelineService.CreateServerTagTimelineAsync(userAccessor.User, clientEnvironment, timelineProperties, CancellationToken.None);
                   }
                   catch (System.Data.DBConcurrencyException e)
                   {
                       return StatusCode(409, e.Message);
                   }
                   isServerTagTimeline = true;
               }
               else if (timelineResource.Schema?.Name == ChangeLogSchemas.AutoTag.Type.Name)
               {
                   try
                   {
                       timeline = await serverAutoTagTimelineService.CreateServerAutoTagTimelineAsync(userAccessor.User, clientEnvironment, timelineProperties, CancellationToken.None);
                   }
                   catch (System.Data.DBConcurrencyException e)
                   {
                       return StatusCode(409, e.Message);
                   }
               }
               else
               {
                   // Any other schema name, or no schema at all, is rejected before anything is
                   // written.
                   return StatusCode(400, "TimelineKey can be null only for timelines of " +
                                          "schema Tag and AutoTag!");
               }
            }
            // create new timeline
            else
            {
                // The per-key lock, with a 3 second timeout, covers the schema check, the
                // duplicate lookup, any delete and the create. Two posts with the same key
                // therefore cannot both pass the duplicate check.
                using (await timelineLockService.LockTimelineForUpdateAsync(timelineResource.TimelineKey, TimeSpan.FromSeconds(3), CancellationToken.None))
                {
                    try
                    {
                        // Schema is checked before the duplicate handling, so a republish with an
                        // unsupported schema gets 422 and keeps the old timeline.
                        ChangeLogSchema schema = timelineResource.Schema?.CreateSchema();
                        if (schema == null)
                        {
                            return StatusCode(422, "Unsupported schema.");
                        }

                        // duplicate timeline key
                        Timeline duplicateCandidate = await timelineService.GetTimelineAsync(timelineResource.TimelineKey, CancellationToken.None);

                        if (duplicateCandidate != null)
                        {
                            // A null Republish counts as false. Both the flag and the helper's
                            // permission check for this user must pass before the existing
                            // timeline is deleted.
                            if (timelineResource.Republish.GetValueOrDefault()
                                && timelinesHandlerHelper.CanTimelineBeRepublished(duplicateCandidate, userAccessor.User.UserId))
                            {
                                // The old timeline is deleted under the same lock before the new
                                // one is created.
                                await timelineService.DeleteTimelineAsync(timelineResource.TimelineKey, "Republish", clientEnvironment, CancellationToken.None);
                            }
                            else
                            {
                                // The client environment is serialized without indentation so the
                                // whole duplicate record stays on one log line.
                                ApplicationLog.WriteInfo($"Duplicate timeline: {clientEnvironment.ToJson(Newtonsoft.Json.Formatting.None)}," +
                                                         $"userId: {userAccessor.User.UserId}," +
                                                         $"username: {userAccessor.User.Username}," +
                                                         $"timelineKey: {timelineResource.TimelineKey}");
                                return StatusCode(409, "Timeline with the same key already exist.");
                            }
                        }

                        // The client environment is passed in two argument positions, and the
                        // second argument is null.
                        CreateTimeline createTimeline = CreateTimeline.ServerMaster(timelineResource.TimelineKey, null,
                                                                                    clientEnvironment, userAccessor.User.UserId,
                                                                                    timelineResource.Name, schema,
                                                                                    timelineProperties,
                                                                                    clientEnvironment);

                        timeline = await timelineService.CreateTimelineAsync(createTimeline, CancellationToken.None);
                    }
                    catch (System.Data.DBConcurrencyException e)
                    {
                        Profiler.Error(e, "Duplicate timeline error.");
                        ApplicationLog.WriteError(e);
                        ApplicationLog.WriteInfo($"Duplicate timeline: {clientEnvironment.ToJson(Newtonsoft.Json.Formatting.None)}," +
                                                 $"userId: {userAccessor.User.UserId}," +
                                                 $"username: {userAccessor.User.Username}," +
                                                 $"timelineKey: {timelineResource.TimelineKey}");
                        return StatusCode(409, "Timeline with the same key already exist.");
                    }
                }
            }

            // Every branch that reaches here has assigned timeline. The environment is loaded by
            // the timeline's own EnvironmentId, not by the client environment.
            timelineEnvironment = await timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, CancellationToken.None);
            // isServerTagTimeline passes the Tag branch's result into the response; it is false
            // for the other two paths.
            return new ObjectResult(V3TimelineResource.Create(uris, userAccessor, userAccessor.User, timeline, timelineEnvironment,
                                                              null, V3TimelinePropertyResource.CreateDefault, null, isServerTagTimeline));
        }
    }
}
