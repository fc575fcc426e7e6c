namespace Oblatix.CyveTor.Shared.Teams;

/// <summary>
/// Where an external team comes from (e.g. an Active Directory group): the source's name and the
/// details its reader needs to find the team again.
/// </summary>
public record TeamSource(string Name, string Details);
