namespace Oblatix.CyveTor.Shared.Users.Caching;

/// <summary>
/// The identity a request claims with the Test-User header when the server runs in test mode
/// (`testmode`). The header value is "userType:userKey[:username]", or only a username, which is taken
/// as a CyveTor user ("ann@example.com").
/// </summary>
public static class TestUser
{
    /// <summary>Null for a missing or empty header.</summary>
    public static IUserSource? CreateFromWebRequestHeaderValue(string? headerValue)
    {
        if (string.IsNullOrWhiteSpace(headerValue))
            return null;

        var parts = headerValue.Trim().Split(':', 3);
        if (parts.Length == 1)
            return new CyveTorUser(parts[0]);

        if (string.IsNullOrEmpty(parts[0]) || string.IsNullOrEmpty(parts[1]))
            return null;

        if (parts[0].Equals(ServerUser.UserTypes.CyveTor, StringComparison.OrdinalIgnoreCase))
            return new CyveTorUser(parts.Length > 2 ? parts[2] : parts[1]);

        return new Source(parts[0], parts[1], parts.Length > 2 ? parts[2] : parts[1]);
    }

    private sealed record Source(string UserType, string UserKey, string Username) : IUserSource
    {
        public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
            Task.FromResult<UserDetails?>(new UserDetails(Username, null));
    }
}
