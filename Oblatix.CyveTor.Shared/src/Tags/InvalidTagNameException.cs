namespace Oblatix.CyveTor.Shared.Tags;

public class InvalidTagNameException : Exception
{
    public InvalidTagNameException(string message) : base(message)
    {
    }
}
