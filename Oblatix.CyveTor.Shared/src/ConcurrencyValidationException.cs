namespace Oblatix.CyveTor.Shared;

/// <summary>
/// The client's view is out of date (answered with 409 and the error code).
/// </summary>
public class ConcurrencyValidationException : ErrorCodeException
{
    public ConcurrencyValidationException(string message, string? errorCode = null, Exception? innerException = null)
        : base(message, errorCode, innerException)
    {
    }
}
