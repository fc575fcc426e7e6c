/*
 * Holds the error code that is serialized as the body of error-code responses.
 */
namespace Oblatix.CyveTor.Server.ExceptionHandling;

public class ErrorResponse
{
    public string? ErrorCode { get; }

    public ErrorResponse(string? errorCode)
    {
        ErrorCode = errorCode;
    }
}
