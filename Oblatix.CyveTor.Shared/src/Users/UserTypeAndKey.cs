namespace Oblatix.CyveTor.Shared.Users;

public static class UserTypeAndKey
{
    /// <summary>
    /// One string for a user type and key, e.g. "CyveTor:ann@example.com"; keys compare without case.
    /// </summary>
    public static string Format(string userType, string userKey)
    {
        return $"{userType}:{userKey?.ToLowerInvariant()}";
    }
}
