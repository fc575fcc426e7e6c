/*
 * Builds per-device screenshot usage reports and removes screenshot data by matching two sources
 * that can disagree: screenshot documents in the database and device capture directories on
 * storage. GetAllScreenshotEnvironmentData merges both into distinct user and storage pairs, so a
 * device present in only one source is still reported or deleted. Each delete entry point gathers
 * its pairs, takes the keyed lock for its scope and passes each pair to
 * DeleteScreenshotsFolderAndDocumentAsync, which removes the directory and the document
 * independently. Deleting for a user also removes that user's directory once its devices are gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Events;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Screenshots
{
    public class ScreenshotsDiagnosticsService
    {
        private readonly ScreenshotDeviceService _screenshotDeviceService;
        private readonly ScreenshotUserService _screenshotUserService;
        private readonly ScreenshotsDatabase _screenshotsDatabase;
        /// <summary>
        /// Delete methods lock on keys of different scope: a fixed key for everything, an
        /// environment id, a user id, or an id computed from user and environment.
        /// </summary>
        private readonly AsyncLockWithKey _updateLock = new AsyncLockWithKey(true);

        public ScreenshotsDiagnosticsService(ScreenshotDeviceService screenshotDeviceService, ScreenshotUserService screenshotUserService, ScreenshotsDatabase screenshotsDatabase)
        {
            _screenshotDeviceService = screenshotDeviceService;
            _screenshotUserService = screenshotUserService;
            _screenshotsDatabase = screenshotsDatabase;
        }

        /// <summary>
        /// With userIds null, every document and device is loaded; otherwise documents are fetched
        /// per Batch(100) group and devices only for the listed users, whose ids must parse as
        /// integers.
        /// </summary>
        public async Task<ScreenshotsDiagnosticsViewModel[]> GetScreenshotsDiagnosticsAsync(string[]? userIds, Func<string, string?> getDeviceSystemName, Dictionary<int, ServerUser> allUsers, CancellationToken cancellationToken)
        {
            ScreenshotDocument[] screenshotDocuments;
            DeviceCaptureDirectory[] captureDirsByStorageId;

            if (userIds == null)
            {
                screenshotDocuments = await _screenshotsDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                captureDirsByStorageId = await _screenshotDeviceService.GetDevicesAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                var yieldedDocuments = new List<ScreenshotDocument>();

                foreach (var userIdsBatch in userIds.Batch(100))
                {
                    var screenshotDocumentsByUserIdsBatch = await _screenshotsDatabase.GetByUsersAsync(userIdsBatch, cancellationToken).ConfigureAwait(false);
                    yieldedDocuments.AddRange(screenshotDocumentsByUserIdsBatch);
                }

                screenshotDocuments = yieldedDocuments.ToArray();
                captureDirsByStorageId = await _screenshotDeviceService.GetDevicesAsync(userIds.Select(u => _screenshotUserService.BuildUser(int.Parse(u))).ToArray(), cancellationToken: cancellationToken).ConfigureAwait(false);
            }

            var screenshotEnvironmentDataArray = GetAllScreenshotEnvironmentData(screenshotDocuments, captureDirsByStorageId);

            var diagnosticsViewModels = new List<ScreenshotsDiagnosticsViewModel>();
            foreach (var data in screenshotEnvironmentDataArray)
            {
                // Directory and document are looked up separately, so either may be null: a pair
                // known only from storage gets no database id, device name or times, and one known
                // only from the database gets an empty Dir and zero usage without reading any
                // size.
                var captureDir = captureDirsByStorageId
                    .FirstOrDefault(cd => cd.UserId.ToString() == data.UserId && cd.StorageId == data.StorageId);

                var screenshotDocument = screenshotDocuments
                    .FirstOrDefault(sd => sd.UserId == data.UserId && sd.StorageId == data.StorageId);

                var capturesUsageBytes = captureDir == null ? 0 : await _screenshotDeviceService.GetDeviceSizeAsync(captureDir, cancellationToken).ConfigureAwait(false);

                // ScreenshotTime is reported only when the directory uses bytes, so a document
                // with a time but an empty or missing directory shows null; Username is null for
                // users absent from allUsers.
                diagnosticsViewModels.Add(new ScreenshotsDiagnosticsViewModel
                {
                    DatabaseId = screenshotDocument?.EnvironmentId,
                    UserId = data.UserId,
                    StorageId = data.StorageId,
                    Dir = captureDir?.Path ?? string.Empty,
                    DeviceSystemName = screenshotDocument?.EnvironmentId != null ? getDeviceSystemName.Invoke(screenshotDocument.EnvironmentId) : null,
                    ScreenshotTime = capturesUsageBytes == 0 ? null : screenshotDocument?.ScreenshotTime,
                    UpdatedUtcTime = screenshotDocument?.UpdatedUtcTime,
                    Username = allUsers.ContainsKey(int.Parse(data.UserId)) ? allUsers[int.Parse(data.UserId)].DisplayName : null,
                    Usage = capturesUsageBytes
                });
            }

            return diagnosticsViewModels.ToArray();
        }

        /// <summary>
        /// Deletes every device known from either source under the single key
        /// "ScreenshotDocuments"; each pair's document is found by storage id alone, and a pair
        /// with no document only loses its directory.
        /// </summary>
        public async Task DeleteScreenshotsAsync(CancellationToken cancellationToken)
        {
            var screenshotDocuments = await _screenshotsDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            var devices = await _screenshotDeviceService.GetDevicesAsync(cancellationToken).ConfigureAwait(false);
            var screenshotEnvironmentDataArray = GetAllScreenshotEnvironmentData(screenshotDocuments, devices);

            using (await _updateLock.LockAsync("ScreenshotDocuments", cancellationToken).ConfigureAwait(false))
            {
                foreach (var screenshotEnvironmentDataItem in screenshotEnvironmentDataArray)
                {
                    var screenshotDocument = screenshotDocuments.SingleOrDefault(d => d.StorageId == screenshotEnvironmentDataItem.StorageId);
                    await DeleteScreenshotsFolderAndDocumentAsync(screenshotEnvironmentDataItem.UserId, screenshotEnvironmentDataItem.StorageId, screenshotDocument?.EnvironmentId, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Uses only documents with this environment id and an empty device list, so only storage
        /// ids recorded in those documents are removed, together with the documents; directories no
        /// document refers to are left alone.
        /// </summary>
        public async Task DeleteScreenshotsAsync(string environmentId, CancellationToken cancellationToken)
        {
            var screenshotDocuments = (await _screenshotsDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(d => d.EnvironmentId == environmentId).ToArray();
            var screenshotEnvironmentDataArray = GetAllScreenshotEnvironmentData(screenshotDocuments, Array.Empty<DeviceCaptureDirectory>());

            using (await _updateLock.LockAsync(environmentId, cancellationToken).ConfigureAwait(false))
            {
                foreach (var sData in screenshotEnvironmentDataArray)
                {
                    await DeleteScreenshotsFolderAndDocumentAsync(sData.UserId, sData.StorageId, environmentId, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Merges the user's documents with the devices under the user's directory and deletes each
        /// pair under the user-id lock, then removes the user directory itself after the lock is
        /// released.
        /// </summary>
        public async Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
        {
            var screenshotDocuments = (await _screenshotsDatabase.GetByUserAsync(userId, cancellationToken).ConfigureAwait(false)).ToArray();
            var userDir = _screenshotUserService.BuildUser(int.Parse(userId));
            var devices = (await _screenshotDeviceService.GetDevicesAsync(new[] { userDir }, cancellationToken).ConfigureAwait(false)).ToArray();
            var screenshotEnvironmentDataArray = GetAllScreenshotEnvironmentData(screenshotDocuments, devices);

            using (await _updateLock.LockAsync(userId, cancellationToken).ConfigureAwait(false))
            {
                foreach (var screenshotEnvironmentDataItem in screenshotEnvironmentDataArray)
                {
                    var screenshotDocument = screenshotDocuments.SingleOrDefault(d => d.StorageId == screenshotEnvironmentDataItem.StorageId);
                    await DeleteScreenshotsFolderAndDocumentAsync(screenshotEnvironmentDataItem.UserId, screenshotEnvironmentDataItem.StorageId, screenshotDocument?.EnvironmentId, cancellationToken).ConfigureAwait(false);
                }
            }

            await _screenshotUserService.DeleteUserAsync(userDir, ScreenshotDeleteReason.User, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The document is read inside the lock; when none exists all three values are null and the
        /// helper does nothing.
        /// </summary>
        public async Task DeleteScreenshotsAsync(string userId, string environmentId, CancellationToken cancellationToken)
        {
            using (await _updateLock.LockAsync(ScreenshotDocumentDto.CreateComputedId(userId, environmentId), cancellationToken).ConfigureAwait(false))
            {
                var screenshotDocument = await _screenshotsDatabase.GetAsync(userId, environmentId, cancellationToken).ConfigureAwait(false);
                await DeleteScreenshotsFolderAndDocumentAsync(screenshotDocument?.UserId, screenshotDocument?.StorageId, screenshotDocument?.EnvironmentId, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The caller supplies the storage id, so the directory is removed even when no document
        /// exists, and the document delete is still attempted for the given environment.
        /// </summary>
        public async Task DeleteScreenshotFolderAsync(string userId, string environmentId, string storageId, CancellationToken cancellationToken)
        {
            using (await _updateLock.LockAsync(ScreenshotDocumentDto.CreateComputedId(userId, environmentId), cancellationToken).ConfigureAwait(false))
            {
                await DeleteScreenshotsFolderAndDocumentAsync(userId, storageId, environmentId, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Anonymous types compare by value, so Union drops repeated user and storage pairs: a
        /// document and a directory for user 7 and storage "a" yield one entry. User ids parsed
        /// from documents are turned back into strings for the result.
        /// </summary>
        private ScreenshotEnvironmentData[] GetAllScreenshotEnvironmentData(ScreenshotDocument[] screenshotDocuments, DeviceCaptureDirectory[] devices)
        {
            return screenshotDocuments.Select(sd => new { UserId = (int?)int.Parse(sd.UserId), sd.StorageId }).Union(devices.Select(cd => new { cd.UserId, cd.StorageId })).Distinct()
                .Select(s => new ScreenshotEnvironmentData { UserId = s.UserId.ToString(), StorageId = s.StorageId }).ToArray();
        }

        /// <summary>
        /// The two steps are independent and run in order: the device directory goes first when a
        /// storage id is known, then the document when an environment id is known. The reason is
        /// always User, and the directory branch parses userId as an integer.
        /// </summary>
        private async Task DeleteScreenshotsFolderAndDocumentAsync(string? userId, string? storageId, string? environmentId, CancellationToken cancellationToken)
        {
            if (storageId != null)
            {
                await _screenshotDeviceService.DeleteDeviceAsync(_screenshotDeviceService.BuildDevice(int.Parse(userId!), storageId), ScreenshotDeleteReason.User, cancellationToken).ConfigureAwait(false);
            }
            if (environmentId != null)
            {
                await _screenshotsDatabase.DeleteAsync(userId!, environmentId, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
