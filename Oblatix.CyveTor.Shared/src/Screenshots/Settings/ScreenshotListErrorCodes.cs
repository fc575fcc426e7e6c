namespace Oblatix.CyveTor.Shared.Screenshots.Settings;

public static class ScreenshotListErrorCodes
{
    /// <summary>
    /// The list timestamp the client sent is no longer known: it has to ask for the whole list.
    /// </summary>
    public static readonly string ExpiredTimestamp = "Screenshots/ExpiredTimestamp";
}
