namespace Oblatix.CyveTor.Shared.Helpers;

public static class ExceptionExtensions
{
    /// <summary>
    /// True when the exception is a cancellation caused by <paramref name="cancellationToken"/>
    /// (the token is cancelled and the exception, or one inside it, is an OperationCanceledException).
    /// </summary>
    public static bool IsCancelledBy(this Exception exception, CancellationToken cancellationToken)
    {
        if (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        for (var e = exception; e is not null; e = e.InnerException)
        {
            if (e is OperationCanceledException)
            {
                return true;
            }

            if (e is AggregateException aggregate && aggregate.InnerExceptions.Any(i => i.IsCancelledBy(cancellationToken)))
            {
                return true;
            }
        }

        return false;
    }
}
