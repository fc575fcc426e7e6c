/*
 * Names an environment and an image for deleting a single thumbnail.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public record DeleteThumbnailViewModel(string EnvironmentId,
										string Image);
