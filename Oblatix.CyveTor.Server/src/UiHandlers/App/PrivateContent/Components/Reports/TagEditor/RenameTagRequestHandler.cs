/*
 * Starts a background rename of a single tag and returns at once. The Group update type makes the
 * runner map CommonId to each user's group id, and RenameTag then receives that id with the new
 * name. The outcome is reported through the notification keys, not through the returned Unit.
 */
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Task = System.Threading.Tasks.Task;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

public class RenameTagRequestHandler : IRequestHandler<RenameTagRequest, Unit>
{
    private readonly TagEditorService _tagEditorService;
    private readonly TagEditorLongUpdateTaskRunner _tagEditorLongUpdateTaskRunner;

    public RenameTagRequestHandler(TagEditorService tagEditorService, TagEditorLongUpdateTaskRunner tagEditorLongUpdateTaskRunner)
    {
        _tagEditorService = tagEditorService;
        _tagEditorLongUpdateTaskRunner = tagEditorLongUpdateTaskRunner;
    }

    public Task<Unit> Handle(RenameTagRequest request, CancellationToken cancellationToken)
    {
        _tagEditorLongUpdateTaskRunner.StartAndForget(TagEditorUpdateType.Group, request, "RenameTag", "CancelTagRename", "tagEditor.tagRenameInProgress", "tagEditor.tagRenameError",
            (userId, groupId, updateCancellationToken) => _tagEditorService.RenameTag(groupId, request.NewName, userId, updateCancellationToken));
        return Task.FromResult(Unit.Default);
    }
}
