/*
 * Pairs a numeric alert type with its groups ordered by descending alert count. The factories fix
 * the type numbers 1 to 4, and the empty alert leaves Groups null.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Alerts;

public class AlertViewModel
{
    public int AlertType { get; set; }
    public AlertGroupViewModel[]? Groups { get; set; }

    public AlertViewModel(int alertType, AlertGroupViewModel[] groups)
    {
        AlertType = alertType;

        // Null groups leave Groups null through the null-conditional; groups with 2, 5 and 1
        // alerts are stored in the order 5, 2, 1.
        Groups = groups?.OrderByDescending(a => a.Alerts.Length)
            .ToArray();
    }

    public static AlertViewModel CreateEmptyAlert(int alertType)
    {
        // null! suppresses the nullable warning, so the constructor receives null and Groups stays
        // null.
        return new AlertViewModel(alertType, null!);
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
