/*
 * Applies Jira worklog changes one at a time, lazily as the caller enumerates, and yields one
 * report per update in input order. Which sides of an update are set decides whether it creates,
 * updates or deletes. Any exception, including a missing user mapping, is caught into that
 * update's report, so later updates still run.
 */
using System.Runtime.CompilerServices;
using CyveTor.Server.Plugins.Jira.DataAccess;

namespace CyveTor.Server.Plugins.Jira.Sync.Update;

public class JiraUpdater(DataProvider dataProvider)
{
    private readonly DataProvider _dataProvider = dataProvider;

    public async IAsyncEnumerable<JiraUpdateReport> UpdateAsync(JiraUpdate[] updates,
        Dictionary<string, int> cyveTorUserIdsByAccountIds, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var update in updates)
        {
            // The timestamp is taken before the Jira call, so it marks when the attempt began.
            var report = new JiraUpdateReport(update, null, Oblatix.CyveTor.Shared.TimeProviders.Clock.DateTimeUtcNow());

            try
            {
                // The before side's author wins, and an unmapped account throws and is reported.
                var cyveTorUserId = cyveTorUserIdsByAccountIds[update.Before?.Author?.AccountId ?? update.After!.Author!.AccountId!];

                if (update is { Before: null, After: not null })
                {
                    await _dataProvider.CreateWorkLogAsync(update.After, cyveTorUserId, cancellationToken).ConfigureAwait(false);
                }
                else if (update is { Before: not null, After: not null })
                {
                    await _dataProvider.UpdateWorkLogAsync(update.After, cyveTorUserId, cancellationToken).ConfigureAwait(false);
                }
                else if (update is { Before: not null, After: null })
                {
                    await _dataProvider.DeleteWorkLogAsync(update.Before.IssueKey, update.Before.Id, cyveTorUserId, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    throw new InvalidOperationException("Jira time entries not set");
                }
            }
            catch (Exception e)
            {
                report = report with { Exception = e };
            }

            yield return report;
        }
    }
}
