/*
 * A mediator request to delete a user's screenshots in one storage; Sequences and ToSequence are
 * optional and independent, and the reply is Unit.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Events;

namespace Oblatix.CyveTor.Server.Screenshots.ScreenshotsDeleteRequestHandling;

public record DeleteScreenshotsRequest(
    int UserId,
    string StorageId,
    long[]? Sequences,
    long? ToSequence,
    ScreenshotDeleteReason DeleteReason
) : IRequest<Unit>;
