/*
 * Caches tag combination lists per user in two layers. A user id maps to a key and hash pair, and
 * the hash maps to the item array, so users whose lists come out identical share one array entry.
 * GetOrCacheValue rebuilds through the supplied factory in three cases: the user entry is missing,
 * its key no longer matches, or the hash entry is gone. One lock guards both caches.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Teams;
using System.Linq;

namespace Oblatix.CyveTor.Server.TagCombinationLists;

public class TagCombinationListCache
{
    /// <summary>
    /// Pairs a list with its hash without touching either cache; the same array instance is
    /// returned as items.
    /// </summary>
    public static (string hash, string[] items) TagCombinationsWithHash(string[] tagCombinations)
    {
        return (CalculateHash(tagCombinations), tagCombinations);
    }

    /// <summary>
    /// Shortcut for the default tag combinations with hash.
    /// </summary>
    public static readonly (string hash, string[] items) DefaultTagCombinationsWithHash =
        TagCombinationsWithHash(Array.Empty<string>());

    /// <summary>
    /// User id to the key the entry was built under plus the hash of the result; expiry is
    /// configured separately from the hash cache.
    /// </summary>
    private readonly LruCache<int, (UserCacheKey key, string hash)> _tagCombinationHashByUser;
    /// <summary>
    /// Hash to item array. Any user whose factory output joins to the same text points at the same
    /// entry.
    /// </summary>
    private readonly LruCache<string, string[]> _tagCombinationByHash;
    private readonly object _syncRoot = new();

    public TagCombinationListCache(IGlobalAppSettingsSnapshot snapshot)
    {
        _tagCombinationHashByUser = new LruCache<int, (UserCacheKey key, string hash)>(
            null,
            TimeSpan.FromSeconds(snapshot.Get<int>("tagCombinations.tagCombinationListUserCache.maxAge")));

        _tagCombinationByHash = new LruCache<string, string[]>(
            null,
            TimeSpan.FromSeconds(snapshot.Get<int>("tagCombinations.tagCombinationListCache.maxAge")));
    }

    public (string hash, string[] items) GetOrCacheValue(RandomSequence tagCombinationListTimestamp,
        string[] tagCombinations, string username, int userId, Team[] userTeams,
        Func<string[], string, Team[], string[]> createValue)
    {
        // The lookup across both caches and the two writes must happen as one step, or another
        // thread could replace a user entry between reading its hash and storing the items.
        lock (_syncRoot)
        {
            // Team timestamps are joined in array order. For example, teams stamped A and B give
            // "A;B", so any team change or reordering yields an unequal key.
            var userCacheKey = new UserCacheKey(
                tagCombinationListTimestamp.Format(),
                username,
                userId,
                string.Join(";", userTeams.Select(a => a.Timestamp)));

            // The third check covers the hash entry expiring on its own age while the user entry
            // is still valid.
            if (!_tagCombinationHashByUser.TryGetValue(userId, out var cachedHashContainer) ||
                cachedHashContainer.key != userCacheKey ||
                !_tagCombinationByHash.TryGetValue(cachedHashContainer.hash, out var cachedTagCombinations))
            {
                // The factory runs while the lock is held, so a slow factory delays every other
                // caller.
                cachedTagCombinations = createValue(tagCombinations, username, userTeams);
                cachedHashContainer = new(userCacheKey, CalculateHash(cachedTagCombinations));

                _tagCombinationHashByUser[userId] = cachedHashContainer;
                _tagCombinationByHash[cachedHashContainer.hash] = cachedTagCombinations;
            }

            return (cachedHashContainer.hash, cachedTagCombinations);
        }
    }

    private static string CalculateHash(params string[] items)
    {
        return HashHelper.GetHashAsBase64String(string.Join("\n", items));
    }

    /// <summary>
    /// Record value equality compares all four members, which is what the != check in
    /// GetOrCacheValue relies on.
    /// </summary>
    private record UserCacheKey(string tagCombinationListTimestamp, string username, int userId, string teamTimestamps);
}
