/*
 * Holds the detail rows, the total untagged time, and the count of days that have untagged time.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.UntaggedTime.Details;

public record GetUntaggedTimeReportDetailsResponse(
  UntaggedTimeReportDetailsRow[] Rows,
  double TotalUntaggedTime,
  int DaysWithUntaggedTime);
