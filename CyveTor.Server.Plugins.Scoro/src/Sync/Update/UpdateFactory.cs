/*
 * Reconciles local time entries against Scoro time entries and returns the changes that would make
 * Scoro match. Local entries are indexed by a composite key, each remote entry is looked up and
 * consumed, and whatever local entries stay unmatched become additions.
 */
using Oblatix.CyveTor.Shared.Helpers;
using CyveTor.Server.Plugins.Scoro.DataAccess.Models;
using CyveTor.Server.Plugins.Scoro.Sync.LocalTime;

namespace CyveTor.Server.Plugins.Scoro.Sync.Update
{
    public static class UpdateFactory
    {
        /// <summary>
        /// Entries match only when user, day, description and event all agree; empty descriptions
        /// are stored as null, so "" and null count as equal.
        /// </summary>
        private record TimeEntryKey(
            int ScoroUserId,
            DateOnly Date,
            string? Description,
            int EventId
        );

        // Maps difference between local time and Scoro and returns updates for Scoro
        public static ScoroUpdate[] CreateUpdates(
            LocalTimeEntry[] localEntries,
            ScoroTimeEntry[] remoteEntries
        )
        {
            var result = new List<ScoroUpdate>();

            // ToDictionary throws an ArgumentException if two local entries produce the same key.
            Dictionary<TimeEntryKey, LocalTimeEntry> remainingLocalEntries =
                localEntries.ToDictionary(lt =>
                    new TimeEntryKey(
                        lt.ScoroUserId,
                        lt.Date,
                        string.IsNullOrEmpty(lt.Notes) ? null : lt.Notes,
                        lt.EventId
                    )
                );

            foreach (var remoteEntry in remoteEntries)
            {
                // A matched local entry is removed, so a second remote entry with the same key
                // goes to the else branch.
                if (remainingLocalEntries.TryGetValue(CreateKey(remoteEntry), out var localToMatch))
                {
                    if (localToMatch.Duration != remoteEntry.Duration)
                    {
                        // Only the duration is replaced; the original remote entry is kept
                        // alongside it.
                        result.Add(new(remoteEntry, remoteEntry with { Duration = localToMatch.Duration }));
                    }
                    remainingLocalEntries.Remove(CreateKey(remoteEntry));
                }
                else
                {
                    // A remote entry with no local counterpart yields a pair with no new value.
                    result.Add(new(remoteEntry, null));
                }
            }

            // Leftover local entries become pairs with no old value, with a marker added to their
            // notes: "Meeting" becomes "Meeting [CyveTor]", and empty notes become "[CyveTor]".
            result.AddRange(
                remainingLocalEntries.Select(x => new ScoroUpdate(
                    null,
                    ScoroTimeEntry.FromLocal(
                        x.Value with { Notes = string.IsNullOrEmpty(x.Value.Notes) ? "[CyveTor]" : $"{x.Value.Notes} [CyveTor]" }
                    )
                ))
            );

            return result.ToArray();
        }

        /// <summary>
        /// Only the date part of StartDateTime is used, so the time of day does not affect
        /// matching.
        /// </summary>
        private static TimeEntryKey CreateKey(ScoroTimeEntry localTimeEntry)
        {
            return new TimeEntryKey(
                localTimeEntry.UserId,
                localTimeEntry.StartDateTime.ToDateOnly(),
                string.IsNullOrEmpty(localTimeEntry.Description) ? null : localTimeEntry.Description,
                localTimeEntry.EventId
            );
        }
    }
}
