/*
 * Builds per-user work-time lookups from the global settings snapshot and reads single users from
 * them. GetExpectedWorkHoursByUser and GetExpectedPresenceByUser turn each custom work-time entry
 * into a dictionary value keyed by OwnerId. An entry whose own setting is disabled takes the
 * global value instead. The per-user getters then look a user up in those dictionaries and return
 * null, or the global presence, when the user is absent.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared;

public static class CustomWorkTimeSettingsHelper
{
    public static int? GetExpectedDurationForUser(int userId,
        Dictionary<int, int> expectedUserWorkHoursInSecondsByUser) {
        // Null here means the user has no expected duration, including when the dictionary is
        // empty because the feature is off.
        return expectedUserWorkHoursInSecondsByUser.TryGetValue(userId, out var value) ? value : null;
    }

    public static RequiredPresence GetRequiredPresenceForUser(int userId, RequiredPresence globalRequiredPresence,
        Dictionary<int, RequiredPresence> expectedPresenceByUser) {
        if (!expectedPresenceByUser.TryGetValue(userId, out var expectedPresence))
            return globalRequiredPresence;

        // A new RequiredPresence is built from the stored From and To rather than returning the
        // stored instance.
        return new RequiredPresence(expectedPresence.From, expectedPresence.To);
    }

    public static int? GetRequiredPresenceFromForUser(int userId,
        Dictionary<int, RequiredPresence> expectedPresenceByUser) {
        return expectedPresenceByUser.TryGetValue(userId, out var expectedPresence)
            ? expectedPresence.FromTotalSeconds
            : null;
    }

    public static int? GetRequiredPresenceToForUser(int userId,
        Dictionary<int, RequiredPresence> expectedPresenceByUser) {
        return expectedPresenceByUser.TryGetValue(userId, out var expectedPresence)
            ? expectedPresence.ToTotalSeconds
            : null;
    }

    public static Dictionary<int, int> GetExpectedWorkHoursByUser(IGlobalAppSettingsSnapshot settingsSnapshot) {
        var expectedWorkHours = settingsSnapshot.GetWorkTimeExpectedWorkHours();

        // Both the global feature flag and the custom-work-time permission must hold, otherwise no
        // user gets an entry.
        if (!expectedWorkHours.Enabled || !settingsSnapshot.CanUpdateWorkTimeCustomWorkTime())
            return new Dictionary<int, int>();

        // ToDictionary throws on a duplicate OwnerId, so each owner may appear once.
        var result = settingsSnapshot.GetWorkTimeCustomWorkTime().ToDictionary(
            x => x.OwnerId,
            x => x.ExpectedWorkHours?.Enabled == true
                ? Convert.ToInt32(TimeSpan.FromHours(x.ExpectedWorkHours.Hours.MustNotBeNull("x.ExpectedWorkHours.Hours")).TotalSeconds)
                : expectedWorkHours.Hours.ExpectedWorkHoursToSeconds());

        return result;
    }

    public static Dictionary<int, RequiredPresence> GetExpectedPresenceByUser(IGlobalAppSettingsSnapshot settingsSnapshot){
        var workTimeRequiredPresence = settingsSnapshot.GetWorkTimeRequiredPresence();

        // Returns an empty collection, which makes GetRequiredPresenceForUser fall back to the
        // global presence for every user.
        if (!workTimeRequiredPresence.Enabled || !settingsSnapshot.CanUpdateWorkTimeCustomWorkTime())
            return [];

        var result = settingsSnapshot.GetWorkTimeCustomWorkTime().ToDictionary(
            ws => ws.OwnerId,
            ws => ws.RequiredPresence?.Enabled == true
                ? new RequiredPresence(ws.RequiredPresence.StartTimeOfDay.MustNotBeNull("ws.RequiredPresence.StartTimeOfDay"),
                    ws.RequiredPresence.EndTimeOfDay.MustNotBeNull("ws.RequiredPresence.EndTimeOfDay"))
                : new RequiredPresence(workTimeRequiredPresence.StartTimeOfDay, workTimeRequiredPresence.EndTimeOfDay));
        
        return result;
    }
}
