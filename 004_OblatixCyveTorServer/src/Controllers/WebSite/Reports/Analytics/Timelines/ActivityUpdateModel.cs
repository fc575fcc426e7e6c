/*
 * Carries one batch of timeline changes: created or updated activities and groups, ids of deleted
 * ones, and an optional last change id.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Timelines;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public record ActivityUpdateModel(TimelineDetailsActivityViewModel[] CreatedOrUpdatedActivities,
    string[] DeletedActivityIds,
    TimelineDetailsGroupViewModel[] CreatedOrUpdatedGroups,
    string[] DeletedGroupIds,
    string? LastChangeId);
