/*
 * Returns paged activity rows for one or more report groups. It builds the common report query for
 * the requested group type, team and users, and hashes the comma-separated group keys. It then
 * reads activities in the date range from timelines that are both in that query and of the group
 * type's schema. These are filtered by weekday and hour, matched by key hash, paged and mapped to
 * rows. An ArgumentException during the read is logged and produces an empty response.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.Usage;
using Oblatix.CyveTor.Shared.Time;
using static Oblatix.CyveTor.Shared.Reporting.ReportQueries.Usage.UsageSingleGetDetailsFilter;
using Oblatix.CyveTor.Shared.Timelines;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.Details;

public partial class GetSingleGroupDetailsRequestHandler
    (AnalyticsService analyticsService,
     IActivityReader activityReader,
     ITimelineService timelineService,
     GlobalAppSettings globalAppSettings,
     ILogger<GetSingleGroupDetailsRequestHandler> logger)
    : IRequestHandler<GetSingleGroupDetailsRequest, GetSingleGroupDetailsResponse>
{

    public async Task<GetSingleGroupDetailsResponse> Handle(GetSingleGroupDetailsRequest request, CancellationToken cancellationToken)
    {
        // request.Type is cast through byte into ReportGroupType, so the two enums must share
        // numeric values.
        var commonQuery = await analyticsService.CreateReportQueryAsync((ReportGroupType) (byte) request.Type,
                                                                         request.TeamId,
                                                                         request.UserIds,
                                                                         cancellationToken);

        // The null-forgiving Value assumes the created query always carries a group type; if it is
        // null, Value throws.
        var schemaName = ReportGroupTypeMap.GetSchemaName(commonQuery.GroupType!.Value);

        // Splitting happens before URL decoding, so an encoded comma stays inside its key:
        // "a%2Cb,c" gives "a,b" and "c".
        var groupKeys = request.GroupKeys.Split(',').Select(QueryStringHelper.UrlDecode).ToArray();
        // Hashes, not raw keys, are compared later against the hash of each activity's group key.
        var groupKeyHashes = groupKeys.Select(ReportHelper.CreateKeyHash).ToArray();
        try
        {
            // ToDictionary throws ArgumentException on duplicate publish keys, and the catch below
            // turns that into an empty response.
            var details = await GetDetailsAsync(
                commonQuery.Timelines.ToDictionary(x => x.TimelinePublishKey),
                [schemaName],
                groupKeyHashes,
                request.From,
                request.To,
                request.Page,
                request.PageSize,
                request.DaysOfWeek,
                request.HoursOfDay,
                cancellationToken);

            return new GetSingleGroupDetailsResponse(details);
        }
        catch (ArgumentException e)
        {
            logger.LogError(null, e);
            return new GetSingleGroupDetailsResponse([]);
        }
    }

    private async Task<SingleGroupDetailRowModel[]> GetDetailsAsync
        (Dictionary<string, CommonReportTimeline> commonTimelines,
         string[] schemaNames,
         string[] groupKeyHashes,
         DateOnly from,
         DateOnly to,
         int page,
         int pageSize,
         string daysOfWeek,
         string hoursOfDay,
         CancellationToken cancellationToken)
    {
        // A timeline is kept only if its publish key is in the common query and its schema type
        // name is in schemaNames.
        var schemaTimelines = (await timelineService.GetTimelinesAsync(cancellationToken))
                              .Where(t => commonTimelines.Keys.Contains(t.PublishKey))
                              .Where(t => schemaNames.Contains(t.Schema.Type.Name))
                              .ToArray();
        var query = new UsageSingleGetDetailsQuery(
            AnalyticsService.ParseDaysOfWeek(daysOfWeek),
            AnalyticsService.ParseHoursOfDay(hoursOfDay)
        );
        var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

        // page is zero-based: page 2 with pageSize 50 skips 100 matching activities.
        var skip = page * pageSize;
        var activities = Array.Empty<ActivityReportActivity>();
        // Without key hashes no read happens and the empty array is returned.
        if (groupKeyHashes.Length > 0)
        {
            // The filter drops activities with no group, and those outside the chosen weekdays or
            // hours; the weekday check also takes the day start shift.
            var activitiesOptions = GetActivitiesOptions.Default with
            {
                Filter = a => a.GroupId is not null &&
                              IsWithinDayOfWeek(a, query, dayStartShift) &&
                              IsWithinHourOfDay(a, query),
            };
            // Range bounds are shifted by the configured day start, and results come in ascending
            // start time so paging is stable.
            var getActivities = new GetActivitiesQuery.General
            (
                schemaTimelines.Select(t => t.TimelineKey).ToArray(),
                from.StartDateTime(dayStartShift) ,
                to.EndDateTime(dayStartShift),
                new EnumerateActivitiesOrder(
                    EnumerateActivitiesOrderField.StartTime,
                    EnumerateActivitiesOrderDirection.Asc
                )
            );
            // Skip and Take run after the key-hash match, so they count only activities of the
            // requested groups.
            activities = await activityReader
                               .GetAsync(getActivities, activitiesOptions, cancellationToken)
                               .Where(a => groupKeyHashes.Contains(ReportHelper.CreateKeyHash(a.Group.Key)))
                               .Skip(skip)
                               .Take(pageSize)
                               .ToArrayAsync(cancellationToken)
                               .ConfigureAwait(false);
        }

        // Owner and device come from the activity's common timeline; the final sort by start date
        // is stable, so within a day the start-time order is kept.
        return activities.Select(a => new { Activity = a, Timeline = commonTimelines[a.TimelinePublishKey], a.Group })
                         .Select
                         (x => new SingleGroupDetailRowModel(x.Timeline.Owner.DisplayName,
                                                             x.Timeline.DeviceName,
                                                             x.Group.Name,
                                                             x.Group.Key,
                                                             SingleGroupDetailsGroupType.Application,
                                                             x.Activity.Name,
                                                             x.Activity.StartTime.DateTime,
                                                             x.Activity.EndTime.DateTime,
                                                             (TimeSpanSeconds)(x.Activity.EndTime.DateTime - x.Activity.StartTime.DateTime)))
                         .OrderBy(a => a.Start.Date)
                         .ToArray();
    }

}
