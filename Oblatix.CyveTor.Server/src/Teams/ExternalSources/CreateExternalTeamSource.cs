/*
 * Immutable request pairing an external team source name with its creation details.
 */
namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

public record CreateExternalTeamSource(string SourceName, string CreateTeamSourceDetails);
