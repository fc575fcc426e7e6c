namespace Oblatix.CyveTor.Shared;

/// <summary>
/// What is shown of an exception: its type and message, with the inner exceptions' messages
/// (an aggregate's or a wrapper's) joined in.
/// </summary>
public sealed record ExceptionInfo(string Type, string Message, string? StackTrace)
{
    public static ExceptionInfo? Create(Exception? exception)
    {
        if (exception is null)
            return null;

        var messages = new List<string>();
        for (var e = exception; e is not null; e = e.InnerException)
        {
            if (e is AggregateException aggregate && aggregate.InnerExceptions.Count > 1)
            {
                messages.AddRange(aggregate.InnerExceptions.Select(i => i.Message));
                break;
            }

            if (e is not AggregateException && !messages.Contains(e.Message))
                messages.Add(e.Message);
        }

        return new ExceptionInfo(exception.GetType().FullName ?? exception.GetType().Name, string.Join(" ", messages), exception.StackTrace);
    }
}
