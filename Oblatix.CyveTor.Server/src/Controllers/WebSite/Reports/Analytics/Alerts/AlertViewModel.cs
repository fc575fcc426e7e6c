/*
 * Holds one kind of alert, coded 1 to 4 by the factory methods, together with its groups, which
 * are sorted so the groups with the most alerts come first.
 */
using System.Linq;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Alerts;

public class AlertViewModel
{
    public int AlertType { get; set; }

    public AlertGroupViewModel[] Groups { get; set; }

    public AlertViewModel(
        int alertType,
        AlertGroupViewModel[] groups)
    {
        AlertType = alertType;
        // Null stays null, which is how CreateEmptyAlert builds an alert without groups; groups
        // holding 2, 5 and 1 alerts end up ordered 5, 2, 1.
        Groups = groups?
            .OrderByDescending(x => x.Alerts.Length)
            .ToArray();
    }

    public static AlertViewModel CreateEmptyAlert(int alertType)
    {
        return new AlertViewModel(alertType, null);
    }

    public static AlertViewModel CreateEarlyLeaveAlert(AlertGroupViewModel[] groups)
    {
        return new AlertViewModel(3, groups);
    }

    public static AlertViewModel CreateLateArrivalAlert(AlertGroupViewModel[] groups)
    {
        return new AlertViewModel(2, groups);
    }

    public static AlertViewModel CreateExpectedDurationAlert(AlertGroupViewModel[] groups)
    {
        return new AlertViewModel(1, groups);
    }

    public static AlertViewModel CreateAbsentWorkdaysAlert(AlertGroupViewModel[] groups)
    {
        return new AlertViewModel(4, groups);
    }
}
