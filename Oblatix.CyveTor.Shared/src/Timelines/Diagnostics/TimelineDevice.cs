namespace Oblatix.CyveTor.Shared.Timelines.Diagnostics;

/// <summary>
/// Names one user's device in reports, where the same device may serve several users.
/// </summary>
public static class TimelineDevice
{
    public static string CreateId(int userId, string environmentId) => $"{userId};{environmentId}";

    public static string CreateName(string? deviceDisplayName, string? userDisplayName)
    {
        if (string.IsNullOrEmpty(deviceDisplayName))
            return userDisplayName ?? "";
        return string.IsNullOrEmpty(userDisplayName) ? deviceDisplayName : $"{deviceDisplayName} ({userDisplayName})";
    }
}
