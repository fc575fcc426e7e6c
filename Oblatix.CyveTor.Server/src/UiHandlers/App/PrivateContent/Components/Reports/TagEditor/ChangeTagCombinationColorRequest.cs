/*
 * Starts a color change for a tag combination as a background update and replies at once. It
 * mirrors the single-tag color handler but uses the GroupList update type and the combination
 * method on TagEditorService, so the id reaching the callback is treated as a group list id.
 */
using System.Reactive;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

[UiRequest(UiRequestAccess.User)]
public record ChangeTagCombinationColorRequest(int CommonId, string NewColor, int? UserId, int? TeamId)
    : IRequest<Unit>, ITagEditorUpdateRequest;

public class ChangeTagCombinationColorRequestHandler(
    TagEditorService tagEditorService,
    TagEditorLongUpdateTaskRunner tagEditorLongUpdateTaskRunner
    ) : IRequestHandler<ChangeTagCombinationColorRequest, Unit>
{
    public Task<Unit> Handle(ChangeTagCombinationColorRequest request, CancellationToken cancellationToken)
    {
        // The handler's cancellationToken is not forwarded; stopping the update depends on the
        // runner's own token.
        tagEditorLongUpdateTaskRunner.StartAndForget(
            TagEditorUpdateType.GroupList,
            request,
            "ChangeTagCombinationColor",
            "CancelTagCombinationChangeColor",
            "tagEditor.changeTagCombinationColorInProgress",
            "tagEditor.changeTagCombinationColorError",
            (userId, groupListId, updateCancellationToken) =>
                tagEditorService.ChangeTagCombinationColorAsync(groupListId, request.NewColor, userId, updateCancellationToken));

        // Returned before the update ends.
        return Task.FromResult(Unit.Default);
    }
}
