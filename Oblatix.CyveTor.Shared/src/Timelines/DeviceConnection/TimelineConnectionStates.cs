namespace Oblatix.CyveTor.Shared.Timelines.DeviceConnection;

/// <summary>
/// A timeline's device connection state as the server sees it. A disconnected timeline takes no
/// more changes.
/// </summary>
public static class TimelineConnectionStates
{
    public const string Connected = "Connected";
    public const string Disconnected = "Disconnected";
}
