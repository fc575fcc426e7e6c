/*
 * Builds screenshot list update states. One kind copies an existing state through a record with
 * expression, replacing its data and giving it a fresh random GUID string as its timestamp. The
 * other kind is a new state for a time range whose third constructor argument is null.
 */
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;

namespace Oblatix.CyveTor.Server.Screenshots;

public static class ScreenshotListUpdateStateHelper {
    public static ScreenshotListUpdateState CreateFromExisting(this ScreenshotListUpdateState existingState, Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry> newData) {
        // Only Data and Timestamp change; every other property, including the time range, carries
        // over from the existing state.
        return existingState with {
            Data = newData,
            Timestamp = Guid.NewGuid().ToString()
        };
    }

    public static ScreenshotListUpdateState CreateNew(Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry> newData, DateTimeOffset fromTime, DateTimeOffset toTime) {
        return new ScreenshotListUpdateState(newData, Guid.NewGuid().ToString(), null, fromTime, toTime);
    }
}
