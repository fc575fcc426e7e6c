/*
 * Saves a complete auto-tag settings model for a user. The user to edit is resolved first, and
 * then the user's auto-tag timeline is loaded with edit-content access. The settings built from
 * the request are turned into a property update against the timeline's current properties and
 * written through the timeline service.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.SecuredApplications)]
public record SaveAutoTagSettingsRequest(AutoTagSettingsModel AutoTagSettings, int? UserId) : IRequest<Unit>
{
}

#region Request Handler

public class SaveAutoTagSettingsRequestHandler : IRequestHandler<SaveAutoTagSettingsRequest, Unit>
{
    public SaveAutoTagSettingsRequestHandler(
        ITimelineService timelineService,
        ServerAutoTagTimelineService serverAutoTagTimelineService,
        TagEditingUserHelper tagEditingUserHelper)
    {
        _timelineService = timelineService;
        _serverAutoTagTimelineService = serverAutoTagTimelineService;
        _tagEditingUserHelper = tagEditingUserHelper;
    }

    public async Task<Unit> Handle(SaveAutoTagSettingsRequest request, CancellationToken cancellationToken)
    {
        ServerUser user = await this._tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        Timeline? autoTagTimeline = await this._serverAutoTagTimelineService.GetAutoTagTimelineAsync(user.UserId, Operation.EditContent, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // A missing timeline means there is nothing to save. The request completes with Unit.Value
        // and no error, whereas the single-tag save throws in this case.
        if (autoTagTimeline == null)
            return Unit.Value;
        // The request model is converted as a whole, and no existing settings are read or merged
        // here.
        AutoTagSettings settings = request.AutoTagSettings.CreateAutoTagSettings();
        TimelineProperty[] timelineProperty = autoTagTimeline.Properties.Values.ToArray();
        await this._timelineService.SetPropertyUpdatesAsync(autoTagTimeline, AutoTagSettingsHelper.CreateAutoTagSettingsPropertyUpdate(settings, timelineProperty), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        return Unit.Value;
    }

    private readonly ITimelineService _timelineService;
    private readonly ServerAutoTagTimelineService _serverAutoTagTimelineService;
    private readonly TagEditingUserHelper _tagEditingUserHelper;
}

#endregion
