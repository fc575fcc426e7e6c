namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests
{
    /// <summary>
    /// Represents chart data for a specific productivity type, containing its name and hourly totals.
    /// </summary>
    /// <param name="Name">The name of the productivity type.</param>
    /// <param name="TotalHours">
    /// An array of total hours spent on the productivity type, organized by CyveTor day-hour index (0-23).
    /// Each index represents a specific hour, with positive values for productive time and negative values for unproductive time.
    /// </param>
    public record ProductivityByHourChartModel(string Name, decimal[] TotalHours);
}
