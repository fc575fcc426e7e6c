namespace Oblatix.CyveTor.Shared;

/// <summary>
/// An error the client can act on, with a code ("Area/Reason") that is sent with the response.
/// </summary>
public class ErrorCodeException : Exception
{
    public ErrorCodeException(string message, string? errorCode = null, Exception? innerException = null)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
    }

    public string? ErrorCode { get; }
}
