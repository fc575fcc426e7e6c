/*
 * Starts a background rename of a tag combination and returns without waiting for it. The
 * GroupList update type makes the runner map CommonId to each user's group list id before
 * RenameTagCombination is called with that id.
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

public class RenameTagCombinationRequestHandler : IRequestHandler<RenameTagCombinationRequest, Unit>
{
    private readonly TagEditorService _tagEditorService;
    private readonly TagEditorLongUpdateTaskRunner _tagEditorLongUpdateTaskRunner;

    public RenameTagCombinationRequestHandler(TagEditorService tagEditorService, TagEditorLongUpdateTaskRunner tagEditorLongUpdateTaskRunner)
    {
        _tagEditorService = tagEditorService;
        _tagEditorLongUpdateTaskRunner = tagEditorLongUpdateTaskRunner;
    }

    public Task<Unit> Handle(RenameTagCombinationRequest request, CancellationToken cancellationToken)
    {
        _tagEditorLongUpdateTaskRunner.StartAndForget(TagEditorUpdateType.GroupList, request, "RenameTagCombination", "CancelTagCombinationRename", "tagEditor.tagCombinationRenameInProgress", "tagEditor.tagCombinationRenameError",
            (userId, groupListId, updateCancellationToken) => _tagEditorService.RenameTagCombination(groupListId, request.NewName, userId, updateCancellationToken));
        // Unit is returned before the rename finishes; progress and failures show up through the
        // in-progress notification keys, and the work gets its token from the long-running runner.
        return Task.FromResult(Unit.Default);
    }
}
