/*
 * Replaces one auto tag inside a user's stored auto-tag settings. The handler resolves the user to
 * edit and loads that user's auto-tag timeline with edit-content access. It reads the settings
 * stored on that timeline and swaps in the auto tag built from the request, matched by Id. The
 * whole updated settings are then written back as a property update on the same timeline.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;
using System.Reactive;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.SecuredApplications)]
public record SaveAutoTagRequest(SaveAutoTagSettingsAutoTagModel AutoTag, int? UserId) : IRequest<Unit>
{
}

#region Request Handler

public class SaveAutoTagRequestHandler : IRequestHandler<SaveAutoTagRequest, Unit>
{
    public SaveAutoTagRequestHandler(
        ITimelineService timelineService,
        ServerAutoTagTimelineService serverAutoTagTimelineService,
        TagEditingUserHelper tagEditingUserHelper)
    {
        _timelineService = timelineService;
        _serverAutoTagTimelineService = serverAutoTagTimelineService;
        _tagEditingUserHelper = tagEditingUserHelper;
    }

    public async Task<Unit> Handle(SaveAutoTagRequest request, CancellationToken cancellationToken)
    {
        ServerUser user = await this._tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        Timeline? timeline = await this._serverAutoTagTimelineService.GetAutoTagTimelineAsync(user.UserId, Operation.EditContent, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // Both the timeline and its stored settings must already exist. If either is missing,
        // InvalidOperationException is thrown before anything is written.
        Timeline autoTagTimeline = timeline ?? throw new InvalidOperationException("AutoTag timeline not found for user " + user.Username);
        AutoTagSettings? existingSettings = autoTagTimeline.GetAutoTagSettings();
        AutoTagSettings settings = existingSettings ?? throw new InvalidOperationException("AutoTag settings not found for timeline " + autoTagTimeline.TimelineKey);
        AutoTag autoTag = request.AutoTag.CreateAutoTag();
        // Matching is by Id only, so the new tag takes the old one's position in the array and the
        // other tags are left as they were. The array is modified in place before it is saved.
        int index = Array.FindIndex(settings.AutoTags, a => a.Id == autoTag.Id);
        settings.AutoTags[index] = autoTag;
        // The timeline's current properties are handed to the helper together with the modified
        // settings to build the property update.
        TimelineProperty[] propertyArray = autoTagTimeline.Properties.Values.ToArray();
        await this._timelineService.SetPropertyUpdatesAsync(autoTagTimeline, AutoTagSettingsHelper.CreateAutoTagSettingsPropertyUpdate(settings, propertyArray), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        return Unit.Default;
    }

    private readonly ITimelineService _timelineService;
    private readonly ServerAutoTagTimelineService _serverAutoTagTimelineService;
    private readonly TagEditingUserHelper _tagEditingUserHelper;
}

#endregion
