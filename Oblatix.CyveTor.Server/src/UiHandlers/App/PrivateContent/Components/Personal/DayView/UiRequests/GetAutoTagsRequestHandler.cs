/*
 * Returns a user's auto-tags as display models, with tags whose rules were created most recently
 * listed first. The handler resolves the user through the tag-editing helper and loads that user's
 * auto-tag timeline for the EditContent operation. It then takes the timeline's settings and maps
 * each tag through AutoTagModel.CreateFromAutoTag.
 */
using System.Linq;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

// ReSharper disable CheckNamespace
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;
using Shared = Oblatix.CyveTor.Shared;
// ReSharper restore CheckNamespace

public record AutoTagModel(
    string Id,
    string Name,
    string Notes,
    bool IsBillable,
    string Color)
{
    public static AutoTagModel CreateFromAutoTag(Shared.AutoTags.AutoTag autoTag)
    {
        return new AutoTagModel(autoTag.Id,
            autoTag.Name,
            autoTag.Notes,
            autoTag.IsBillable,
            "#" + autoTag.Color.ToRgbString());
    }
}

/// <summary>
/// The request is open to public users, and a null UserId is passed on to the helper unchanged.
/// </summary>
[UiRequest(UiRequestAccess.PublicUser)]
public record GetAutoTagsRequest(int? UserId)
    : IRequest<GetAutoTagsResponse>;

public record GetAutoTagsResponse(AutoTagModel[] AutoTags);

public class GetAutoTagsRequestHandler(
    ServerAutoTagTimelineService serverAutoTagTimelineService,
    TagEditingUserHelper tagEditingUserHelper)
    : IRequestHandler<GetAutoTagsRequest, GetAutoTagsResponse>
{
    private readonly ServerAutoTagTimelineService _serverAutoTagTimelineService = serverAutoTagTimelineService;
    private readonly TagEditingUserHelper _tagEditingUserHelper = tagEditingUserHelper;

    public async Task<GetAutoTagsResponse> Handle(GetAutoTagsRequest request,
        CancellationToken cancellationToken)
    {
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken)
            .ConfigureAwait(false);

        var timeline = await _serverAutoTagTimelineService
            .GetAutoTagTimelineAsync(user.UserId, Security.Operation.EditContent, cancellationToken)
            .ConfigureAwait(false);

        var autoTagSettings = timeline?.GetAutoTagSettings();

        // With no timeline or no settings, the response holds a null array, not an empty one. Each
        // tag is ranked by the newest CreatedUtc among its rules. For example, a tag with rules
        // created at 09:00 and 11:00 ranks by 11:00, so it comes before a tag whose only rule
        // dates from 10:00. A tag with no rules ranks by the default value of CreatedUtc.
        return new GetAutoTagsResponse(autoTagSettings?
            .AutoTags
            .OrderByDescending(a => a.Rules.OrderByDescending(r => r.CreatedUtc).Select(r => r.CreatedUtc).FirstOrDefault())
            .Select(AutoTagModel.CreateFromAutoTag)
            .ToArray());
    }
}
