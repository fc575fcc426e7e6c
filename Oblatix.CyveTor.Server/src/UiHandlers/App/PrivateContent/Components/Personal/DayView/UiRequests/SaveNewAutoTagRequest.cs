/*
 * Carries the fields the UI sends to create a new auto tag. It builds an AutoTag from them with
 * exactly one rule, tied to the given timeline.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.SecuredApplications)]
public record SaveNewAutoTagRequest(
    string TimelineKey,
    int? UserId,
    string? AutoTagName,
    string? Notes,
    bool IsBillable,
    string? Group,
    string? Title,
    bool IsGroupKey,
    string? CustomRule) : IRequest<Unit>
{
    /// <summary>
    /// A null name becomes an empty string, both for the tag name and for the key its color is
    /// derived from.
    /// </summary>
    public AutoTag CreateAutoTag(Timeline timeline, AutoTagType autoTagType)
    {
        return AutoTag.CreateNew(
            AutoTagName ?? string.Empty,
            Notes,
            IsBillable,
            RandomColorGenerator.GetRandomColor(TagUtil.GetTagCombinationDisplayKeyFromName(AutoTagName ?? string.Empty)),
            [
                AutoTagRule.CreateNew(
                    CreateAutoTagRuleTimeline(timeline),
                    IsGroupKey,
                    Group,
                    Title,
                    CustomRule)
            ],
            autoTagType);
    }

    /// <summary>
    /// Returns null when no timeline is given. A timeline with no source yields a local rule keyed
    /// by the schema type name and the current operating system. Otherwise the rule references the
    /// timeline by its key.
    /// </summary>
    private static AutoTagRuleTimeline? CreateAutoTagRuleTimeline(Timeline? timeline)
    {
        if (timeline is null)
        {
            return null;
        }

        if (timeline.Source is null)
        {
            return AutoTagRuleTimeline.CreateLocal(timeline.Schema.Type.Name, SystemInfo.Current.OperatingSystem);
        }

        return AutoTagRuleTimeline.CreateNew(
            timeline.Schema.Type.Name,
            timeline.TimelineKey,
            true);
    }
}
