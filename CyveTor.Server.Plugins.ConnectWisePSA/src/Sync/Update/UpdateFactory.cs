/*
 * Compares local time entries with ConnectWise time entries and produces a list of creates,
 * updates and deletes. Both sides are reduced to one key of user, charge target, date and notes.
 * Local entries go into a dictionary. Each remote entry either claims and removes its match or
 * becomes a delete, and whatever locals remain become creates.
 */
using Connectwise.Model;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Sync.Update;

public static class UpdateFactory
{
    /// <summary>
    /// Record equality lets this serve as a dictionary key, so all five fields must agree for
    /// entries to pair up.
    /// </summary>
    private record TimeEntryKey(
    string UserIdentifier,
    int? ChargeToId,
    TimeEntry.ChargeToTypeEnum? ChargeToType,
    DateOnly Date,
    string Notes)
    {
    }

    public static ConnectWiseUpdate[] CreateUpdates(LocalTimeEntry[] localEntries, TimeEntry[] remoteEntries)
    {
        // Although named for remotes, this holds local entries. ToDictionary throws if two of them
        // share a key. Empty notes become null to match CreateKey.
        var remoteLookup = localEntries.ToDictionary((lt) => new TimeEntryKey(
            lt.ConnectWiseUserId,
            lt.ChargeToId,
            lt.ChargeToType,
            lt.Date,
            string.IsNullOrEmpty(lt.Notes) ? null : lt.Notes));


        List<ConnectWiseUpdate> updates = [];

        foreach (var remote in remoteEntries)
        {
            var key = CreateKey(remote);

            // Value throws if the remote entry has no hours.
            var remoteRounded = CreateRounded(remote.ActualHours.Value);

            if (remoteLookup.TryGetValue(key, out var localEntry))
            {
                // Both sides are rounded to two decimals, so 1.504 local hours against 1.50 remote
                // count as equal and produce no update.
                if (CreateRounded(localEntry.Duration.TotalHours) != remoteRounded)
                {
                    // Duration differs
                    var copy = JsonConvert.DeserializeObject<TimeEntry>(remote.ToJson())!;
                    // The JSON round-trip makes a separate object, so Before keeps the remote
                    // values while the copy takes the unrounded local hours.
                    copy.ActualHours = localEntry.Duration.TotalHours;

                    updates.Add(new ConnectWiseUpdate(Before: remote, After: copy));
                }

                // Removing the match makes a later remote entry with the same key a delete, and
                // leaves only unmatched locals for the creates.
                remoteLookup.Remove(key);
                continue;
            }

            // A remote entry with no local match becomes a delete, with After null.
            updates.Add(new ConnectWiseUpdate(Before: remote, After: null));
        }


        // Each leftover local entry becomes a create, with " [CyveTor]" appended to its notes, or
        // as the whole note when empty.
        updates.AddRange(remoteLookup.Select((x) =>
        new ConnectWiseUpdate(
            Before: null,
            After: LocalTimeEntry.ToTimeEntry(x.Value with
            {
                Notes = string.IsNullOrEmpty(x.Value.Notes) ? " [CyveTor]" : x.Value.Notes + " [CyveTor]",
            }))));


        return updates.ToArray();
    }

    private static TimeEntryKey CreateKey(TimeEntry localTimeEntry)
    {
        return new TimeEntryKey(
            localTimeEntry.Member.Identifier,
            localTimeEntry.ChargeToId,
            localTimeEntry.ChargeToType,
            DateOnly.FromDateTime(localTimeEntry.TimeStart),
            string.IsNullOrEmpty(localTimeEntry.Notes) ? null : localTimeEntry.Notes);
    }

    private static decimal CreateRounded(double value)
    {
        return (decimal)Math.Round(value, 2);
    }
}
