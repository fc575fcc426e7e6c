/*
 * Batch of timeline changes: created or updated activities and groups, deleted ids, and the last
 * change id.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public record ActivityUpdateModel(
    TimelineDetailsActivityViewModel[] CreatedOrUpdatedActivities,
    string[] DeletedActivityIds,
    TimelineDetailsGroupViewModel[] CreatedOrUpdatedGroups,
    string[] DeletedGroupIds,
    string LastChangeId);
