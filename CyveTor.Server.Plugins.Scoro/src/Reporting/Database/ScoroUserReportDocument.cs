namespace CyveTor.Server.Plugins.Scoro.Reporting.Database;

/// <summary>
/// Stored copy of the Scoro user of a report item.
/// </summary>
public record ScoroUserReportDocument(string Username, int UserId)
{
    public static ScoroUserReportDocument ToDocument(ScoroReportUser user) => new(user.Username, user.UserId);

    public ScoroReportUser FromDocument() => new(Username, UserId);
}

/// <summary>
/// Stored copy of the server's user of a report item.
/// </summary>
public record CyveTorUserDocument(int UserId, string Username)
{
    public static CyveTorUserDocument ToDocument(CyveTorUser user) => new(user.UserId, user.Username);

    public CyveTorUser FromDocument() => new(UserId, Username);
}
