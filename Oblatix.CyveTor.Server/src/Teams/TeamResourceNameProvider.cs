/*
 * Turns team resource ids into display names for ResourceType.Team. It loads every team once into
 * a dictionary keyed by TeamId. Each resource id is parsed as an int. Ids that don't parse or
 * match no team map to "(unknown team)".
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.Teams;

[ServiceProvider(ResourceType.Team)]
public class TeamResourceNameProvider(TeamDatabase teamDatabase) : IResourceNameProvider
{
	public async Task<Dictionary<string, string>> GetResourceNamesAsync(IEnumerable<string> resourceIds, CancellationToken cancellationToken)
	{
		// ToDictionary throws if two teams share a TeamId.
		var teams = (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(t => t.TeamId);

		// Duplicate resource ids would throw when the result dictionary is built.
		return resourceIds
			.Select(rid => new
			{
				ResourceId = rid,
				TeamId = ConvertToTeamId(rid)
			})
			.Select(x => new
			{
				x.ResourceId,
				Team = x.TeamId == null ? null : teams.GetValueOrDefault(x.TeamId.Value)
			})
			.ToDictionary(x => x.ResourceId, x => x.Team == null ? "(unknown team)" : x.Team.Name);
	}

	int? ConvertToTeamId(string resourceId)
	{
		// For example, "12" becomes 12, while "abc" returns null.
		if (!int.TryParse(resourceId, out var teamId))
		{
			return null;
		}

		return teamId;
	}
}
