/*
 * Deletes screenshot capture files for one user's storage, either directly by sequence number or
 * by first recording a deletion request in the stored-request database. The marking methods only
 * persist a DeleteScreenshotsRequest. The interval variant first resolves each environment's
 * storage id and the capture files inside the time selections, then turns those files into
 * sequence numbers. The direct delete methods build the device for the user and storage and ask
 * the directory service for capture folders with their sequence ranges. They read only the folders
 * that can hold matching sequences and pass the matching files to one shared loop that deletes
 * them one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Screenshots.ScreenshotsDeleteRequestHandling;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;
using Oblatix.CyveTor.Shared.StoredRequests;
using Oblatix.CyveTor.Shared.Time;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Events;

namespace Oblatix.CyveTor.Server.Screenshots
{
    public class ScreenshotsDeleteService
    {
        private readonly ScreenshotsDatabase _screenshotsDatabase;
        private readonly ScreenshotCaptureFileService _screenshotCaptureFileService;
        private readonly ScreenshotCaptureDirectoryService _screenshotCaptureDirectoryService;
        private readonly ScreenshotDeviceService _screenshotDeviceService;
        private readonly StoredRequestDatabase _storedRequestDatabase;
        private readonly ILogger<ScreenshotsDeleteService> _logger;

        public ScreenshotsDeleteService(ScreenshotsDatabase screenshotsDatabase, ScreenshotCaptureFileService screenshotCaptureFileService, ScreenshotCaptureDirectoryService screenshotCaptureDirectoryService, ScreenshotDeviceService screenshotDeviceService, StoredRequestDatabase storedRequestDatabase, ILogger<ScreenshotsDeleteService> logger)
        {
            _screenshotsDatabase = screenshotsDatabase;
            _screenshotCaptureFileService = screenshotCaptureFileService;
            _screenshotCaptureDirectoryService = screenshotCaptureDirectoryService;
            _screenshotDeviceService = screenshotDeviceService;
            _storedRequestDatabase = storedRequestDatabase;
            _logger = logger;
        }

        /// <summary>
        /// Deletes nothing itself: it stores the request so the deletion can run later, and
        /// discards the created record. The target is carried by the explicit sequences or by
        /// toSequence; the interval variant always passes null for toSequence.
        /// </summary>
        public async Task MarkScreenshotsForDeletionAsync(int userId, string storageId, long[] sequences, long? toSequence, ScreenshotDeleteReason screenshotDeleteReason, CancellationToken cancellationToken)
        {
            _ = await _storedRequestDatabase.CreateAsync(StoredRequest.Create(new DeleteScreenshotsRequest(userId, storageId, sequences, toSequence, screenshotDeleteReason)), cancellationToken).ConfigureAwait(false);
        }

        public async Task MarkScreenshotsForDeletionByIntervalAsync(int userId, string[] environmentIds, Interval<DateTimeSeconds>[] selections, ScreenshotDeleteReason deleteReason, CancellationToken cancellationToken)
        {
            // Environments without a screenshot document are skipped. For each one found, files
            // from every selection go into one list, so one request is stored per environment,
            // even with an empty sequence array when nothing matched.
            foreach (var environmentId in environmentIds)
            {
                var screenshotDocument = await _screenshotsDatabase.GetAsync(userId.ToString(), environmentId, cancellationToken).ConfigureAwait(false);

                if (screenshotDocument != null)
                {
                    var screenshotsInSelection = new List<CaptureFile>();

                    foreach (var selection in selections)
                    {
                        var screenshotsFromRange = await _screenshotCaptureFileService.GetScreenshotsInRangeAsync(userId, screenshotDocument.StorageId, selection.Start, selection.End, cancellationToken:cancellationToken).ConfigureAwait(false);
                        screenshotsInSelection.AddRange(screenshotsFromRange);
                    }

                    await MarkScreenshotsForDeletionAsync(userId, screenshotDocument.StorageId, screenshotsInSelection.Select(s => s.Key.Sequence!.Value).ToArray(), null, deleteReason, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task DeleteScreenshotsSequencesAsync(int userId, string storageId, long[] sequences, ScreenshotDeleteReason deleteReason, CancellationToken cancellationToken)
        {
            var screenshotCaptureFolders = await _screenshotCaptureDirectoryService.GetFoldersWithRangesAsync(_screenshotDeviceService.BuildDevice(userId, storageId), cancellationToken: cancellationToken).ConfigureAwait(false);
            // A folder is read only if at least one requested sequence falls inside its inclusive
            // start..to range; for a folder covering 100 to 199 and sequences {150, 300}, the
            // folder is read and only file 150 in it is deleted.
            var screenshotCaptureFoldersWithSequences = screenshotCaptureFolders
                .Where(f => sequences.Any(s => s >= f.start && s <= f.to))
                .Select(f => f.captureDirectory);

            foreach (var currentCaptureFolder in screenshotCaptureFoldersWithSequences)
            {
                var images = await _screenshotCaptureDirectoryService.GetScreenshotsAsync(currentCaptureFolder, cancellationToken: cancellationToken).ConfigureAwait(false);
                var screenshotsToDelete = images.Where(s => s.Key.Sequence.HasValue && sequences.Contains(s.Key.Sequence.Value)).ToArray();

                await DeleteScreenshotsAsync(screenshotsToDelete, deleteReason, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task DeleteScreenshotsToSequenceAsync(int userId, string storageId, long toSequence,ScreenshotDeleteReason deleteReason, CancellationToken cancellationToken)
        {
            var screenshotCaptureFolders = await _screenshotCaptureDirectoryService.GetFoldersWithRangesAsync(_screenshotDeviceService.BuildDevice(userId, storageId), cancellationToken: cancellationToken).ConfigureAwait(false);
            // Every folder whose range starts at or below toSequence is read, since it may hold
            // older files; with toSequence 150 and folders 0–99, 100–199 and 200–299, the first
            // two are read.
            var screenshotCaptureFoldersWithSequences = screenshotCaptureFolders
                .Where(f => toSequence >= f.start)
                .Select(f => f.captureDirectory);

            foreach (var currentCaptureFolder in screenshotCaptureFoldersWithSequences)
            {
                var images = await _screenshotCaptureDirectoryService.GetScreenshotsAsync(currentCaptureFolder, cancellationToken: cancellationToken).ConfigureAwait(false);
                // Within a folder only files at or below toSequence are deleted, so in 100–199
                // files 100 to 150 go and 151 to 199 stay; files without a sequence number are
                // never deleted.
                var screenshotsToDelete = images.Where(s => s.Key.Sequence.HasValue && toSequence >= s.Key.Sequence.Value).ToArray();

                await DeleteScreenshotsAsync(screenshotsToDelete, deleteReason, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Deletes files in order, checking cancellation before each one. A failure is logged with
        /// the file's sequence and rethrown, which stops the remaining files and any later folders;
        /// files already deleted stay deleted.
        /// </summary>
        private async Task DeleteScreenshotsAsync(CaptureFile[] screenshotsToDelete,  ScreenshotDeleteReason deleteReason, CancellationToken cancellationToken)
        {
            foreach (var screenshotToDelete in screenshotsToDelete)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    await _screenshotCaptureFileService.DeleteCaptureFileAsync(screenshotToDelete, deleteReason, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, $"Failed to delete screenshot with sequence {screenshotToDelete.Key.Sequence}");
                    throw;
                }
            }
        }
    }
}
