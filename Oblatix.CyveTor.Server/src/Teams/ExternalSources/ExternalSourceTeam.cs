/*
 * Immutable team read from an external source, with its member user ids.
 */
namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

public record ExternalSourceTeam(string Name, IReadOnlySet<int> UserIds);
