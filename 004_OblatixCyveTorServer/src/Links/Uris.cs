/*
 * Builds absolute API URLs for the server's endpoints. Every public method passes a relative path
 * to CreateUri, which adds the "/api/" prefix, resolves it through UrlHelper and can append a
 * query string of placeholders. Methods that take query values then fill those placeholders with
 * string Replace calls, so the placeholder names and the Replace targets must stay in step.
 */
using System.Xml;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Links;

public class Uris: IUris
{
	private readonly UrlHelper _urlHelper;

	public Uris(UrlHelper urlHelper)
	{
		_urlHelper = urlHelper;
	}

	public string Home()
	{
		// An empty path yields the API root, "/api/".
		return CreateUri("");
	}

	public string Timelines()
	{
		return CreateUri("timelines");
	}

	public string Token()
	{
		return CreateUri("token");
	}

	public string Environments()
	{
		return CreateUri("environments");
	}

	public string Environment(string environmentId)
	{
		return CreateUri($"environments/{environmentId}");
	}

	public string Screenshots()
	{
		return CreateUri("screenshots");
	}

	public string ScreenshotsEnvironment(string environmentId)
	{
		return CreateUri($"screenshots/{environmentId}");
	}

	public string ScreenshotsByQuery(string environmentId)
	{
		return CreateUri($"screenshots/{environmentId}/byquery");
	}

	public string ListScreenshots(string environmentId)
	{
		return CreateUri($"screenshots/{environmentId}/list");
	}

	public string ListScreenshotsUpdates(string environmentId, string updatedAfterTimestamp)
	{
		// CreateUri yields ".../list?updatedAfterTimestamp={updatedAfterTimestamp}", and the
		// placeholder is then replaced by the given text as it stands.
		return CreateUri($"screenshots/{environmentId}/list", "updatedAfterTimestamp").Replace("{updatedAfterTimestamp}", updatedAfterTimestamp);
	}

	public string Screenshot(string environmentId, string fileName)
	{
		return CreateUri($"screenshots/{environmentId}/{fileName}");
	}

	public string GenerateScreenshotThumbnails(string environmentId)
	{
		return CreateUri($"screenshots/{environmentId}/generateThumbnails");
	}

	public string Timeline(string timelineKey)
	{
		return CreateUri($"timelines/{timelineKey}");
	}

	public string TimelineChanges(string timelineKey)
	{
		return CreateUri($"timelines/{timelineKey}/changes");
	}

	public string TimelineActivities(string timelineKey)
	{
		return CreateUri($"timelines/{timelineKey}/activities");
	}

	public string TimelineActivityUpdates(string timelineKey)
	{
		return CreateUri($"timelines/{timelineKey}/activityupdates");
	}

	/// <summary>
	/// When updatedAfterTimestamp is null, the URL has no query string, so the Replace calls find
	/// no placeholders and fromTime and toTime are left out. Otherwise XmlConvert writes both times
	/// in ISO 8601 form with no time zone marker, and the timestamp's Format method supplies its
	/// text.
	/// </summary>
	public string TimelineUpdatedActivities(string timelineKey, DateTime fromTime, DateTime toTime, RandomSequence updatedAfterTimestamp)
	{
		var url = updatedAfterTimestamp == null ? TimelineActivities(timelineKey) : CreateUri($"timelines/{timelineKey}/activities", "fromTime", "toTime", "updatedAfterTimestamp");

		return url
			.Replace("{fromTime}", XmlConvert.ToString(fromTime, XmlDateTimeSerializationMode.Unspecified))
			.Replace("{toTime}", XmlConvert.ToString(toTime, XmlDateTimeSerializationMode.Unspecified))
			.Replace("{updatedAfterTimestamp}", updatedAfterTimestamp?.Format() ?? "");
	}

	public string TimelineProperties(string timelineKey)
	{
		return CreateUri($"timelines/{timelineKey}/properties");
	}

	public string TagCombinationList()
	{
		return CreateUri("tagcombinationlist");
	}

	public string ClientState()
	{
		return CreateUri("clientState");
	}

	public string ClientSettings()
	{
		return CreateUri("clientSettings");
	}

	public string AvailableTagcombinationList()
	{
		return CreateUri("availabletagcombinationlist");
	}

	private string CreateUri(string path, params string[] parameterNames)
	{
		return _urlHelper.GetAbsoluteUrl($"/api/{path}") + CreateParameters(parameterNames);
	}

	/// <summary>
	/// Turns names into placeholder pairs: ["fromTime", "toTime"] gives
	/// "?fromTime={fromTime}&amp;toTime={toTime}". A null or empty list gives an empty string, so
	/// plain paths get no '?'.
	/// </summary>
	private static string CreateParameters(string[] parameterNames)
	{
		return parameterNames == null || parameterNames.Length == 0 ? string.Empty : "?" + string.Join("&", parameterNames.Select(it => $"{it}={{{it}}}").ToArray());
	}
}
