/*
 * Builds day work summaries per group by reading the parameters and handing them to
 * DayWorkSummary.CreateGrouped. Each call is timed by a profiler task that is disposed when the
 * method exits.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;

public class DayWorkSummaryReader(DayWorkSummaryParametersReader parametersReader)
{
    public async Task<Dictionary<TGroup, DayWorkSummary[]>> GetAsync<TGroup>(DayWorkSummaryQuery<TGroup> query, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task(nameof(DayWorkSummaryReader) + "." + nameof(GetAsync));

        var parameters = await parametersReader.GetGroupedAsync(query, cancellationToken).ConfigureAwait(false);

        return DayWorkSummary.CreateGrouped(parameters);
    }
}

public static class DayWorkSummaryReaderExtensions
{
    public static async Task<DayWorkSummary[]?> GetSingleOrNullAsync<TGroup>(this DayWorkSummaryReader reader, DayWorkSummaryQuery<TGroup> query, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task(nameof(DayWorkSummaryReaderExtensions) + "." + nameof(GetSingleOrNullAsync));

        var data = await reader.GetAsync(query, cancellationToken).ConfigureAwait(false);

        // Gives null when no group has data. Single throws if more than one group comes back, so
        // this suits only queries that yield at most one group.
        return data.Any() ? data.Single().Value : null;
    }
}
