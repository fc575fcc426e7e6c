/*
 * Stores one screenshot document per user and environment in a cached document database, keyed by
 * an id computed from those two ids. Configure must run first, because it creates the underlying
 * database that every other method uses. Saves, deletes and replacements take a keyed async lock
 * on the computed id, so writes to one document run one at a time. Reads go straight to the
 * database. Documents are mapped to a DTO whose user id, environment id, timestamp and update time
 * are not serialized; they are restored from document metadata instead.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Screenshots;

public class ScreenshotsDatabase : IDocumentDatabase {
	private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;

	/// <summary>
	/// Stays null until IDocumentDatabase.Configure assigns it, so calls made before that fail.
	/// </summary>
	private DocumentDatabaseWithCaching<ScreenshotDocument, string, ScreenshotDocumentDto> _documentDatabase = null!;
	private readonly AsyncLockWithKey _updateLockWithKey = new AsyncLockWithKey(true);

	public ScreenshotsDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory) {
		_documentDatabaseFactory = documentDatabaseFactory;
	}

	public async Task<ScreenshotDocument[]> GetAllAsync(CancellationToken cancellationToken) {
		using IDisposable? _ = Profiler.Task("ScreenshotsDatabase." + nameof(GetAllAsync));

		ScreenshotDocument[] documents = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

		return documents;
	}

	public async Task<ScreenshotDocument?> GetAsync(string userId, string environmentId, CancellationToken cancellationToken) {
		using IDisposable? _ = Profiler.Task("ScreenshotsDatabase." + nameof(GetAsync));

		ScreenshotDocument? document = await _documentDatabase.GetSingleAsync(ScreenshotDocumentDto.CreateComputedId(userId, environmentId), cancellationToken).ConfigureAwait(false);

		return document;
	}

	public async Task<ScreenshotDocument[]> GetByUsersAsync(string[] userIds, CancellationToken cancellationToken) {
		using IDisposable? _ = Profiler.Task("ScreenshotsDatabase." + nameof(GetByUsersAsync));

		// A null or empty list returns an empty array without touching the database.
		if (userIds == null || !userIds.Any()) {
			return new ScreenshotDocument[0];
		}

		// Every document is loaded and filtered in memory, so the cost follows the total number of
		// documents, not the number of users asked for.
		ScreenshotDocument[] documents = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

		return documents.Where(x => userIds.Contains(x.UserId)).ToArray();
	}


	public Task<ScreenshotDocument[]> GetByUserAsync(string userId, CancellationToken cancellationToken) {
		return GetByUsersAsync(new[] { userId }, cancellationToken);
	}

	public async Task<ScreenshotDocument> SaveAsync(string userId, string environmentId, DateTimeOffset screenshotTime, long sequence, CancellationToken cancellationToken) {
		using IDisposable? _ = Profiler.Task("ScreenshotsDatabase." + nameof(SaveAsync));

		// The lock is held across the read and the write. Two saves for the same user and
		// environment then cannot both start from the same stored version.
		string computedId = ScreenshotDocumentDto.CreateComputedId(userId, environmentId);
		using IDisposable? lockDispose = await _updateLockWithKey.LockAsync(computedId, cancellationToken).ConfigureAwait(false);

		ScreenshotDocument? existingDocument = await _documentDatabase.GetSingleAsync(computedId, cancellationToken).ConfigureAwait(false);
		// An existing document is updated with the new time and sequence; otherwise a new one is
		// built.
		ScreenshotDocument document = existingDocument != null ? ScreenshotDocument.Update(existingDocument, screenshotTime, sequence) : ScreenshotDocument.CreateNew(userId, environmentId, screenshotTime, sequence);

		// Whether the document carries a timestamp decides between a create and an update.
		if (document.Timestamp == null) {
			ScreenshotDocument createdDocument = await _documentDatabase.CreateAsync(document, cancellationToken).ConfigureAwait(false);
			return createdDocument;
		}
		ScreenshotDocument updatedDocument = await _documentDatabase.UpdateAsync(document, cancellationToken).ConfigureAwait(false);
		return updatedDocument;
	}

	public async Task DeleteAsync(string userId, string environmentId, CancellationToken cancellationToken) {
		using IDisposable? _ = Profiler.Task("ScreenshotsDatabase." + nameof(DeleteAsync));

		string computedId = ScreenshotDocumentDto.CreateComputedId(userId, environmentId);
		using IDisposable? lockDispose = await _updateLockWithKey.LockAsync(computedId, cancellationToken).ConfigureAwait(false);

		ScreenshotDocument? document = await _documentDatabase.GetSingleAsync(computedId, cancellationToken).ConfigureAwait(false);
		if (document != null) {
			await _documentDatabase.DeleteAsync(document, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Every matching document is deleted through the per-environment overload. Each deletion takes
	/// its own lock and rereads the document, and one already gone is skipped.
	/// </summary>
	public async Task DeleteAsync(string userId, CancellationToken cancellationToken) {
		ScreenshotDocument[] settings = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		ScreenshotDocument[] userSettings = settings.Where(d => d.UserId == userId).ToArray();
		foreach (ScreenshotDocument document in userSettings) {
			await DeleteAsync(document.UserId, document.EnvironmentId, cancellationToken).ConfigureAwait(false);
		}
	}

	public async Task<ScreenshotDocument?> ReplaceEnvironmentAsync(string userId, string replaceEnvironmentId, string newEnvironmentId, CancellationToken cancellationToken) {
		using IDisposable? _ = Profiler.Task("ScreenshotsDatabase." + nameof(ReplaceEnvironmentAsync));

		string newComputedId = ScreenshotDocumentDto.CreateComputedId(userId, newEnvironmentId);
		// Moving onto an environment that already has a document throws instead of overwriting it.
		ScreenshotDocument? testDocument = await _documentDatabase.GetSingleAsync(newComputedId, cancellationToken).ConfigureAwait(false);
		if (testDocument != null) {
			throw new InvalidOperationException("Environment is already published!");
		}

		// Both ids are locked, the new one first, for the rest of the method.
		string oldComputedId = ScreenshotDocumentDto.CreateComputedId(userId, replaceEnvironmentId);
		using IDisposable? lockingDisposable = await _updateLockWithKey.LockAsync(newComputedId, cancellationToken).ConfigureAwait(false);
		using IDisposable? oldLockingDisposable = await _updateLockWithKey.LockAsync(oldComputedId, cancellationToken).ConfigureAwait(false);

		ScreenshotDocument? document = await _documentDatabase.GetSingleAsync(oldComputedId, cancellationToken).ConfigureAwait(false);
		// If the old environment has no document, nothing is created and null is returned.
		if (document == null) {
			return null;
		}
		
		// The new document keeps the old StorageId, so range reads for the new environment still
		// find the captures stored under the old one.
		ScreenshotDocument newDocument = ScreenshotDocument.CreateNewWithStorageId(userId, newEnvironmentId, document.StorageId, document.ScreenshotTime, document.Sequence);

		// The delete and the create are sent as one batch. The last result is returned as the
		// created document.
		ScreenshotDocument[] documents = await _documentDatabase.ExecuteBatchAsync(new[]
		{
			new DocumentDatabaseBatchCommand<ScreenshotDocument>(document, DocumentDatabaseBatchCommandType.Delete),
			new DocumentDatabaseBatchCommand<ScreenshotDocument>(newDocument, DocumentDatabaseBatchCommandType.Create)
		}, cancellationToken).ConfigureAwait(false);

		return documents.Last();
	}

	private ScreenshotDocument? DtoToDocument(ScreenshotDocumentDto dto) {
		if (dto == null) {
			return null;
		}

		// The stored timestamp string is parsed back into a RandomSequence; the null-forgiving
		// operator assumes it is present.
		return new ScreenshotDocument(dto.UserId, dto.EnvironmentId, dto.StorageId, dto.ScreenshotTime, dto.Sequence, RandomSequence.Parse(dto.Timestamp!), dto.UpdatedUtcTime);
	}

	private ScreenshotDocumentDto? DocumentToDto(ScreenshotDocument document) {
		if (document == null) {
			return null;
		}

		// UpdatedUtcTime is not copied; it is not serialized and comes back from metadata.
		return new ScreenshotDocumentDto
		{
			EnvironmentId = document.EnvironmentId,
			StorageId = document.StorageId,
			UserId = document.UserId,
			ScreenshotTime = document.ScreenshotTime,
			Sequence = document.Sequence,
			Timestamp = document.Timestamp?.Format(),
		};
	}

	/// <summary>
	/// The id, owner, timestamp and update time come from metadata and computed values, not from
	/// serialized fields.
	/// </summary>
	void IDocumentDatabase.Configure() {
		DocumentConfiguration<ScreenshotDocumentDto> cfg = DocumentConfiguration
			.Create<ScreenshotDocumentDto>()
			.SetDocumentType("ScreenshotEnvironment")
			.SetComputedId(s => ScreenshotDocumentDto.CreateComputedId(s.UserId, s.EnvironmentId))
			.SetComputedTimestamp(c => c.Timestamp, t => RandomSequence.Parse(t).Next().Format())
			.SetUpdatedUtcTime(s => s.UpdatedUtcTime)
			.SetOwner(s => s.UserId)
			.SetUpdateDocumentMetadata((s, dm) =>
			{
				s.UserId = dm.Owner;
				// The environment id is recovered from the computed id, since it is not
				// serialized.
				s.EnvironmentId = ScreenshotDocumentDto.GetEnvironmentIdFromComputedId(dm.Id);
				// A document with no StorageId falls back to its environment id.
				s.StorageId ??= s.EnvironmentId;
				s.Timestamp = dm.Timestamp!;
				s.UpdatedUtcTime = dm.UpdatedUtcTime;
				return s;
			})
			.DoNotSerialize(s => s.UserId)
			.DoNotSerialize(s => s.EnvironmentId)
			.DoNotSerialize(s => s.UpdatedUtcTime)
			.DoNotSerialize(t => t.Timestamp);

		// DocumentToDto and DtoToDocument do the conversions. The id, timestamp and update time
		// selectors on the document mirror the ones set on the DTO configuration.
		_documentDatabase = _documentDatabaseFactory.Create(
			DocumentDatabaseWithCachingConfiguration.Create(
				cfg,
				DtoToDocument, x => x!,
				DocumentToDto, x => x, 
				d => ScreenshotDocumentDto.CreateComputedId(d.UserId, d.EnvironmentId), d => d.Timestamp, d => d.UpdatedUtcTime, TimeSpan.FromHours(1)
			)
		);
	}
}
