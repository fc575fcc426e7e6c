namespace Oblatix.CyveTor.Shared.Http.Exceptions;

/// <summary>An error whose message is meant for the user and may be shown as it is.</summary>
public class UserFriendlyException : Exception
{
    public UserFriendlyException(string message) : base(message)
    {
    }

    public UserFriendlyException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
