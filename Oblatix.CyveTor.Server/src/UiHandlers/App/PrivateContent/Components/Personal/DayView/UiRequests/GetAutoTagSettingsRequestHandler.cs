/*
 * Answers a request for a user's auto-tag settings. It resolves the user through the tag-editing
 * helper, then loads that user's auto-tag timeline for the EditContent operation and reads the
 * settings from it. When the timeline or its settings are missing, the response carries a null
 * model and no translation is fetched. Otherwise a translation is loaded from the cache and passed
 * with the settings into the model factory.
 */
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

// ReSharper disable CheckNamespace
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;
// ReSharper restore CheckNamespace

public record GetAutoTagSettingsResponse(GetAutoTagSettingsModel AutoTagSettingsModel)
{
    public static GetAutoTagSettingsResponse Create(AutoTagSettings autoTagSettings,
        Translation translation)
    {
        return new GetAutoTagSettingsResponse(GetAutoTagSettingsModel.Create(
            autoTagSettings, translation));
    }
}

public class GetAutoTagSettingsRequestHandler(
    TranslationCache translationCache,
    ServerAutoTagTimelineService serverAutoTagTimelineService,
    TagEditingUserHelper tagEditingUserHelper)
    : IRequestHandler<GetAutoTagSettingsRequest, GetAutoTagSettingsResponse>
{
    private readonly TranslationCache _translationCache = translationCache;
    private readonly ServerAutoTagTimelineService _serverAutoTagTimelineService = serverAutoTagTimelineService;
    private readonly TagEditingUserHelper _tagEditingUserHelper = tagEditingUserHelper;

    public async Task<GetAutoTagSettingsResponse> Handle(GetAutoTagSettingsRequest request,
        CancellationToken cancellationToken)
    {
        // The requested UserId, which may be null, is handed to the helper. The rest of the method
        // uses the returned user's id, not the requested one.
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken)
            .ConfigureAwait(false);
        var timeline = await _serverAutoTagTimelineService
            .GetAutoTagTimelineAsync(user.UserId, Security.Operation.EditContent, cancellationToken)
            .ConfigureAwait(false);

        // The null-conditional call turns a missing timeline into null settings instead of an
        // exception.
        var autoTagSettings = timeline?.GetAutoTagSettings();

        if (autoTagSettings == null)
        {
            return new GetAutoTagSettingsResponse(null);
        }
        
        // The translation is only needed to build the model, so it is fetched after the null
        // check.
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);
        return GetAutoTagSettingsResponse.Create(autoTagSettings, translation);
    }
}
