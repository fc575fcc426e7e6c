using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace Oblatix.CyveTor.Shared.Timelines.Diagnostics;

/// <summary>
/// The update state sent to a legacy (V2) device: the key its next update must name, the data
/// it stored with it, and whether the timeline is being updated now.
/// </summary>
public class UpdateStateResource
{
    public string? UpdateKey { get; set; }
    public string? UpdateData { get; set; }
    public bool IsUpdating { get; set; }
    public string? TimelineId { get; set; }

    public static UpdateStateResource Create(Timeline timeline, bool isUpdating, string? legacyTimelineId)
    {
        return new UpdateStateResource
        {
            UpdateKey = timeline.DeviceUpdateState?.UpdateKey,
            UpdateData = timeline.DeviceUpdateState?.UpdateData,
            IsUpdating = isUpdating,
            TimelineId = legacyTimelineId,
        };
    }
}
