using System.ComponentModel.DataAnnotations;

namespace Oblatix.CyveTor.Shared.Mediator;

/// <summary>
/// A request carried an argument that its handler cannot accept. It is a ValidationException, so
/// the server's exception middleware answers 400 Bad Request with the message.
/// </summary>
public class ArgumentValidationException : ValidationException
{
    public ArgumentValidationException(string message) : base(message)
    {
    }

    public ArgumentValidationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
