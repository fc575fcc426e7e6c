/*
 * Keeps one serialized content string per plugin and tenant user in a document database, with the
 * document id "pluginId/userId". Reads load every TagCombinationListDocument and filter in memory
 * by plugin id and owner. Saves and deletes take a keyed async lock on the same "pluginId/userId"
 * key, so their read-then-write steps for one plugin and user don't interleave with each other.
 * Configure tells the document database how to compute the id, index, owner and timestamp, and how
 * to rebuild those fields from stored metadata.
 */
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

[SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
public class TagCombinationListDatabase :
    IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;
    private readonly ITenantAccessor _tenantAccessor;
    /// <summary>
    /// Read through the accessor on every use, so each call sees the tenant current at that moment.
    /// </summary>
    private Tenant Tenant => _tenantAccessor.Tenant;

    /// <summary>
    /// Shared by SaveContentAsync and DeleteAsync only; GetContentAsync and GetETagAsync read
    /// without it.
    /// </summary>
    private readonly AsyncLockWithKey _updateLock = new(true);

    public TagCombinationListDatabase(
        DocumentDatabase documentDatabase,
        ITenantAccessor tenantAccessor)
    {
        _documentDatabase = documentDatabase;
        _tenantAccessor = tenantAccessor;
    }

    public async Task<TagCombinationListWithContent?> GetContentAsync(string pluginId, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task($"{nameof(TagCombinationListDatabase)}.GetAsync"))
        {
            var allTagCombinationLists = await _documentDatabase.GetAsync<TagCombinationListDocument>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if two documents match. With no user id, only documents whose
            // OwnerId is also null match.
            var tagCombinationListDocument = allTagCombinationLists.SingleOrDefault(x => x.PluginId == pluginId && x.OwnerId == Tenant.UserId);
            return tagCombinationListDocument?.CreateFromDocument();
        }
    }

    public async Task<TagCombinationListWithContent> SaveContentAsync(
        string content,
        string eTag,
        string pluginId,
        CancellationToken cancellationToken = default)
    {
        using (Profiler.Task($"{nameof(TagCombinationListDatabase)}.SaveAsync"))
        using (await _updateLock.LockAsync($"{pluginId}/{Tenant.UserId}", cancellationToken).ConfigureAwait(false))
        {
            var tenant = Tenant.UserId;

            var existing = await GetContentAsync(pluginId, cancellationToken).ConfigureAwait(false);
            // A missing document, or one with no timestamp yet, goes down the create path with a
            // fresh list built from the content and eTag.
            if (existing?.Timestamp == null)
            {
                var document = await _documentDatabase.CreateAsync(TagCombinationListWithContent.CreateNew(pluginId, content, eTag).CreateDocument(tenant), cancellationToken).ConfigureAwait(false);
                return document.CreateFromDocument();
            }

            // Guards against writing a document owned by another user; the mismatch surfaces as a
            // concurrency error.
            if (existing.OwnerId != tenant)
                throw new DBConcurrencyException($"Plugin tag combination {pluginId}/{tenant} not found");

            // The timestamp is kept from the existing document while content, ETag and update time
            // are replaced. The database derives the next timestamp through the function set in
            // Configure.
            var updatedDocument = await _documentDatabase.UpdateAsync((existing with { Content = content, ETag = eTag, UpdatedUtcTime = Clock.DateTimeUtcNow() }).CreateDocument(tenant), cancellationToken).ConfigureAwait(false);
            return updatedDocument.CreateFromDocument();
        }
    }

    public async Task DeleteAsync(string pluginId, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task($"{nameof(TagCombinationListDatabase)}.{nameof(DeleteAsync)}"))
        using (await _updateLock.LockAsync($"{pluginId}/{Tenant.UserId}", cancellationToken).ConfigureAwait(false))
        {
            var existing = await GetContentAsync(pluginId, cancellationToken).ConfigureAwait(false);
            // A missing or foreign document is a silent no-op, so repeated deletes don't fail.
            if (existing == null || existing.OwnerId != Tenant.UserId) return;

            // Builds the id the same way as SetComputedId in Configure. For example, plugin "p"
            // and user 7 give "p/7", and plugin "p" with no user gives "p".
            await _documentDatabase
                .DeleteAsync<TagCombinationListDocument>(DocumentQuery.All.WithIds(Tenant.UserId != null ? $"{pluginId}/{Tenant.UserId}" : pluginId ?? ""), cancellationToken);
        }
    }

    public async Task<string?> GetETagAsync(string pluginId, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task($"{nameof(TagCombinationListDatabase)}.GetAllAsync");

        var tenant = Tenant.UserId;
        // Reads metadata only. The owner is compared as a string because it is stored as
        // OwnerId.ToString(). The plugin id is recovered from the computed index, and
        // SingleOrDefaultAsync throws on more than one match.
        var result =
            await _documentDatabase
                .GetMetadataAsync<TagCombinationListDocument>(DocumentQuery.All, cancellationToken)
                .SingleOrDefaultAsync(d => d.Owner == tenant?.ToString() && TagCombinationListDocument.GetPluginIdFromComputedIndex(d.Index) == pluginId, cancellationToken)
                .ConfigureAwait(false);
        return result == null ? null : TagCombinationListDocument.GetETagComputedIndex(result.Index);
    }

    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken = default)
    {
        var tenant = Tenant.UserId;
        // Refuses to run without a user, because a null owner would match ownerless documents.
        if (tenant is null) throw new InvalidOperationException("Tenant should never be null when deleting all plugin tag combination lists");

        var allTagCombinationsLists = await _documentDatabase.GetAsync<TagCombinationListDocument>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
        // Each plugin goes through DeleteAsync, so each one takes its own lock and re-reads all
        // documents.
        foreach (var pluginId in allTagCombinationsLists.Where(lt => lt.OwnerId == tenant).Select(lt => lt.PluginId))
            await DeleteAsync(pluginId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The computed index packs the plugin id and ETag, and the owner is the user id as text. Each
    /// new timestamp is made by parsing the previous one and advancing it one step of
    /// RandomSequence. SetUpdateDocumentMetadata reverses these mappings: it parses the owner back
    /// with Convert.ToInt32 and unpacks the plugin id and ETag from the index.
    /// </summary>
    public void Configure() => _documentDatabase
        .Configure(DocumentConfiguration
            .Create<TagCombinationListDocument>()
            .SetDocumentType("StoredTagCombinationList")
            .SetComputedId(e => e.OwnerId != null ? $"{e.PluginId}/{e.OwnerId}" : e.PluginId ?? "")
            .SetComputedIndex(x => TagCombinationListDocument.GetComputedIndex(x.PluginId, x.ETag))
            .SetComputedOwner(lt => lt.OwnerId?.ToString())
            .SetComputedTimestamp(e => e.Timestamp, t => RandomSequence.Parse(t).Next().Format())
            .SetUpdatedUtcTime(e => e.UpdatedUtcTime)
            .SetContent(e => e.Content)
            .SetUpdateDocumentMetadata((d, dm) => d with
            {
                OwnerId = dm.Owner != null ? Convert.ToInt32(dm.Owner) : null,
                ETag = TagCombinationListDocument.GetETagComputedIndex(dm.Index),
                PluginId = TagCombinationListDocument.GetPluginIdFromComputedIndex(dm.Index),
                Timestamp = dm.Timestamp,
                UpdatedUtcTime = dm.UpdatedUtcTime
            }));
}
