namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// Where a user comes from (a CyveTor account, a Windows identity, a test header): its type and key
/// identify the ServerUser.
/// </summary>
public interface IUserSource
{
    string UserType { get; }

    string UserKey { get; }

    string? Username { get; }

    /// <summary>
    /// Null when the source knows no details or does not answer within the timeout.
    /// </summary>
    Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>
    /// Only sources whose username is an e-mail address check anything here.
    /// </summary>
    bool ValidateEmail() => true;
}
