namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

/// <param name="Items">Enumerable items</param>
/// <param name="Header">Header</param>
public record StartEndReportsResponse(StartEndReportItem[] Items, StartEndReportHeaderModel Header);
