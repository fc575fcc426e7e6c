namespace Oblatix.CyveTor.Shared.Timelines.Locking;

/// <summary>
/// The update key and data a legacy (V2) device sent with its last activity update; the next
/// update must name this key.
/// </summary>
public record DeviceUpdateState(string? UpdateKey, string? UpdateData);
