namespace CyveTor.Server.Plugins.Scoro.Reporting;

/// <summary>
/// A user on the Scoro side; note the field order differs from CyveTorUser.
/// </summary>
public record ScoroReportUser(string Username, int UserId);
