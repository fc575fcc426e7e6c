/*
 * Pairs an optional timeline key with optional image names, both settable.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public class EnsureThumbnailViewModel
{
	public string? TimelineKey { get; set; }

	public string[]? Images { get; set; }
}
