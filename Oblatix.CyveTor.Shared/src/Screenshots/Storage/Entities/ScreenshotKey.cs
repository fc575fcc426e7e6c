namespace Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;

/// <summary>
/// Identifies one capture of a device (user and storage id): its time with the client's offset,
/// the image size, the client's sequence number and whether the application changed, plus the
/// file extension with its dot (".jpeg"). Two keys are equal when all parts are.
/// </summary>
public sealed record ScreenshotKey(
    int UserId,
    string StorageId,
    DateTimeOffset Time,
    int? Width,
    int? Height,
    long? Sequence,
    bool? ApplicationChanged,
    string FileExtension);
