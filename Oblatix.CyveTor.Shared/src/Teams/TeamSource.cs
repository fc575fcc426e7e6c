using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Shared.Teams;

/// <summary>
/// Where an external team comes from (e.g. an Active Directory group): the source's name and the
/// details its reader needs to find the team again.
/// </summary>
public record TeamSource(string Name, ReadOnlyJsonObject Details)
{
    public virtual bool Equals(TeamSource? other) =>
        other is not null && Name == other.Name && Details?.ToJson() == other.Details?.ToJson();

    public override int GetHashCode() => Name?.GetHashCode() ?? 0;
}
