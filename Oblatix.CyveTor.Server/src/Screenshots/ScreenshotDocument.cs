/*
 * Immutable snapshot of one user's screenshot state in one environment: its storage id, the latest
 * screenshot time and sequence, a Timestamp value and when it was last written. New documents come
 * from CreateNew or CreateNewWithStorageId. Later changes go through Update, which keeps identity,
 * storage id and Timestamp and replaces only the time and sequence.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Screenshots;

public class ScreenshotDocument
{
    public string UserId { get; }
    public string EnvironmentId { get; }
    public string StorageId { get; }
    
    public DateTimeOffset ScreenshotTime { get; }
    public long Sequence { get; }

    public RandomSequence Timestamp { get; }
    public DateTime UpdatedUtcTime { get; }

    public ScreenshotDocument(
        string userId, 
        string environmentId,
        string storageId,
        DateTimeOffset screenshotTime, 
        long sequence, 
        RandomSequence timestamp,
        DateTime updatedUtcTime)
    {
        UserId = userId;
        EnvironmentId = environmentId;
        StorageId = storageId;
        ScreenshotTime = screenshotTime;
        Sequence = sequence;
        Timestamp = timestamp;
        UpdatedUtcTime = updatedUtcTime;
    }

    public static ScreenshotDocument CreateNew(string userId, string environmentId, DateTimeOffset screenshotTime, long sequence)
    {
        // A fresh GUID string becomes the storage id, so each call yields a distinct storage id.
        return CreateNewWithStorageId(userId, environmentId, Guid.NewGuid().ToString(), screenshotTime, sequence);
    }

    public static ScreenshotDocument CreateNewWithStorageId(
        string userId, 
        string environmentId, 
        string storageId, 
        DateTimeOffset screenshotTime,
        long sequence)
    {
        // Timestamp starts as null, and the ! only silences the nullability warning.
        // UpdatedUtcTime is set to the current UTC time.
        return new ScreenshotDocument(userId, environmentId, storageId, screenshotTime, sequence, null!, DateTime.UtcNow);
    }

    public static ScreenshotDocument Update(ScreenshotDocument document, DateTimeOffset screenshotTime, long sequence)
    {
        // User, environment, storage id and Timestamp carry over from the given document; only
        // screenshot time and sequence change, and UpdatedUtcTime is reset to now.
        return new ScreenshotDocument(document.UserId, document.EnvironmentId, document.StorageId, screenshotTime, sequence, document.Timestamp, DateTime.UtcNow);                
    }
}
