/*
 * Immutable payload for one timeline's details: identity, privacy and source flags, last-change
 * value, groups and activities.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public record TimelineDetailsViewModel(
    string TimelineKey,
    string TimelineTypeName,
    string TimelineDisplayName,
    bool IsPrivate,
    bool IsExternalSource,
    string LastChangeId,
    TimelineDetailsGroupViewModel[] Groups,
    TimelineDetailsActivityViewModel[] Activities
);
