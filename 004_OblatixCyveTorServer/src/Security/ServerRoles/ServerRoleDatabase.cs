/*
 * Stores server role memberships as documents whose id encodes role, resource type, resource id
 * and member id, and whose index groups them by role and resource. Each public write method opens
 * a transaction, works out which documents actually change, and commits. Only then, and only if
 * something changed, it pushes one update event to the injected observer. Reads go either straight
 * to the database or through a caller's transaction, by way of the private query helper. Configure
 * registers how the documents are keyed and how their fields are rebuilt from the id.
 */
using System.Reactive.Linq;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Security.ServerRoles {
	public class ServerRoleDatabase : IDocumentDatabase {
		/// <summary>
		/// The event carries no data, so one shared instance is sent for every notification.
		/// </summary>
		private static readonly ServerRoleMembersUpdated ServerRoleMembersUpdatedInstance = new();
		private readonly DocumentDatabase _documentDatabase;
		private readonly IObserver<ServerRoleMembersUpdated> _serverRoleMembersUpdatedObserver;

		public ServerRoleDatabase(DocumentDatabase documentDatabase, IObserver<ServerRoleMembersUpdated> serverRoleMembersUpdatedObserver) {
			_documentDatabase = documentDatabase;
			_serverRoleMembersUpdatedObserver = serverRoleMembersUpdatedObserver;
		}

		public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken) {
			using var _ = Profiler.Task(nameof(ServerRoleDatabase) + '.' + "RemoveUserFromAllServerRoles");

			using var transaction = await _documentDatabase.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
			// Member id is not part of the computed index, so every membership document is loaded
			// and then filtered in memory.
			var allItems = await transaction.GetAsync<ServerRoleMemberDto>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
			// Ids are rebuilt from the stored fields in the same format that Configure uses, so
			// they match the stored document ids.
			var documentIdsToDelete = allItems.Where(a => a.MemberId == userId).Select(a => ServerRoleMemberDto.GetComputedId(a.ServerRoleId, a.ResourceType, a.ResourceId, a.MemberId)).ToArray();
			var deleteCount = 0;
			// Skipped when the user has no memberships, which leaves deleteCount at zero so no
			// event is sent.
			if (documentIdsToDelete.Length != 0) deleteCount = await transaction.DeleteAsync<ServerRoleMemberDto>(DocumentQuery.All.WithIds(documentIdsToDelete), cancellationToken).ConfigureAwait(false);
			await transaction.CommitAsync(cancellationToken);
			// Raised only after the commit returns, and only if the delete reported at least one
			// document.
			if (deleteCount > 0) _serverRoleMembersUpdatedObserver.OnNext(ServerRoleMembersUpdatedInstance);
		}


		public async Task AddMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, params int[] memberIds) {
			using var _ = Profiler.Task(nameof(ServerRoleDatabase) + '.' + "AddMembers");

			// With nothing to add, it returns before opening a transaction and sends no event.
			if (memberIds.Length == 0) return;

			using var transaction = await _documentDatabase.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
			// Existing members are read through the same transaction that will do the inserts.
			var existingMemberIds = await GetServerRoleMembersAsync(transaction, resourceRoleKey, cancellationToken).ConfigureAwait(false);
			// Except yields distinct values, so duplicates are inserted once; for example
			// memberIds [5,5,7] with existing [7] gives [5].
			var membersToAdd = memberIds.Except(existingMemberIds).ToArray();
			if (membersToAdd.Any()) await InsertServerRoleMembersAsync(transaction, resourceRoleKey, cancellationToken, membersToAdd).ConfigureAwait(false);
			await transaction.CommitAsync(cancellationToken);
			if (membersToAdd.Any()) _serverRoleMembersUpdatedObserver.OnNext(ServerRoleMembersUpdatedInstance);
		}

		public async Task SetMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, params int[] memberIds) {
			using var _ = Profiler.Task(nameof(ServerRoleDatabase) + '.' + "SetMembers");

			// There is no guard for an empty array here, so an empty memberIds removes every
			// current member of the role.
			using var transaction = await _documentDatabase.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
			var existingMemberIds = await GetServerRoleMembersAsync(transaction, resourceRoleKey, cancellationToken).ConfigureAwait(false);
			// For example, existing [1,2] and requested [2,3] remove [1] and add [3], and member 2
			// is left untouched.
			var membersToRemove = existingMemberIds.Except(memberIds).ToArray();
			if (membersToRemove.Any()) await RemoveServerRoleMembersInBatchAsync(transaction, resourceRoleKey, cancellationToken, membersToRemove).ConfigureAwait(false);

			var membersToAdd = memberIds.Except(existingMemberIds).ToArray();
			if (membersToAdd.Any()) await InsertServerRoleMembersAsync(transaction, resourceRoleKey, cancellationToken, membersToAdd).ConfigureAwait(false);
			await transaction.CommitAsync(cancellationToken);
			// One event covers both removals and additions, and none is sent if the set was
			// already equal.
			if (membersToRemove.Any() || membersToAdd.Any()) _serverRoleMembersUpdatedObserver.OnNext(ServerRoleMembersUpdatedInstance);
		}

		public async Task RemoveMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, params int[] memberIds) {
			using var _ = Profiler.Task(nameof(ServerRoleDatabase) + '.' + "RemoveMembers");

			if (memberIds.Length == 0) return;

			using var transaction = await _documentDatabase.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
			// The count is summed from the batched deletes; when it is zero, no event is raised.
			var deleteCount = await RemoveServerRoleMembersInBatchAsync(transaction, resourceRoleKey, cancellationToken, memberIds).ConfigureAwait(false);
			await transaction.CommitAsync(cancellationToken);
			if (deleteCount > 0) _serverRoleMembersUpdatedObserver.OnNext(ServerRoleMembersUpdatedInstance);
		}

		public async Task<int[]> GetServerRoleMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken) {
			using var _ = Profiler.Task(nameof(ServerRoleDatabase) + '.' + "GetServerRoleMembers(ResourceRoleKey)");

			// A null transaction makes the helper query the database directly.
			var memberIds = await GetServerRoleMembersAsync(null, resourceRoleKey, cancellationToken).ConfigureAwait(false);
			return memberIds;
		}

		public async Task<ServerRoleMember[]> GetServerRoleMembersAsync(CancellationToken cancellationToken) {
			using var _ = Profiler.Task(nameof(ServerRoleDatabase) + '.' + "GetServerRoleMembers");

			// Loads every membership document, with no index filter.
			var items = await _documentDatabase.GetAsync<ServerRoleMemberDto>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
			return items.Select(a => a.CreateServerRoleMember()).ToArray();
		}


		private async Task<int[]> GetServerRoleMembersAsync(DocumentDatabaseTransaction? transaction, ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken) {
			using var _ = Profiler.Task(nameof(GetServerRoleMembersAsync) + "(ResourceRoleKey)");

			// Builds the index key for this role on this resource. For example, role 3, type 1 and
			// resource "abc" give "3,1,abc", matching the index set in Configure.
			var computedIndex = ServerRoleMemberDto.GetComputedIndex(resourceRoleKey.RoleId, (int)resourceRoleKey.ResourceKey.Type, resourceRoleKey.ResourceKey.Id);
			var query = DocumentQuery.All.WithIndex(computedIndex);
			// Uses the caller's transaction when one is given, so write methods read inside the
			// transaction they commit.
			var items = transaction == null
				? await _documentDatabase.GetAsync<ServerRoleMemberDto>(query, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false)
				: await transaction.GetAsync<ServerRoleMemberDto>(query, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
			return items.Select(a => a.MemberId).ToArray();
		}

		private async Task<int> RemoveServerRoleMembersInBatchAsync(DocumentDatabaseTransaction transaction, ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, int[] memberIds) {
			using var _ = Profiler.Task("RemoveServerRoleMembersAsync");

			var deleteCount = 0;
			// Empty input returns zero without issuing any delete.
			if (memberIds.Length == 0) return 0;
			// Deletes in chunks of up to 50 ids. For example, 120 ids give three deletes of 50, 50
			// and 20, and their counts are summed.
			foreach (var batch in memberIds.Batch(50)) {
				var documentIdsToDelete = batch.Select(a => ServerRoleMemberDto.GetComputedId(resourceRoleKey.RoleId, (int)resourceRoleKey.ResourceKey.Type, resourceRoleKey.ResourceKey.Id, a)).ToArray();
				deleteCount += await transaction.DeleteAsync<ServerRoleMemberDto>(DocumentQuery.All.WithIds(documentIdsToDelete), cancellationToken).ConfigureAwait(false);
			}

			return deleteCount;
		}

		private async Task InsertServerRoleMembersAsync(DocumentDatabaseTransaction transaction, ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, int[] memberIds) {
			using var _ = Profiler.Task("ServerRoleDatabase.InsertServerRoleMembers");
			foreach (var memberId in memberIds) {
				// Only the four key fields are set; the document id and index are derived from
				// them by the configuration.
				var documentToAdd = new ServerRoleMemberDto() {
					MemberId = memberId,
					ResourceId = resourceRoleKey.ResourceKey.Id,
					ResourceType = (int)resourceRoleKey.ResourceKey.Type,
					ServerRoleId = resourceRoleKey.RoleId
				};
				await transaction.CreateAsync(documentToAdd, cancellationToken).ConfigureAwait(false);
			}
		}


		void IDocumentDatabase.Configure() {
			// Ids and index keys are comma-joined from the key fields. Those four fields are left
			// out of serialization because the metadata callback rebuilds them from the document
			// id on load: an id "3,1,abc,7" gives role 3, resource type 1, resource "abc" and
			// member 7.
			_documentDatabase.Configure(DocumentConfiguration.Create<ServerRoleMemberDto>()
				.SetDocumentType("ServerRoleMember")
				.SetComputedId(a => ServerRoleMemberDto.GetComputedId(a.ServerRoleId, a.ResourceType, a.ResourceId, a.MemberId))
				.SetComputedIndex(a => ServerRoleMemberDto.GetComputedIndex(a.ServerRoleId, a.ResourceType, a.ResourceId))
				.DoNotSerialize(u => u.ServerRoleId)
				.DoNotSerialize(u => u.MemberId)
				.DoNotSerialize(u => u.ResourceType)
				.DoNotSerialize(u => u.ResourceId)
				.SetUpdateDocumentMetadata(
					(a, b) => {
						a.ServerRoleId = ServerRoleMemberDto.GetServerRoleIdFromComputedId(b.Id);
						a.MemberId = ServerRoleMemberDto.GetMemberIdFromComputedId(b.Id);
						a.ResourceType = ServerRoleMemberDto.GetResourceTypeFromComputedId(b.Id);
						a.ResourceId = ServerRoleMemberDto.GetResourceIdFromComputedId(b.Id);
						return a;
					}));
		}
	}
}
