namespace CyveTor.Server.Plugins.Scoro.Reporting;

/// <summary>
/// A user on the CyveTor side, identified by numeric id and name.
/// </summary>
public record CyveTorUser(int UserId, string Username);
