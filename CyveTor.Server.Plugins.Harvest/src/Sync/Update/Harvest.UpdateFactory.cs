/*
 * Reconciles local time entries with remote Harvest entries into HarvestUpdate pairs of the remote
 * entry and what it should become, with null on the missing side. Entries match on user, project,
 * task, date and notes, with empty notes treated as null, and hours are compared after rounding to
 * two decimals. Grouped mode updates hours in place, while ungrouped mode pairs entries one to one
 * and otherwise deletes and recreates.
 */
using CyveTor.Server.Plugins.Harvest.DataAccess.Models;
using CyveTor.Server.Plugins.Harvest.Sync.LocalTime;

namespace CyveTor.Server.Plugins.Harvest.Sync.Update;

public static class UpdateFactory
{
  public static HarvestUpdate[] CreateUpdates(LocalTimeEntry[] localEntries, TimeEntry[] remoteEntries, bool groupedTimeEntriesByDay)
  {
    if (groupedTimeEntriesByDay)
      return CreateGroupedByDay(localEntries, remoteEntries).ToArray();
    else
      return CreateUngrouped(localEntries, remoteEntries).ToArray();
  }

  private static List<HarvestUpdate> CreateGroupedByDay(LocalTimeEntry[] localEntries, TimeEntry[] remoteEntries)
  {
    // Each local key must be unique, because ToDictionary throws on a duplicate key.
    Dictionary<TimeEntryKey, LocalTimeEntry> localTimeEntries = localEntries
      .ToDictionary(lt => new TimeEntryKey(lt.HarvestUserId, lt.ProjectId, lt.TaskId, lt.Date, string.IsNullOrEmpty(lt.Notes) ? null : lt.Notes));

    List<HarvestUpdate> updates = [];

    foreach (TimeEntry remote in remoteEntries)
    {
      // Stripping the suffix lets a remote note "Fix [CyveTor]" match a local "Fix". A bare "
      // [CyveTor]" becomes empty and so matches null notes.
      TimeEntryKey key = CreateKey(remote with { Notes = StripMarker(remote.Notes) });
      decimal remoteDuration = CreateRounded(remote.Hours);
      if (localTimeEntries.TryGetValue(key, out LocalTimeEntry? local))
      {
        // Rounding ignores tiny drift: 1.004 h and 1.0 h both give 1.00, so no update is made.
        if (CreateRounded(local.Duration.TotalHours) != remoteDuration)
        {
          // The new times start at midnight and span the duration, so 1.5 h ends at 01:30.
          updates.Add(new HarvestUpdate(remote, remote with { Hours = local.Duration.TotalHours, StartTime = TimeOnly.MinValue, EndTime = TimeOnly.MinValue.AddHours(local.Duration.TotalHours) }));
        }

        localTimeEntries.Remove(key);
      }
      else
      {
        // Remove from harvest if now longer present in CyveTor
        updates.Add(new(remote, null));
      }
    }

    // Unmatched local entries become creations, tagged with the suffix that StripMarker removes on
    // the next sync.
    updates.AddRange(localTimeEntries.Select(x => new HarvestUpdate(null, LocalTimeEntry.ToTimeEntry(x.Value with { Notes = string.IsNullOrEmpty(x.Value.Notes) ? " [CyveTor]" : $"{x.Value.Notes} [CyveTor]" }))));

    return updates;
  }

  private static List<HarvestUpdate> CreateUngrouped(LocalTimeEntry[] localEntries, TimeEntry[] remoteEntries)
  {
    Dictionary<TimeEntryKey, List<LocalTimeEntry>> localTimeEntries = localEntries
      .GroupBy(lt => new TimeEntryKey(lt.HarvestUserId, lt.ProjectId, lt.TaskId, lt.Date, string.IsNullOrEmpty(lt.Notes) ? null : lt.Notes))
      .ToDictionary(gk => gk.Key, gv => gv.ToList());

    List<TimeEntry> remainingTimeEntries = remoteEntries.ToList();
    foreach (TimeEntry remote in remoteEntries)
    {
      TimeEntryKey key = CreateKey(remote);
      decimal remoteDuration = CreateRounded(remote.Hours);
      if (localTimeEntries.TryGetValue(key, out List<LocalTimeEntry>? cyveTorList))
      {
        // A remote entry is kept only if a local entry with the same key has equal rounded hours.
        // Both are then removed, so each entry matches at most once.
        LocalTimeEntry? local = cyveTorList.FirstOrDefault(x => CreateRounded(x.Duration.TotalHours) == remoteDuration);
        if (local != null)
        {
          localTimeEntries[key].Remove(local);
          remainingTimeEntries.Remove(remote);
        }
      }
    }

    List<HarvestUpdate> updates = [];
    // Leftover remote entries are deleted and leftover local ones are created, so a changed
    // duration becomes a delete plus a create.
    updates.AddRange(remainingTimeEntries.Select(remote => new HarvestUpdate(remote, null)));
    updates.AddRange(localTimeEntries.SelectMany(cyveTorEntries => cyveTorEntries.Value.Select(local => new HarvestUpdate(null, LocalTimeEntry.ToTimeEntry(local)))));

    return updates;
  }

  private static TimeEntryKey CreateKey(TimeEntry localTimeEntry)
  {
    return new TimeEntryKey(localTimeEntry.UserId, localTimeEntry.ProjectId, localTimeEntry.TaskId, localTimeEntry.SpentDate, string.IsNullOrEmpty(localTimeEntry.Notes) ? null : localTimeEntry.Notes);
  }

  private static string? StripMarker(string? notes)
  {
    const string marker = " [CyveTor]";
    return notes != null && notes.EndsWith(marker, StringComparison.Ordinal) ? notes[..^marker.Length] : notes;
  }

  private static decimal CreateRounded(double value)
  {
    return (decimal)Math.Round(value, 2);
  }

  private record TimeEntryKey(long UserId, long ProjectId, long TaskId, DateOnly Date, string? Notes);
}
