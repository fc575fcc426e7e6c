/*
 * Deletes a tag combination in the background. The handler queues a GroupList update on the
 * long-update runner and returns without waiting. Unlike the color handlers, the request carries
 * only the id and the user or team scope, and the callback calls DeleteTagCombination.
 */
using System.Reactive;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

[UiRequest(UiRequestAccess.User)]
public record DeleteTagCombinationRequest(int CommonId, int? UserId, int? TeamId)
    : IRequest<Unit>, ITagEditorUpdateRequest;

public class DeleteTagCombinationRequestHandler(
    TagEditorService tagEditorService,
    TagEditorLongUpdateTaskRunner tagEditorLongUpdateTaskRunner
    ) : IRequestHandler<DeleteTagCombinationRequest, Unit>
{
    public Task<Unit> Handle(DeleteTagCombinationRequest request, CancellationToken cancellationToken)
    {
        // Returning does not mean the combination is gone; the delete runs later under the
        // runner's token.
        tagEditorLongUpdateTaskRunner.StartAndForget(
            TagEditorUpdateType.GroupList,
            request,
            "DeleteTagCombination",
            "CancelTagCombinationDelete",
            "tagEditor.tagCombinationDeleteInProgress",
            "tagEditor.tagCombinationDeleteError",
            (userId, groupListId, updateCancellationToken) =>
                tagEditorService.DeleteTagCombination(groupListId, userId, updateCancellationToken));

        return Task.FromResult(Unit.Default);
    }
}
