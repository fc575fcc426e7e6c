/*
 * Builds a screenshot list from the given screenshot models and timestamp string. Only the
 * environment id is read from the document.
 */
using Oblatix.CyveTor.Server.Screenshots;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public record ScreenshotListModel(string EnvironmentId,
	ScreenshotModel[] Screenshots,
	string Timestamp)
{
	public static ScreenshotListModel CreateListScreenshots(ScreenshotDocument document, ScreenshotModel[] screenshots,
		string timestamp) =>
		new(document.EnvironmentId, screenshots, timestamp);
}
