/*
 * Returns one auto tag for a UI edit screen. It first resolves the user whose tags are being
 * edited, then loads that user's auto-tag timeline with edit-content permission and reads its
 * auto-tag settings. The tag is looked up by id, and the result pairs a model built from it with
 * the names of all other auto tags. A missing timeline or missing settings throws
 * InvalidOperationException. An unknown id returns a null tag with an empty name list.
 */
using System.Linq;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.ManagerOrAbove)]
public record GetAutoTagRequest(string AutoTagId, int? UserId) : IRequest<GetAutoTagResponse>;

public record GetAutoTagResponse(GetAutoTagSettingsAutoTagModel? AutoTag, string[] AutoTags);

public class GetAutoTagRequestHandler : IRequestHandler<GetAutoTagRequest, GetAutoTagResponse>
{
    private readonly TranslationCache _translationCache;
    private readonly ServerAutoTagTimelineService _serverAutoTagTimelineService;
    private readonly TagEditingUserHelper _tagEditingUserHelper;

    public GetAutoTagRequestHandler(
        TranslationCache translationCache,
        ServerAutoTagTimelineService serverAutoTagTimelineService,
        TagEditingUserHelper tagEditingUserHelper)
    {
        _translationCache = translationCache;
        _serverAutoTagTimelineService = serverAutoTagTimelineService;
        _tagEditingUserHelper = tagEditingUserHelper;
    }

    public async Task<GetAutoTagResponse> Handle(GetAutoTagRequest request, CancellationToken cancellationToken)
    {
        // The resolved user, not request.UserId, drives the timeline lookup and the error message
        // below.
        var user = await _tagEditingUserHelper
            .GetUserForTagEditingAsync(request.UserId, cancellationToken)
            .ConfigureAwait(false);

        var autoTagTimeline = await _serverAutoTagTimelineService
                                  .GetAutoTagTimelineAsync(user.UserId, Security.Operation.EditContent, cancellationToken)
                                  .ConfigureAwait(false)
                              ?? throw new InvalidOperationException($"AutoTag timeline not found for user {user.Username}");

        var autoTagSettings = autoTagTimeline.GetAutoTagSettings()
                              ?? throw new InvalidOperationException(
                                  $"AutoTag settings not found for timeline {autoTagTimeline.TimelineKey}");

        // SingleOrDefault yields null when no tag has this id, and throws if more than one does.
        var autoTag = autoTagSettings.AutoTags.SingleOrDefault(a => a.Id == request.AutoTagId);
        if (autoTag == null)
        {
            return new GetAutoTagResponse(null, Array.Empty<string>());
        }

        // The tag's position within the settings array goes to the model factory together with the
        // tag.
        var autoTagIndex = Array.IndexOf(autoTagSettings.AutoTags, autoTag);

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);

        // Only the requested id is excluded, so a name it shares with other tags stays in the
        // list. For example, tags A "Work", B "Work" and C "Home" with A requested give ["Work",
        // "Home"].
        var autoTags = autoTagSettings.AutoTags
                                      .Where(a => a.Id != request.AutoTagId)
                                      .Select(a => a.Name)
                                      .Distinct()
                                      .ToArray();

        return new GetAutoTagResponse(GetAutoTagSettingsAutoTagModel.Create(autoTag, autoTagIndex, translation), autoTags);
    }
}
