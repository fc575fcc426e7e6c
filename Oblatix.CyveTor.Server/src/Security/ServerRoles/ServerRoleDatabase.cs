/*
 * Stores which members hold which server role on which resource, as ServerRoleMemberDto documents
 * whose id and index are built from role, resource type, resource id and member. Each write method
 * opens its own transaction; the add and set paths first read the current members through the
 * computed index. After committing, a write pushes the shared ServerRoleMembersUpdated instance to
 * the observer, and only if something changed. Reads go straight to the database or through an
 * open transaction, and Configure tells the document store how to build and unpack the ids.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Security.ServerRoles;

public class ServerRoleDatabase : IDocumentDatabase
{
    /// <summary>
    /// The event carries no data, so a single shared instance serves every notification.
    /// </summary>
    private static readonly ServerRoleMembersUpdated ServerRoleMembersUpdatedInstance = new();
    private readonly DocumentDatabase _documentDatabase;
    private readonly IObserver<ServerRoleMembersUpdated> _serverRoleMembersUpdatedObserver;

    public ServerRoleDatabase(DocumentDatabase documentDatabase, IObserver<ServerRoleMembersUpdated> serverRoleMembersUpdatedObserver)
    {
        _documentDatabase = documentDatabase;
        _serverRoleMembersUpdatedObserver = serverRoleMembersUpdatedObserver;
    }

    /// <summary>
    /// Scans every membership document, because the index is keyed by role and resource rather than
    /// by member. It then deletes the matches for userId across all roles and resources in one
    /// transaction.
    /// </summary>
    public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("ServerRoleDatabase.RemoveUserFromAllServerRoles");
        using (var transaction = await _documentDatabase.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
        {
            var currentMembers = await transaction
                .GetAsync<ServerRoleMemberDto>(DocumentQuery.All, cancellationToken)
                .ToArrayAsync(cancellationToken)
                .ConfigureAwait(false);
            var memberIdsToRemove = currentMembers
                .Where(x => x.MemberId == userId)
                .Select(x => ServerRoleMemberDto.GetComputedId(x.ServerRoleId, x.ResourceType, x.ResourceId, x.MemberId))
                .ToArray();

            var deleteCount = 0;
            // With no matching rows the delete is skipped, but the transaction is still committed
            // and no event is raised.
            if (memberIdsToRemove.Length != 0)
            {
                deleteCount = await transaction.DeleteAsync<ServerRoleMemberDto>(DocumentQuery.All.WithIds(memberIdsToRemove), cancellationToken).ConfigureAwait(false);
            }

            // The event is raised only after the commit, so a commit that throws never reaches
            // OnNext.
            await transaction.CommitAsync(cancellationToken);
            if (deleteCount > 0)
            {
                _serverRoleMembersUpdatedObserver.OnNext(ServerRoleMembersUpdatedInstance);
            }
        }
    }

    /// <summary>
    /// Adds only ids not already in the role, and Except also drops duplicates: memberIds [3, 5, 5]
    /// with existing [5] inserts just 3. An empty array returns before any transaction is opened.
    /// </summary>
    public async Task AddMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, params int[] memberIds)
    {
        using var profiler = Profiler.Task("ServerRoleDatabase.AddMembers");
        if (memberIds.Length == 0)
        {
            return;
        }

        using (var transaction = await _documentDatabase.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
        {
            var existingMemberIds = await GetServerRoleMembersAsync(transaction, resourceRoleKey, cancellationToken).ConfigureAwait(false);
            var membersToAdd = memberIds
                .Except(existingMemberIds)
                .ToArray();
            if (membersToAdd.Any())
            {
                await InsertServerRoleMembersAsync(transaction, resourceRoleKey, cancellationToken, membersToAdd).ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken);
            if (membersToAdd.Any())
            {
                _serverRoleMembersUpdatedObserver.OnNext(ServerRoleMembersUpdatedInstance);
            }
        }
    }

    /// <summary>
    /// Makes the role's members exactly memberIds in one transaction, removing listed-absent ids
    /// and adding missing ones. Example: existing [1, 2] with memberIds [2, 3] removes 1 and adds
    /// 3. There is no empty shortcut here, so an empty array removes every member of the role on
    /// that resource.
    /// </summary>
    public async Task SetMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, params int[] memberIds)
    {
        using var profiler = Profiler.Task("ServerRoleDatabase.SetMembers");
        using (var transaction = await _documentDatabase.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
        {
            var existingMemberIds = await GetServerRoleMembersAsync(transaction, resourceRoleKey, cancellationToken).ConfigureAwait(false);

            var membersToRemove = existingMemberIds
                .Except(memberIds)
                .ToArray();
            if (membersToRemove.Any())
            {
                await RemoveServerRoleMembersInBatchAsync(transaction, resourceRoleKey, cancellationToken, membersToRemove).ConfigureAwait(false);
            }

            var membersToAdd = memberIds
                .Except(existingMemberIds)
                .ToArray();
            if (membersToAdd.Any())
            {
                await InsertServerRoleMembersAsync(transaction, resourceRoleKey, cancellationToken, membersToAdd).ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken);
            // One event covers both removals and additions; none is raised when the sets were
            // already equal.
            if (membersToRemove.Any() || membersToAdd.Any())
            {
                _serverRoleMembersUpdatedObserver.OnNext(ServerRoleMembersUpdatedInstance);
            }
        }
    }

    /// <summary>
    /// Deletes by computed id without reading first, so ids that are not members add nothing to
    /// deleteCount. The event fires only if at least one document was removed.
    /// </summary>
    public async Task RemoveMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, params int[] memberIds)
    {
        using var profiler = Profiler.Task("ServerRoleDatabase.RemoveMembers");
        if (memberIds.Length == 0)
        {
            return;
        }

        using (var transaction = await _documentDatabase.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
        {
            var deleteCount = await RemoveServerRoleMembersInBatchAsync(transaction, resourceRoleKey, cancellationToken, memberIds).ConfigureAwait(false);

            await transaction.CommitAsync(cancellationToken);
            if (deleteCount > 0)
            {
                _serverRoleMembersUpdatedObserver.OnNext(ServerRoleMembersUpdatedInstance);
            }
        }
    }

    /// <summary>
    /// Reads outside any transaction by passing null to the private overload.
    /// </summary>
    public async Task<int[]> GetServerRoleMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("ServerRoleDatabase.GetServerRoleMembers(ResourceRoleKey)");
        return await GetServerRoleMembersAsync(null, resourceRoleKey, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads every membership document across all roles and resources and turns each into a
    /// ServerRoleMember.
    /// </summary>
    public async Task<ServerRoleMember[]> GetServerRoleMembersAsync(CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("ServerRoleDatabase.GetServerRoleMembers");
        var results = await _documentDatabase
            .GetAsync<ServerRoleMemberDto>(DocumentQuery.All, cancellationToken)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        return results
            .Select(dto => dto.CreateServerRoleMember())
            .ToArray();
    }

    /// <summary>
    /// Queries by the computed index of role, resource type and resource id, which matches every
    /// document of that role on that resource whatever its member. A null transaction reads from
    /// the database directly; otherwise the read goes through the caller's transaction.
    /// </summary>
    private async Task<int[]> GetServerRoleMembersAsync(DocumentDatabaseTransaction transaction, ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("GetServerRoleMembersAsync(ResourceRoleKey)");
        var computedIndex = ServerRoleMemberDto.GetComputedIndex(resourceRoleKey.RoleId, (int)resourceRoleKey.ResourceKey.Type, resourceRoleKey.ResourceKey.Id);
        var query = DocumentQuery.All.WithIndex(computedIndex);
        var results = transaction == null
            ? await _documentDatabase.GetAsync<ServerRoleMemberDto>(query, cancellationToken)
                .ToArrayAsync(cancellationToken)
                .ConfigureAwait(false)
            : await transaction.GetAsync<ServerRoleMemberDto>(query, cancellationToken)
                .ToArrayAsync(cancellationToken)
                .ConfigureAwait(false);

        return results
            .Select(x => x.MemberId)
            .ToArray();
    }

    /// <summary>
    /// Deletes by exact computed id, sending the ids in batches from Batch(50), and sums how many
    /// documents each delete removed. An empty array returns 0 without touching the database.
    /// </summary>
    private async Task<int> RemoveServerRoleMembersInBatchAsync(DocumentDatabaseTransaction transaction, ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, int[] memberIds)
    {
        using var profiler = Profiler.Task("RemoveServerRoleMembersAsync");
        if (memberIds.Length == 0)
        {
            return 0;
        }

        var deleteCount = 0;
        foreach (var batch in memberIds.Batch(50))
        {
            var membersUniqueIds = batch
                .Select(m => ServerRoleMemberDto.GetComputedId(resourceRoleKey.RoleId, (int)resourceRoleKey.ResourceKey.Type, resourceRoleKey.ResourceKey.Id, m))
                .ToArray();
            deleteCount += await transaction.DeleteAsync<ServerRoleMemberDto>(DocumentQuery.All.WithIds(membersUniqueIds), cancellationToken).ConfigureAwait(false);
        }

        return deleteCount;
    }

    /// <summary>
    /// Creates one document per id. Callers pass only ids not yet in the role, so no computed id is
    /// created twice.
    /// </summary>
    private async Task InsertServerRoleMembersAsync(DocumentDatabaseTransaction transaction, ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, int[] memberIds)
    {
        using var profiler = Profiler.Task("ServerRoleDatabase.InsertServerRoleMembers");
        foreach (var memberId in memberIds)
        {
            await transaction.CreateAsync(new ServerRoleMemberDto
            {
                MemberId = memberId,
                ResourceId = resourceRoleKey.ResourceKey.Id,
                ResourceType = (int)resourceRoleKey.ResourceKey.Type,
                ServerRoleId = resourceRoleKey.RoleId
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The four fields are not serialized because the computed id already holds all of them. The
    /// metadata callback rebuilds them from the id, so the id layout and the parsing helpers in
    /// ServerRoleMemberDto must stay in step.
    /// </summary>
    void IDocumentDatabase.Configure()
    {
        _documentDatabase.Configure(DocumentConfiguration.Create<ServerRoleMemberDto>()
            .SetDocumentType("ServerRoleMember")
            .SetComputedId(x => ServerRoleMemberDto.GetComputedId(x.ServerRoleId, x.ResourceType, x.ResourceId, x.MemberId))
            .SetComputedIndex(x => ServerRoleMemberDto.GetComputedIndex(x.ServerRoleId, x.ResourceType, x.ResourceId))
            .DoNotSerialize(u => u.ServerRoleId)
            .DoNotSerialize(u => u.MemberId)
            .DoNotSerialize(u => u.ResourceType)
            .DoNotSerialize(u => u.ResourceId)
            .SetUpdateDocumentMetadata((ct, dm) =>
            {
                ct.ServerRoleId = ServerRoleMemberDto.GetServerRoleIdFromComputedId(dm.Id);
                ct.MemberId = ServerRoleMemberDto.GetMemberIdFromComputedId(dm.Id);
                ct.ResourceType = ServerRoleMemberDto.GetResourceTypeFromComputedId(dm.Id);
                ct.ResourceId = ServerRoleMemberDto.GetResourceIdFromComputedId(dm.Id);
                return ct;
            }));
    }
}
