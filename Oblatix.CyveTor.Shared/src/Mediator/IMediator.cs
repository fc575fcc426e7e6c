namespace Oblatix.CyveTor.Shared.Mediator;

/// <summary>
/// Sends a request to the handler registered for its type and returns the handler's answer.
/// </summary>
public interface IMediator
{
    Task<TResponse> SendAsync<TResponse>(IRequest<TResponse> request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a request whose type is known only at run time; the answer is boxed.
    /// </summary>
    Task<object> SendAsync(object request, CancellationToken cancellationToken = default);
}
