/*
 * Deletes a single tag in the background. The handler queues a Group update whose callback calls
 * TagEditorService.DeleteTag with the id and user id the runner supplies, then returns without
 * awaiting it.
 */
using System.Reactive;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

[UiRequest(UiRequestAccess.User)]
public record DeleteTagRequest(int CommonId, int? UserId, int? TeamId)
    : IRequest<Unit>, ITagEditorUpdateRequest;

public class DeleteTagRequestHandler(
    TagEditorService tagEditorService,
    TagEditorLongUpdateTaskRunner tagEditorLongUpdateTaskRunner
    ) : IRequestHandler<DeleteTagRequest, Unit>
{
    public Task<Unit> Handle(DeleteTagRequest request, CancellationToken cancellationToken)
    {
        // Group, not GroupList, is what separates this from the combination delete; the request's
        // own cancellationToken plays no part in the update.
        tagEditorLongUpdateTaskRunner.StartAndForget(
            TagEditorUpdateType.Group,
            request,
            "DeleteTag",
            "CancelTagDelete",
            "tagEditor.tagDeleteInProgress",
            "tagEditor.tagDeleteError",
            (userId, groupId, updateCancellationToken) =>
                tagEditorService.DeleteTag(groupId, userId, updateCancellationToken));

        return Task.FromResult(Unit.Default);
    }
}
