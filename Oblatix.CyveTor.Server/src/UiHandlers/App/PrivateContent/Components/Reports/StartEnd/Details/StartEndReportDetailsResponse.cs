/*
 * Pairs the report's detail rows with one summary header for them.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd.Details;

public record StartEndReportDetailsResponse(
    StartEndReportDetailItemModel[] Items,
    StartEndReportDetailsHeaderModel Header);
