namespace Oblatix.CyveTor.Shared.Screenshots.Storage.Events;

/// <summary>
/// Why capture files were deleted; written to the log with each deletion.
/// </summary>
public enum ScreenshotDeleteReason
{
    /// <summary>The client asked for the deletion (DELETE api/screenshots/{environmentId}/byquery).</summary>
    Manual,
    /// <summary>A user or an administrator deleted them in the web app.</summary>
    User,
    /// <summary>The data they belong to was deleted (for example a day of a timeline).</summary>
    Delete,
    /// <summary>Removed to keep the storage within its limits.</summary>
    SizeLimit,
    /// <summary>Older than the days that screenshots are kept ("screenshots.keepDays").</summary>
    Expired,
}
