/*
 * Reconciles local time entries against Jira worklogs into create, update and delete operations.
 * Both sides are keyed by account, day, comment and issue. A match with a different duration
 * becomes an update, and a remote entry with no match becomes a deletion. Local entries left
 * unmatched become creations, appended after the remote-driven ones.
 */
using CyveTor.Server.Plugins.Jira.DataAccess.Models;
using CyveTor.Server.Plugins.Jira.Sync.LocalTime;
using Oblatix.CyveTor.Shared.Helpers;

namespace CyveTor.Server.Plugins.Jira.Sync.Update;

public static class UpdateFactory
{
    public static JiraUpdate[] CreateUpdates(LocalTimeEntry[] localEntries, Worklog[] remoteEntries)
    {
        var updates = new List<JiraUpdate>();

        // Duplicate local keys make ToDictionary throw, and empty notes become null so they match
        // empty comments.
        var localTimeEntriesByKeys = localEntries.ToDictionary(lt => new TimeEntryKey(lt.JiraAccountId, lt.Date, string.IsNullOrEmpty(lt.Notes) ? null : lt.Notes, lt.IssueKey));

        foreach (var remoteEntry in remoteEntries)
        {
            var key = CreateKey(remoteEntry);

            if (localTimeEntriesByKeys.TryGetValue(key, out var localEntry))
            {
                var remoteDuration = Oblatix.CyveTor.Shared.Time.TimeSpanSeconds.FromSeconds(remoteEntry.TimeSpentSeconds);

                if (localEntry.Duration != remoteDuration)
                {
                    // This keeps the remote worklog's identity, and a Duration of 90 gives 5400
                    // TimeSpentSeconds.
                    updates.Add(new JiraUpdate(remoteEntry, remoteEntry with { TimeSpentSeconds = (int)(long)localEntry.Duration * 60 }));
                }

                localTimeEntriesByKeys.Remove(key);
            }
            else
            {
                updates.Add(new JiraUpdate(remoteEntry, null));
            }
        }

        updates.AddRange(localTimeEntriesByKeys.Select(x => new JiraUpdate(null, LocalTimeEntry.ToWorklog(x.Value))));

        return updates.ToArray();

        TimeEntryKey CreateKey(Worklog localTimeEntry)
        {
            return new TimeEntryKey(localTimeEntry.Author.AccountId, localTimeEntry.Started.ToDateOnly(), string.IsNullOrEmpty(localTimeEntry.Comment) ? null : localTimeEntry.Comment, localTimeEntry.IssueKey);
        }
    }

    private record TimeEntryKey(string JiraAccountId, DateOnly Date, string Description, string IssueKey);
}
