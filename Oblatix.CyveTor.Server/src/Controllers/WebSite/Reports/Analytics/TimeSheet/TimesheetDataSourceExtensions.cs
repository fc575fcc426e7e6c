/*
 * Turns an optional team id and a list of user strings into the data sources for a timesheet
 * report, with one source per user entry and the team source last. It returns null when there is
 * nothing to report on.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

public static class TimesheetDataSourceExtensions
{
    public static TimesheetDataSource[]? CreateDataSources(this int? teamId, string[]? userIds,
        IUserAccessor userAccessor)
    {
        var dataSources = (userIds ?? [])
            .Select(u =>
            {
                // A parsed UserId of 0 falls back to the current user with no environment; for
                // example, two such entries give two identical sources.
                var teamMember = TeamMember.Parse(u);
                if (teamMember.UserId != 0)
                {
                    return new TimesheetDataSource(TeamId: null, UserId: teamMember.UserId,
                        EnvironmentId: teamMember.EnvironmentId);
                }
                return new TimesheetDataSource(TeamId: null, UserId: userAccessor.User.UserId,
                    EnvironmentId: null);
            })
            .AppendIfNotNull(teamId != null
                ? new TimesheetDataSource(TeamId: teamId.Value, UserId: null, EnvironmentId: null)
                : null)
            .ToArray();
        
        // An empty result becomes null rather than an empty array.
        return dataSources.Any() ? dataSources : null;
    }
}
