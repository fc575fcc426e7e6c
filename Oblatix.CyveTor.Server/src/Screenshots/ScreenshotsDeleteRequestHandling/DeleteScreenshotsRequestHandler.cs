/*
 * Handles a screenshot deletion request by first awaiting the device cache for the user and
 * storage, then delegating to the delete service. The explicit sequence list is deleted before the
 * ToSequence deletion, and both run when both are set. If neither is set, the request does nothing
 * beyond the wait. The cancellation token flows through the wait and both deletes.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Screenshots.Caching;
using Oblatix.CyveTor.Shared.Screenshots.Caching.DeviceCache;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Screenshots.ScreenshotsDeleteRequestHandling;

public class DeleteScreenshotsRequestHandler : IRequestHandler<DeleteScreenshotsRequest, Unit>
{
    private readonly ScreenshotsDeleteService _screenshotsDeleteService;
    private readonly IScreenshotDeviceCacheReader _screenshotDeviceCacheReader;
    private readonly ILogger<DeleteScreenshotsRequestHandler> _logger;

    public DeleteScreenshotsRequestHandler(
        ScreenshotsDeleteService screenshotsDeleteService,
        IScreenshotDeviceCacheReader screenshotDeviceCacheReader,
        ILogger<DeleteScreenshotsRequestHandler> logger)
    {
        _screenshotsDeleteService = screenshotsDeleteService;
        _screenshotDeviceCacheReader = screenshotDeviceCacheReader;
        _logger = logger;
    }

    public async Task<Unit> Handle(DeleteScreenshotsRequest request, CancellationToken cancellationToken)
    {
        await ProcessRequestAsync(request, cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }

    private async Task ProcessRequestAsync(DeleteScreenshotsRequest request, CancellationToken cancellationToken)
    {
        await WaitForStorageSynchronizationAsync(new ScreenshotStorageDeviceKey(request.UserId, request.StorageId), cancellationToken).ConfigureAwait(false);

        // A non-null but empty array is still passed to the service. For example, Sequences [3, 5]
        // with ToSequence 10 deletes through the list first, then calls the range delete with 10.
        if (request.Sequences != null)
            await _screenshotsDeleteService.DeleteScreenshotsSequencesAsync(request.UserId, request.StorageId, request.Sequences, request.DeleteReason, cancellationToken).ConfigureAwait(false);
        if (request.ToSequence.HasValue)
            await _screenshotsDeleteService.DeleteScreenshotsToSequenceAsync(request.UserId, request.StorageId, request.ToSequence.Value, request.DeleteReason, cancellationToken).ConfigureAwait(false);
    }

    private async Task WaitForStorageSynchronizationAsync(ScreenshotStorageDeviceKey deviceKey, CancellationToken waitCancellationToken)
    {
        // The cache result is discarded, and the call is awaited only so that deletion waits for
        // it; if it throws or is cancelled, no deletion runs.
        await _screenshotDeviceCacheReader.GetDeviceCacheAsync(deviceKey, waitCancellationToken).ConfigureAwait(false);
    }
}
