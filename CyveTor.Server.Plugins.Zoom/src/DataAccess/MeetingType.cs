namespace CyveTor.Server.Plugins.Zoom.DataAccess;

/// <summary>
/// Numeric values are the meeting type codes used by the video-meeting service; 4 through 7 are not
/// defined here.
/// </summary>
public enum MeetingType
{
    /// <summary>Instant meeting.</summary>
    Instant = 1,

    /// <summary>Scheduled meeting.</summary>
    Scheduled = 2,

    /// <summary>Recurring meeting with no fixed time.</summary>
    NoFixedRecurring = 3,

    /// <summary>Recurring meeting with fixed time.</summary>
    FixedRecurring = 8,
}
