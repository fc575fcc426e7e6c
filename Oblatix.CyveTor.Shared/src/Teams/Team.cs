namespace Oblatix.CyveTor.Shared.Teams;

/// <summary>
/// A team of users (or of single devices of users). Immutable: every change gives a new copy, which is
/// then saved through TeamDatabase. A team with a Source is kept in step with its external source.
/// </summary>
public record Team
{
    /// <summary>0 until the team is first saved.</summary>
    public int TeamId { get; init; }

    public string Name { get; init; } = "";

    public TeamMember[] Members { get; init; } = [];

    public TeamSource? Source { get; init; }

    /// <summary>The document version, for optimistic concurrency; null until saved.</summary>
    public string? Timestamp { get; init; }

    public static Team CreateNew(string name, TeamSource? source)
    {
        return new Team { Name = name ?? "", Source = source };
    }

    /// <summary>The same instance when the name does not change.</summary>
    public Team UpdateName(string name) => Name == name ? this : this with { Name = name ?? "" };

    /// <summary>Replaces the members; repeats are dropped.</summary>
    public Team SetMembers(IEnumerable<TeamMember> members) => this with { Members = members.Distinct().ToArray() };

    public Team AddMembers(IEnumerable<TeamMember> members) => SetMembers(Members.Concat(members));

    /// <summary>Removes the user with all their devices.</summary>
    public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };

    /// <summary>True when one of the members includes this user's device.</summary>
    public bool Includes(int userId, string? environmentId) => Members.Any(m => m.Includes(userId, environmentId));

    public virtual bool Equals(Team? other) =>
        other is not null && TeamId == other.TeamId && Name == other.Name && Timestamp == other.Timestamp
        && Equals(Source, other.Source) && Members.SequenceEqual(other.Members);

    public override int GetHashCode() => HashCode.Combine(TeamId, Name, Timestamp);
}
