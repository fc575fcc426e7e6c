using System.Net.Mail;
using System.Security.Claims;

namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A user of the server's own sign-in (type "CyveTor"): the username is an e-mail address and, lowered,
/// the user key. The secrets are plain here; UserService stores them hashed or encrypted.
/// </summary>
public record CyveTorUser(
    string Username,
    string? DisplayName = null,
    string? Password = null,
    string? Token = null,
    string? CookieSecret = null,
    string? LockSecret = null,
    string? PasswordResetSecret = null) : IUserSource
{
    /// <summary>
    /// A forgotten-password request: the user, the new reset secret and when it was made.
    /// </summary>
    public CyveTorUser(string username, string passwordResetSecret, DateTime passwordResetDate)
        : this(username, PasswordResetSecret: passwordResetSecret)
    {
        PasswordResetDate = passwordResetDate;
    }

    public DateTime? PasswordResetDate { get; init; }

    public string UserType => ServerUser.UserTypes.CyveTor;

    public string UserKey => Username?.ToLowerInvariant() ?? "";

    /// <summary>
    /// From the identity of a signed-in request: the NameIdentifier claim holds the user key, the Name
    /// claim the display name.
    /// </summary>
    public static CyveTorUser Create(ClaimsIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var userKey = identity.FindFirst(ClaimTypes.NameIdentifier)?.Value
                      ?? throw new UnauthorizedAccessException("The identity has no user key.");
        return new CyveTorUser(userKey, identity.FindFirst(ClaimTypes.Name)?.Value);
    }

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        return Task.FromResult<UserDetails?>(new UserDetails(DisplayName, Username));
    }

    /// <summary>
    /// The username must be a plain e-mail address ("ann@example.com", no display-name part).
    /// </summary>
    public bool ValidateEmail()
    {
        if (string.IsNullOrWhiteSpace(Username) || Username.Trim() != Username)
            return false;
        try
        {
            var address = new MailAddress(Username);
            return address.Address == Username;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
