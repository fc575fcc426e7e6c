namespace Oblatix.CyveTor.Shared;

/// <summary>
/// The operation is not allowed in the current state (answered with 403).
/// </summary>
public class OperationValidationException : ErrorCodeException
{
    public OperationValidationException(string message, string? errorCode = null, Exception? innerException = null)
        : base(message, errorCode, innerException)
    {
    }
}
