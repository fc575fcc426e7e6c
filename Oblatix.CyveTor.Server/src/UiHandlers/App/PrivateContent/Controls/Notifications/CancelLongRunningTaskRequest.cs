/*
 * Lets a signed-in user cancel a long-running task by its single-instance key: the mediator
 * request reaches this handler, which passes the key to the cancellation manager and returns an
 * empty Unit result.
 */
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Controls.Notifications;

[UiRequest(UiRequestAccess.User)]
public record CancelLongRunningTaskRequest(string SingleInstanceKey) : IRequest<Unit>;


public class CancelLongRunningTaskRequestHandler :
    IRequestHandler<CancelLongRunningTaskRequest, Unit>
{
    private readonly LongRunningTaskCancellationManager _cancellationManager;

    public CancelLongRunningTaskRequestHandler(LongRunningTaskCancellationManager cancellationManager)
    {
        _cancellationManager = cancellationManager;
    }

    public async Task<Unit> Handle(CancelLongRunningTaskRequest request, CancellationToken cancellationToken)
    {
        // The incoming cancellation token is not passed on, so the cancel call depends only on the
        // key.
        await _cancellationManager.CancelTaskAsync(request.SingleInstanceKey).ConfigureAwait(false);

        return Unit.Value;
    }
}
