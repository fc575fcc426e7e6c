/*
 * Holds one timeline's owner, environment and schema name, its overall first and last activity
 * bounds, and the activity times read for the queried range.
 */
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;

public record ActivityTimeTimeline(
    int OwnerId,
    string EnvironmentId,
    string SchemaName,
    DateTimeSeconds FirstActivityStartTime,
    DateTimeSeconds LastActivityEndTime,
    ActivityTime[] ActivityTimes);
