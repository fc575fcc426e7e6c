/*
 * Builds absolute addresses for the server's /api endpoints. Each public method passes a relative
 * path to CreateUri, which prefixes /api/ and lets UrlHelper make the address absolute. Query
 * parameters are added as {name} placeholders that the calling method then replaces with real
 * values. LinksModule registers the class as IUris.
 */
using System.Xml;
using Autofac;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Links;

public class Uris : IUris
{
	private readonly UrlHelper _urlHelper;

	public Uris(UrlHelper urlHelper)
	{
		_urlHelper = urlHelper;
	}

	public string Home() => CreateUri(relativePath: string.Empty);
	public string Timelines() => CreateUri("timelines");
	public string Token() => CreateUri("token");
	public string Environments() => CreateUri("environments");
	public string Environment(string environmentId) => CreateUri($"environments/{environmentId}");
	public string Screenshots() => CreateUri("screenshots");
	public string ScreenshotsEnvironment(string environmentId) => CreateUri($"screenshots/{environmentId}");
	public string ScreenshotsByQuery(string environmentId) => CreateUri($"screenshots/{environmentId}/byquery");
	public string ListScreenshots(string environmentId) => CreateUri($"screenshots/{environmentId}/list");
	/// <summary>
	/// The query becomes ?updatedAfterTimestamp={updatedAfterTimestamp}, and the placeholder is
	/// then swapped for the given value as is.
	/// </summary>
	public string ListScreenshotsUpdates(string environmentId, string updatedAfterTimestamp) => CreateUri($"screenshots/{environmentId}/list", "updatedAfterTimestamp").Replace("{updatedAfterTimestamp}", updatedAfterTimestamp);
	public string Screenshot(string environmentId, string fileName) => CreateUri($"screenshots/{environmentId}/{fileName}");
	public string GenerateScreenshotThumbnails(string environmentId) => CreateUri($"screenshots/{environmentId}/generateThumbnails");
	public string Timeline(string timelineKey) => CreateUri($"timelines/{timelineKey}");
	public string TimelineChanges(string timelineKey) => CreateUri($"timelines/{timelineKey}/changes");
	public string TimelineActivities(string timelineKey) => CreateUri($"timelines/{timelineKey}/activities");
	public string TimelineActivityUpdates(string timelineKey) => CreateUri($"timelines/{timelineKey}/activityupdates");

	/// <summary>
	/// With no timestamp sequence, the plain activities address is used, which has no placeholders,
	/// so all three replacements leave it unchanged. Otherwise the times are written as XML
	/// dateTime text and the sequence through its Format method.
	/// </summary>
	public string TimelineUpdatedActivities(string timelineKey, DateTime fromTime, DateTime toTime, RandomSequence updatedAfterTimestamp)
	{
		var uri = updatedAfterTimestamp == null ? TimelineActivities(timelineKey) : CreateUri($"timelines/{timelineKey}/activities", "fromTime", "toTime", "updatedAfterTimestamp");
		return uri
			.Replace("{fromTime}", XmlConvert.ToString(fromTime, XmlDateTimeSerializationMode.Unspecified))
			.Replace("{toTime}", XmlConvert.ToString(toTime, XmlDateTimeSerializationMode.Unspecified))
			.Replace("{updatedAfterTimestamp}", updatedAfterTimestamp?.Format() ?? "");
	}

	public string TimelineProperties(string timelineKey) => CreateUri($"timelines/{timelineKey}/properties");
	public string TagCombinationList() => CreateUri("tagcombinationlist");
	public string ClientState() => CreateUri("clientState");
	public string ClientSettings() => CreateUri("clientSettings");
	public string AvailableTagcombinationList() => CreateUri("availabletagcombinationlist");

	/// <summary>
	/// The query string is appended after the absolute URL is built, so GetAbsoluteUrl only sees
	/// the path part.
	/// </summary>
	private string CreateUri(string relativePath, params string[] parameters) => $"{_urlHelper.GetAbsoluteUrl($"/api/{relativePath}")}{CreateParameters(parameters)}";

	private static string CreateParameters(string[] parameters)
	{
		// Each name becomes name={name}, joined by &. For fromTime and toTime this gives
		// ?fromTime={fromTime}&toTime={toTime}, and a null or empty array adds no query.
		return parameters != null && parameters.Length > 0 ? $"?{string.Join("&", parameters.Select(p => $"{p}={{{p}}}").ToArray())}" : string.Empty;
	}
}

public class LinksModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		// No lifetime is set, so Autofac's default creates a new Uris for each resolve.
		builder.RegisterType<Uris>().As<IUris>();
	}
}
