/*
 * Result of a throttling wait: whether the request may run, an optional retry delay, and an action
 * Dispose runs to release a started request's slot; NotThrottled has no action.
 */
namespace Oblatix.CyveTor.Server.RequestThrottling;

public class RequestThrottlingWaitResult: IDisposable
{
    private readonly Action _dispose;
    
    public RequestThrottlingWaitResult(bool requestAllowed, int? retryAfter, Action dispose)
    {
        _dispose = dispose;
        RequestAllowed = requestAllowed;
        RetryAfter = retryAfter;
    }

    public bool RequestAllowed { get; }
    public int? RetryAfter { get; }

    public void Dispose()
    {
        _dispose?.Invoke();
    }

    public static RequestThrottlingWaitResult NotThrottled = new RequestThrottlingWaitResult(true, null, null);
}
