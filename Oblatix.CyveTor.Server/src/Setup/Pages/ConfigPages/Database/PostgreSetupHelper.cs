/*
 * Formats the given host, port, database, user and password as a single connection string in the
 * library's key=value;... syntax.
 */
using System.Data.Common;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

public static class PostgreSetupHelper
{
    public static string BuildConnectionString(string host,
                                               int port,
                                               string databaseName,
                                               string username,
                                               string password)
    {
        // The generic builder stores each value under the exact key written here and quotes values
        // where needed.
        var builder = new DbConnectionStringBuilder
        {
            ["Server"] = host,
            ["Port"] = port,
            ["Database"] = databaseName,
            ["User Id"] = username,
            ["Password"] = password
        };

        return builder.ConnectionString;
    }
}
