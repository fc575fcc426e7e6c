/*
 * Converts a CyveTorUser into a record of its user id and username, and builds a CyveTorUser back
 * from those two values.
 */
using CyveTor.Server.Plugins.Jira.Reporting.EmailReports;

namespace CyveTor.Server.Plugins.Jira.Reporting.Database;

public record CyveTorUserDocument(int UserId, string Username)
{
    public static CyveTorUserDocument ToDocument(CyveTorUser user)
    {
        return new CyveTorUserDocument(
            user.UserId,
            user.Username!);
    }

    public CyveTorUser FromDocument()
    {
        return new CyveTorUser(UserId, Username);
    }
}
