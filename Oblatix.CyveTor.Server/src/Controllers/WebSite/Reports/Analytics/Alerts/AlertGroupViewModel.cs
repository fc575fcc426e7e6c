/*
 * Describes one alert group for the analytics view: its id, display name, dated entries and at
 * most one threshold, chosen by the factory that builds it. Early-leave groups carry
 * RequiredPresenceToInSeconds, late-arrival groups RequiredPresenceFromInSeconds,
 * expected-duration groups ExpectedDuration, and absent-workday groups none of them, matching the
 * item factories of the same kinds.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Alerts
{
    public class AlertGroupViewModel
    {
        public string GroupId { get; set; }
        public string Name { get; set; }
        public AlertGroupItemViewModel[] Alerts { get; set; }
        public int? ExpectedDuration { get; set; }
        public int? RequiredPresenceFromInSeconds { get; set; }
        public int? RequiredPresenceToInSeconds { get; set; }

        /// <summary>
        /// The constructor takes alerts third and the three thresholds last, while every factory
        /// takes alerts as its final parameter, so argument positions differ between the two paths.
        /// </summary>
        public AlertGroupViewModel(string groupId, string name, AlertGroupItemViewModel[] alerts, int? expectedDuration, int? requiredPresenceFromInSeconds, int? requiredPresenceToInSeconds)
        {
            GroupId = groupId;
            Name = name;
            Alerts = alerts;
            ExpectedDuration = expectedDuration;
            RequiredPresenceFromInSeconds = requiredPresenceFromInSeconds;
            RequiredPresenceToInSeconds = requiredPresenceToInSeconds;
        }

        public static AlertGroupViewModel CreateEarlyLeaveAlertGroup(string groupId, string name, int requiredPresenceToInSeconds, AlertGroupItemViewModel[] alerts)
        {
            // The threshold goes into the last constructor slot, the "to" bound, leaving the other
            // two thresholds null.
            return new AlertGroupViewModel(groupId, name, alerts, null, null, requiredPresenceToInSeconds);
        }

        public static AlertGroupViewModel CreateLateArrivalAlertGroup(string groupId, string name, int requiredPresenceFromInSeconds, AlertGroupItemViewModel[] alerts)
        {
            return new AlertGroupViewModel(groupId, name, alerts, null, requiredPresenceFromInSeconds, null);
        }

        public static AlertGroupViewModel CreateExpectedDurationAlertGroup(string groupId, string name, int expectedDuration, AlertGroupItemViewModel[] alerts)
        {
            return new AlertGroupViewModel(groupId, name, alerts, expectedDuration, null, null);
        }

        public static AlertGroupViewModel CreateAbsentWorkdaysAlertGroup(string groupId, string name, AlertGroupItemViewModel[] alerts)
        {
            return new AlertGroupViewModel(groupId, name, alerts, null, null, null);
        }
    }
}
