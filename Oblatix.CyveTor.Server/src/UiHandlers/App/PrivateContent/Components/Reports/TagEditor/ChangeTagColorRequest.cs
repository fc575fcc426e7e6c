/*
 * Starts a tag color change as a background update and answers the user at once. The handler
 * passes the request to the long-update runner with labels for progress, cancel and error, plus a
 * callback that applies NewColor through TagEditorService.
 */
using System.Reactive;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

[UiRequest(UiRequestAccess.User)]
public record ChangeTagColorRequest(int CommonId, string NewColor, int? UserId, int? TeamId)
    : IRequest<Unit>, ITagEditorUpdateRequest;

public class ChangeTagColorRequestHandler(
    TagEditorService tagEditorService,
    TagEditorLongUpdateTaskRunner tagEditorLongUpdateTaskRunner
    ) : IRequestHandler<ChangeTagColorRequest, Unit>
{
    public Task<Unit> Handle(ChangeTagColorRequest request, CancellationToken cancellationToken)
    {
        // Not awaited; the callback uses the token the runner supplies, not this method's
        // cancellationToken.
        tagEditorLongUpdateTaskRunner.StartAndForget(
            TagEditorUpdateType.Group,
            request,
            "ChangeTagColor",
            "CancelTagChangeColor",
            "tagEditor.changeTagColorInProgress",
            "tagEditor.changeTagColorError",
            (userId, groupId, updateCancellationToken) =>
                tagEditorService.ChangeTagColorAsync(groupId, request.NewColor, userId, updateCancellationToken));

        // Unit only confirms the update was started.
        return Task.FromResult(Unit.Default);
    }
}
