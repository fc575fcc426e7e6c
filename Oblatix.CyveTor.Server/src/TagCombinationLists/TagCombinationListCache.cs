/*
 * Caches each user's computed tag combination list in two LRU layers. One layer maps a user id to
 * a key tag and a content hash, and the other maps that hash to the list. A call is answered from
 * the cache only when the stored tag equals the one built now and the hash entry has not expired.
 * Otherwise createValue rebuilds the list and both layers are rewritten. Every read and write
 * happens under one lock, and each layer's expiry in seconds comes from its own setting.
 */
using System.Collections.Concurrent;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.TagCombinationLists;

public class TagCombinationListCache
{
    public static (string hash, string[] value) TagCombinationsWithHash(
        string[] tagCombinations)
    {
        return (CalculateHash(tagCombinations), tagCombinations);
    }
    
    /// <summary>
    /// Built once when the type is first used, pairing an empty list with the hash of that empty
    /// list.
    /// </summary>
    public static readonly (string hash, string[] value) DefaultTagCombinationsWithHash =
        TagCombinationsWithHash(Array.Empty<string>());
    
    // ReSharper disable once InconsistentNaming
    private record UserCacheKey(string tagCombinationListTimestamp, string username, int userId, string teamTimestamps);
            
    /// <summary>
    /// Holds user id to the tag the hash was built under plus the hash; a stale tag means the hash
    /// cannot be reused.
    /// </summary>
    private readonly LruCache<int, (UserCacheKey tag, string hash)> _tagCombinationHashByUser;
    /// <summary>
    /// Keyed by content hash, so users whose lists come out identical share one stored array.
    /// </summary>
    private readonly LruCache<string, string[]> _tagCombinationByHash;
    private readonly object _syncRoot = new();

    public TagCombinationListCache(IGlobalAppSettingsSnapshot snapshot)
    {
        var tagCombinationListUserCacheMaxAgeSeconds = snapshot.Get<int>("tagCombinations.tagCombinationListUserCache.maxAge");
        
        _tagCombinationHashByUser = new LruCache<int, (UserCacheKey, string)>(
            expiration: TimeSpan.FromSeconds(tagCombinationListUserCacheMaxAgeSeconds));
        
        var tagCombinationListCacheMaxAgeSeconds = snapshot.Get<int>("tagCombinations.tagCombinationListCache.maxAge");
        
        _tagCombinationByHash = new LruCache<string, string[]>(
            expiration: TimeSpan.FromSeconds(tagCombinationListCacheMaxAgeSeconds));
    }
    
    public (string hash, string[] value) GetOrCacheValue(
        RandomSequence tagCombinationListTimestamp,
        string[] tagCombinations,
        string username,
        int userId,
        Team[] userTeams,
        Func<string[], string, Team[], string[]> createValue)
    {
        lock (_syncRoot)
        {
            // Any change to the list timestamp, the username or any team's timestamp, including
            // team order, yields an unequal record and forces a rebuild.
            var userCacheKey = new UserCacheKey(
                tagCombinationListTimestamp.Format(),
                username,
                userId,
                string.Join(";", userTeams.Select(t => t.Timestamp))
            );

            // The user entry can survive while its hash entry has expired, since the two layers
            // age separately; that case also falls through to a rebuild.
            if (_tagCombinationHashByUser.TryGetValue(userId, out var cachedHashByUser)
                && cachedHashByUser.tag == userCacheKey
                && _tagCombinationByHash.TryGetValue(cachedHashByUser.hash, out var cachedValue))
            {
                return (cachedHashByUser.hash, cachedValue);
            }
        
            // createValue runs while the lock is held, so concurrent callers wait for it.
            var value = createValue(tagCombinations, username, userTeams);
            var hash = CalculateHash(value);
            
            _tagCombinationHashByUser[userId] = (userCacheKey, hash);
            _tagCombinationByHash[hash] = value;
            
            return (hash, value);
        }
    }
    
    private static string CalculateHash(params string[] tagCombinations)
    {
        // For ["a","b"] the hashed text is "a\nb".
        return HashHelper.GetHashAsBase64String(string.Join("\n", tagCombinations));
    }
}
