namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// Which users IUserDatabase.GetAsync returns. All gives every user, archived ones included and users
/// marked deleted left out; the With methods narrow it down.
/// </summary>
public record UserDatabaseQuery
{
    public static readonly UserDatabaseQuery All = new();

    public bool IncludeArchived { get; init; } = true;

    public bool IncludeMarkedAsDeleted { get; init; }

    /// <summary>Null for any user id.</summary>
    public IReadOnlyCollection<int>? UserIds { get; init; }

    public string? UserType { get; init; }

    /// <summary>Compared without case.</summary>
    public string? UserKey { get; init; }

    public UserDatabaseQuery WithUserId(int userId) => this with { UserIds = [userId] };

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserIds(IEnumerable<int> userIds) => this with { UserIds = userIds.ToArray() };

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    public bool Matches(ServerUser user)
    {
        if (!IncludeArchived && user.IsArchived)
            return false;
        if (!IncludeMarkedAsDeleted && user.Deleted)
            return false;
        if (UserIds != null && !UserIds.Contains(user.UserId))
            return false;
        if (UserType != null && !string.Equals(UserType, user.UserType, StringComparison.OrdinalIgnoreCase))
            return false;
        if (UserKey != null && !string.Equals(UserKey, user.UserKey, StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }
}
