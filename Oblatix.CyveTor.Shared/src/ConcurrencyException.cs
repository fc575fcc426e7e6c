namespace Oblatix.CyveTor.Shared;

/// <summary>
/// Something changed meanwhile, so the operation was not done (answered with 409).
/// </summary>
public class ConcurrencyException : Exception
{
    public ConcurrencyException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
