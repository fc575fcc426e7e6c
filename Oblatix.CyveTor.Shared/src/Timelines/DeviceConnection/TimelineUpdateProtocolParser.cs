using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace Oblatix.CyveTor.Shared.Timelines.DeviceConnection;

public static class TimelineUpdateProtocolParser
{
    public static string Format(TimelineUpdateProtocol protocol) => protocol switch
    {
        TimelineUpdateProtocol.SourceIds => "sourceIds",
        _ => "changes"
    };

    public static TimelineUpdateProtocol Parse(string? text) =>
        string.Equals(text, "sourceIds", StringComparison.OrdinalIgnoreCase)
            ? TimelineUpdateProtocol.SourceIds
            : TimelineUpdateProtocol.Changes;
}
