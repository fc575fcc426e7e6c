/*
 * Decides whether an HTTP request is picked for debug request logging. Create turns
 * RequestLoggingSettings into lookup sets and parsed path rules, and IsMatch tests each request
 * against them. A request matches only when debug is on and every configured filter matches. Debug
 * is on through the debugLogEnabled callback, or through an X-Request-ID header when all debug
 * requests are logged. The filters cover remote IP, path, device-name header and environment-id
 * header.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Oblatix.CyveTor.Server.Logging;

public class RequestMatcher(
	Func<bool> debugLogEnabled,
	bool logAllDebugRequests,
	IReadOnlySet<IPAddress> addresses,
	IReadOnlySet<string> deviceNames,
	IReadOnlySet<string> environmentIds,
	RequestMatcherPath[] paths
)
{
	private readonly Func<bool> _debugLogEnabled = debugLogEnabled;
	private readonly bool _logAllDebugRequests = logAllDebugRequests;
	private readonly IReadOnlySet<IPAddress> _addresses = addresses;
	private readonly IReadOnlySet<string> _deviceNames = deviceNames;
	private readonly IReadOnlySet<string> _environmentIds = environmentIds;
	private readonly RequestMatcherPath[] _paths = paths;

	/// <summary>
	/// Settings lists left null become null filters, which IsMatch treats as matching everything.
	/// Unparsable IP addresses are logged and dropped, so a list holding only invalid ones becomes
	/// an empty set that matches no request.
	/// </summary>
	public static RequestMatcher Create(Func<bool> debugLogEnabled, RequestLoggingSettings requestLoggingSettings, ILogger<RequestMatcher> logger)
	{
		IEnumerable<IPAddress> GetIpAddresses(IEnumerable<string> settingsAddresses)
		{
			foreach (var address in settingsAddresses)
			{
				if (!IPAddress.TryParse(address, out var ipAddress))
				{
					logger.LogWarning("Invalid IP address {address}. It will be ignored", address);
					continue;
				}
				yield return ipAddress;
			}
		}

		return new RequestMatcher(
			debugLogEnabled: debugLogEnabled,
			logAllDebugRequests: requestLoggingSettings.LogAllDebugRequests,
			addresses: requestLoggingSettings.Addresses == null ? null : GetIpAddresses(requestLoggingSettings.Addresses).ToHashSet(),
			deviceNames: requestLoggingSettings.DeviceNames?.ToHashSet(),
			environmentIds: requestLoggingSettings.EnvironmentIds?.ToHashSet(),
			paths: requestLoggingSettings.Paths?.Select(RequestMatcherPath.Parse).ToArray()
		);
	}

	public bool IsMatch(HttpContext context)
	{
		var enableDebug = _debugLogEnabled() || (_logAllDebugRequests && context.Request.Headers.ContainsKey("X-Request-ID"));
		var addressMatch = _addresses == null || (context.Connection.RemoteIpAddress != null && _addresses.Contains(context.Connection.RemoteIpAddress));
		// Trailing slashes are removed so that /api/x/ compares equal to a configured /api/x.
		var requestPath = ((string)context.Request.Path).TrimEnd('/');
		var pathMatch = _paths == null || _paths.Any(path => path.Matches(requestPath));
		var deviceNameMatch = FilterMatches("CyveTor-Env-DeviceSystemName", _deviceNames);
		var environmentIdMatch = FilterMatches("CyveTor-Env-EnvironmentId", _environmentIds);
		return enableDebug && addressMatch && pathMatch && deviceNameMatch && environmentIdMatch;
		bool FilterMatches(string headerName, IReadOnlySet<string> filterValues)
		{
			// Repeated headers are joined with commas by ToString, so the filter must hold that
			// combined text to match.
			return filterValues == null ||
			       (context.Request.Headers.TryGetValue(headerName, out var headerValues) &&
			        filterValues.Contains(headerValues.ToString()));
		}
	}
}

public record RequestMatcherPath(string Path, string StartsWithPath)
{
	public static RequestMatcherPath Parse(string path)
	{
		return path.EndsWith('*') ?
			new RequestMatcherPath(path[..^1].TrimEnd('/'), path[..^1]) :
			new RequestMatcherPath(path.TrimEnd('/'), null);
	}

	public bool Matches(string path) => Path == path || StartsWithPath != null && path.StartsWith(StartsWithPath);
}
