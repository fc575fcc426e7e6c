/*
 * Adds an auto tag to a user's stored auto-tag settings. The user is resolved for tag editing,
 * their auto-tag timeline is fetched for editing, and the new tag is built from the request
 * against the timeline named by the request's key. The tag is merged into the current settings,
 * which become property updates. These are either applied to the existing auto-tag timeline or, if
 * there is none, used to create a new one.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class SaveNewAutoTagRequestHandler : IRequestHandler<SaveNewAutoTagRequest, Unit>
{
    private readonly ITimelineService _timelineService;
    private readonly ServerAutoTagTimelineService _serverAutoTagTimelineService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TagEditingUserHelper _tagEditingUserHelper;

    public SaveNewAutoTagRequestHandler(ITimelineService timelineService,
                                        ServerAutoTagTimelineService serverAutoTagTimelineService,
                                        GlobalAppSettings globalAppSettings,
                                        TagEditingUserHelper tagEditingUserHelper)
    {
        _timelineService = timelineService;
        _serverAutoTagTimelineService = serverAutoTagTimelineService;
        _globalAppSettings = globalAppSettings;
        _tagEditingUserHelper = tagEditingUserHelper;
    }

    public async Task<Unit> Handle(SaveNewAutoTagRequest request, CancellationToken cancellationToken)
    {
        ServerUser user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        Timeline? autoTagTimeline = await _serverAutoTagTimelineService.GetAutoTagTimelineAsync(user.UserId, Operation.EditContent, cancellationToken).ConfigureAwait(false);

        Timeline timeline = await _timelineService.GetTimelineAsync(request.TimelineKey, cancellationToken).ConfigureAwait(false);

        // A null or empty AutoTagName gives a Similar tag; any other name gives a Normal tag.
        var newAutoTag = request.CreateAutoTag(timeline,
                                               String.IsNullOrEmpty(request.AutoTagName)
                                                   ? AutoTagType.Similar
                                                   : AutoTagType.Normal);

        // Only an existing timeline gets full property updates. Otherwise a new timeline is
        // created, seeded with just the Sets from updates built against a null timeline, so they
        // start from default settings and no current properties.
        if (autoTagTimeline != null)
        {
            await _timelineService.SetPropertyUpdatesAsync(autoTagTimeline, CreateTimelinePropertyUpdates(autoTagTimeline, newAutoTag), cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var environment = _globalAppSettings.GetSnapshot().GetCurrentSystemEnvironment();
            await _serverAutoTagTimelineService.CreateServerAutoTagTimelineAsync(user,
                                                                                 environment,
                                                                                 CreateTimelinePropertyUpdates(autoTagTimeline, newAutoTag).Sets,
                                                                                 cancellationToken);
        }
        return Unit.Value;
    }


    private TimelinePropertyUpdates CreateTimelinePropertyUpdates(Timeline? autoTagTimeline, AutoTag newAutoTag)
    {
        // With no timeline, the merge starts from default settings rather than failing on null.
        var currentAutoTagSettings = autoTagTimeline?.GetAutoTagSettings() ?? AutoTagSettingsHelper.CreateDefault();
        var newAutoTagSettings = currentAutoTagSettings with
        {
            AutoTags = AddAutoTag(currentAutoTagSettings.AutoTags, newAutoTag).ToArray(),
        };

        // An empty property array when there is no timeline means the update is computed as if
        // nothing is stored yet.
        var currentProperties = autoTagTimeline?.Properties.Values.ToArray() ?? [];
        TimelinePropertyUpdates changes = AutoTagSettingsHelper.CreateAutoTagSettingsPropertyUpdate(newAutoTagSettings, currentProperties);
        return changes;
    }

    /// <summary>
    /// Yields the existing tags in their original order, merging the new tag into any tag with an
    /// equal unique key, and appends it at the end only if none matched. Because this is a lazy
    /// iterator, the flag is only final once the whole sequence is enumerated, which the ToArray
    /// call in CreateTimelinePropertyUpdates ensures.
    /// </summary>
    private IEnumerable<AutoTag> AddAutoTag(IEnumerable<AutoTag> existingAutoTags, AutoTag newAutoTag)
    {
        AutoTagModelUniqueKey newAutoTagUniqueKey = AutoTagModelUniqueKey.GetUniqueKeyFromAutoTag(newAutoTag);
        bool newAutoTagIsUpdate = false;
        foreach (var autoTag in existingAutoTags)
        {
            AutoTagModelUniqueKey uniqueKey = AutoTagModelUniqueKey.GetUniqueKeyFromAutoTag(autoTag);
            if (uniqueKey == newAutoTagUniqueKey)
            {
                newAutoTagIsUpdate = true;
                // The union keeps the existing rules first and adds only the new rules that the
                // value comparer finds distinct. If several existing tags share the key, each one
                // receives the merged rules.
                yield return autoTag with
                {
                    Rules = autoTag.Rules.Union(newAutoTag.Rules, new AutoTagRuleValueComparer()).ToArray(),
                };
            }
            else
            {
                yield return autoTag;
            }
        }
        if (!newAutoTagIsUpdate)
        {
            yield return newAutoTag;
        }
    }
}
