/*
 * Reads, saves and filters the server-wide list of allowed tag combinations and manages where that
 * list comes from. The list is stored as one JSON document under a fixed id, and GetAsync and
 * SaveAsync convert between that JSON and TagCombinationListDocument. SetSourceSettingsAsync
 * commits new source settings under a lock. When the file path or source type changes, it empties
 * the stored list and then publishes a change notification. The two public combination getters
 * apply the allow-append setting and return a hash with the combinations. When no list is stored
 * they fall back to the cache's defaults, and the per-user getter narrows the list to the user and
 * their teams through the cache.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.TagCombinations.AllowedTags;
using Oblatix.CyveTor.Shared.Tags.TagsParser;
using Oblatix.CyveTor.Shared.Teams;
using System.Text.Json;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;

namespace Oblatix.CyveTor.Server.TagCombinationLists
{
    public class TagCombinationListService
    {
        private readonly TagCombinationListDatabase _tagCombinationListDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly TagCombinationListCache _tagCombinationListCache;
        private readonly GlobalAppSettings _appSettings;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly IObserver<TagCombinationListSourceSettingsChanged> _tagCombinationListSourceSettingsChangedObserver;
        /// <summary>
        /// Serializes SetSourceSettingsAsync within one service instance; the service is registered
        /// per lifetime scope, so separate scopes each hold their own lock.
        /// </summary>
        private readonly AsyncLock _combinationSettingsSyncRoot = new AsyncLock();
        /// <summary>
        /// Fixed id of the single stored list document; every read and save in this class uses it.
        /// </summary>
        private readonly string _serveTagCombinationsId = "serverTagCombinations";

        public TagCombinationListService(
            TagCombinationListDatabase tagCombinationListDatabase,
            TeamDatabase teamDatabase,
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            TagCombinationListCache tagCombinationListCache,
            IObserver<TagCombinationListSourceSettingsChanged> tagCombinationListSourceSettingsChangedObserver,
            GlobalAppSettings appSettings,
            IMultitenancySettings multitenancySettings)
        {
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _teamDatabase = teamDatabase;
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _tagCombinationListCache = tagCombinationListCache;
            _tagCombinationListSourceSettingsChangedObserver = tagCombinationListSourceSettingsChangedObserver;
            _appSettings = appSettings;
            _multitenancySettings = multitenancySettings;
        }
        public async Task<TagCombinationListDocument?> GetAsync(CancellationToken cancellationToken)
        {
            var tagCombinationList = await _tagCombinationListDatabase
                .GetContentAsync(_serveTagCombinationsId, cancellationToken)
                .ConfigureAwait(false);
            // No stored document means no list was ever saved; the getters below turn this null
            // into the cache's default combinations.
            if (tagCombinationList == null)
            {
                return null;
            }

            AllowedTagListContent? content = JsonSerializer.Deserialize<AllowedTagListContent>(tagCombinationList.Content, JsonOptions.Default);
            if (content == null)
            {
                // A literal JSON null deserializes to null, and it is treated as corrupt data
                // rather than as an empty list.
                throw new InvalidOperationException("Failed to deserialize AllowedTagListContent. Content: " + tagCombinationList.Content);
            }
            return new TagCombinationListDocument(content.TagCombinations, content.UnparsedTagCombinations, tagCombinationList.UpdatedUtcTime, tagCombinationList.Timestamp);
        }

        public async Task<TagCombinationListDocument> SaveAsync(Dictionary<string[], string[]> tagCombinations, CancellationToken cancellationToken)
        {
            // Authorization is checked before any parsing or writing.
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTagCombinationLists);

            var (parsedTagCombinations, unparsedTagCombinations) = TagCombinationListServiceHelper.GetTagCombinations(tagCombinations);

            AllowedTagListContent content = new AllowedTagListContent(parsedTagCombinations, unparsedTagCombinations);
            string contentString = JsonSerializer.Serialize(content, JsonOptions.Default);

            // Saved without an eTag and without comparing against the stored version, so the last
            // writer wins.
            var result = await _tagCombinationListDatabase
                .SaveContentAsync(contentString, eTag: null, _serveTagCombinationsId, cancellationToken)
                .ConfigureAwait(false);

            // The result is built from what the database returned rather than from the local
            // content, so the timestamp and content describe the stored version.
            AllowedTagListContent? resultContent = JsonSerializer.Deserialize<AllowedTagListContent>(result.Content, JsonOptions.Default);
            if (resultContent == null)
            {
                throw new InvalidOperationException("Failed to deserialize AllowedTagListContent. Content: " + result.Content);
            }
            return new TagCombinationListDocument(resultContent.TagCombinations, resultContent.UnparsedTagCombinations, result.UpdatedUtcTime, result.Timestamp);
        }

        public async Task SetSourceSettingsAsync(
            TagCombinationListSourceSettings sourceSettings,
            CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTagCombinationLists);

            // Held until the method returns, so the commit, the possible clearing save and the
            // notification all happen under the lock.
            using var updateLock = await _combinationSettingsSyncRoot.LockAsync(cancellationToken);

            // With multitenancy enabled the default updater is used; otherwise the updater for the
            // global scope is used.
            IGlobalAppSettingsUpdater updater = _multitenancySettings.Enabled
                ? await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
                : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

            bool sourceSettingsChanged;
            using (updater)
            {
                // Read before Update so the comparison below sees the old values.
                var existingSourceSettings = GetSourceSettings(updater);

                updater.Update("allowedTags.source", sourceSettings, UpdateOptions.Merge);

                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);

                // Ordinal string comparison, case-sensitive: Manual to File("a.txt") counts as a
                // change, File("a.txt") to File("a.txt") does not, and File("a.txt") to
                // File("A.txt") does.
                sourceSettingsChanged =
                    existingSourceSettings.SourceFilePath != sourceSettings.SourceFilePath ||
                    existingSourceSettings.SourceType != sourceSettings.SourceType;

                if (sourceSettingsChanged)
                {
                    // Replaces the stored list with one built from no entries, so data from the
                    // old source does not linger. It re-checks the same authorization. If this
                    // save throws, the settings are already committed and no notification is sent.
                    await SaveAsync(new Dictionary<string[], string[]>(), cancellationToken).ConfigureAwait(false);
                }
            }

            // pokud se soubor ani jeho typ nezměnil, není nutné refreshovat data klienta
            if (sourceSettingsChanged)
            {
                // Rx subjects call subscribers synchronously, so their handling runs before this
                // method releases the lock.
                _tagCombinationListSourceSettingsChangedObserver.OnNext(new TagCombinationListSourceSettingsChanged(sourceSettings));
            }
        }

        /// <summary>
        /// Public read through a fresh snapshot, with the same normalization as the private
        /// overload.
        /// </summary>
        public TagCombinationListSourceSettings GetSourceSettings()
        {
            var snapshot = _appSettings.GetSnapshot();
            return GetSourceSettings(snapshot);
        }

        /// <summary>
        /// Missing settings or an unknown source type become Manual, and Manual drops any stored
        /// path: stored {File, "x"} gives File("x"), and stored {Manual, "x"} gives Manual with a
        /// null path.
        /// </summary>
        private TagCombinationListSourceSettings GetSourceSettings(IGlobalAppSettingsSnapshot snapshot)
        {
            var settings = snapshot.Get<TagCombinationListSourceSettings>("allowedTags.source");
            if (settings == null)
            {
                return TagCombinationListSourceSettings.Default;
            }
            
            return settings.SourceType switch
            {
                TagCombinationListSourceType.Manual => TagCombinationListSourceSettings.Manual,
                TagCombinationListSourceType.File => TagCombinationListSourceSettings.File(settings.SourceFilePath),
                _ => TagCombinationListSourceSettings.Default
            };
        }

        /// <summary>
        /// Returns the full list regardless of user. The allow-append setting is applied to a new
        /// record made with "with", so the document GetAsync returned is left unchanged.
        /// </summary>
        public async Task<(string hash, string[] tagCombinations)> GetAllTagCombinationsAsync(CancellationToken cancellationToken)
        {
            var documentDto = await GetAsync(cancellationToken).ConfigureAwait(false);
            if (documentDto?.TagCombinations != null)
            {
                var updatedTags = TagCombinationListHelper.ApplyAllowAppendSettings(documentDto.TagCombinations, _appSettings.GetSnapshot().GetAllowAppendTags());
                documentDto = documentDto with { TagCombinations = updatedTags };
            }
            // The hash comes from the cache, for either the defaults or the adjusted combinations.
            return documentDto?.TagCombinations == null ? TagCombinationListCache.DefaultTagCombinationsWithHash : TagCombinationListCache.TagCombinationsWithHash(documentDto.TagCombinations);
        }

        public async Task<(string hash, string[] tagCombinations)> GetUserTagCombinationsAsync(int userId, string username, CancellationToken cancellationToken)
        {
            var documentDto = await GetAsync(cancellationToken).ConfigureAwait(false);
            if (documentDto?.TagCombinations != null)
            {
                var updatedTags = TagCombinationListHelper.ApplyAllowAppendSettings(documentDto.TagCombinations, _appSettings.GetSnapshot().GetAllowAppendTags());
                documentDto = documentDto with { TagCombinations = updatedTags };
            }
            return await GetUserTagCombinationsAsync(documentDto, userId, username, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Overload for callers that already hold a document, which skips the database read.
        /// </summary>
        public async Task<(string hash, string[] tagCombinations)> GetUserTagCombinationsAsync(
            TagCombinationListDocument? tagCombinationListDocument,
            int userId,
            string username,
            CancellationToken cancellationToken)
        {
            if (tagCombinationListDocument?.TagCombinations == null)
            {
                return TagCombinationListCache.DefaultTagCombinationsWithHash; // when not defined any tag combinations - allows to use all tag combinations
            }

            // Loads every team and keeps those that list the user as a member by id, so its cost
            // grows with the total number of teams.
            var teams = (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(t => t.Members.Any(m => m.UserId == userId)).ToArray();

            // The cache receives the document timestamp along with the user and their teams; the
            // lambda computes the filtered list when the cache needs it, and its team-name set
            // ignores case.
            return _tagCombinationListCache.GetOrCacheValue(
                tagCombinationListDocument.Timestamp,
                tagCombinationListDocument.TagCombinations,
                username,
                userId,
                teams,
                (tagCombinations, name, teams) => TagCombinations.GetForTeamOrUser(tagCombinations, name, teams.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase)));
        }
    }
}
