/*
 * Builds a team from an external source, given that source's details as a read-only JSON object
 * and the full list of server users.
 */
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

public interface IExternalSourceTeamReader
{
	Task<ExternalSourceTeam> GetAsync(ReadOnlyJsonObject teamSourceDetails, IReadOnlyList<ServerUser> allUsers, CancellationToken cancellationToken);
}
