namespace Oblatix.CyveTor.Shared.Teams;

/// <summary>
/// A member of a team: a user with all of their devices (EnvironmentId null), or one device of a user.
/// </summary>
public record TeamMember(int UserId, string? EnvironmentId = null)
{
    /// <summary>
    /// True for the member's own user and, when the member is bound to a device, only for that device.
    /// </summary>
    public bool Includes(int userId, string? environmentId)
    {
        return UserId == userId && (EnvironmentId == null || string.Equals(EnvironmentId, environmentId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>"userId" or "userId;environmentId"; an empty or non-numeric user id gives 0 (the caller
    /// decides whom that means), an empty environment id gives null.</summary>
    public static TeamMember Parse(string value)
    {
        value ??= "";
        var separatorIndex = value.IndexOf(';');
        var userIdPart = separatorIndex < 0 ? value : value[..separatorIndex];
        var environmentId = separatorIndex < 0 ? null : value[(separatorIndex + 1)..].Trim();
        int.TryParse(userIdPart.Trim(), out var userId);
        return new TeamMember(userId, string.IsNullOrEmpty(environmentId) ? null : environmentId);
    }

    public string Format() => EnvironmentId == null ? UserId.ToString() : $"{UserId};{EnvironmentId}";

    public override string ToString() => Format();
}
