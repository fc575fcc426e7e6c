/*
 * Decides for each HTTP request whether it should be logged at debug level. Create turns
 * RequestLoggingSettings into lookup sets and parsed path patterns. IsMatch then requires every
 * configured filter to accept the request, and a filter left null accepts everything.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Oblatix.CyveTor.Server.Logging;

public class RequestMatcher
{
	private readonly Func<bool> _debugLogEnabled;
	private readonly bool _logAllDebugRequests;
	private readonly IReadOnlySet<IPAddress>? _addresses;
	private readonly IReadOnlySet<string>? _deviceNames;
	private readonly IReadOnlySet<string>? _environmentIds;
	private readonly RequestMatcherPath[]? _paths;

	public RequestMatcher(
		Func<bool> debugLogEnabled,
		bool logAllDebugRequests,
		IReadOnlySet<IPAddress>? addresses,
		IReadOnlySet<string>? deviceNames,
		IReadOnlySet<string>? environmentIds,
		RequestMatcherPath[]? paths)
	{
		_debugLogEnabled = debugLogEnabled;
		_logAllDebugRequests = logAllDebugRequests;
		_addresses = addresses;
		_deviceNames = deviceNames;
		_environmentIds = environmentIds;
		_paths = paths;
	}

	public static RequestMatcher Create(Func<bool> debugLogEnabled, RequestLoggingSettings requestLoggingSettings, ILogger<RequestMatcher> logger)
	{
		return new RequestMatcher(
			debugLogEnabled,
			requestLoggingSettings.LogAllDebugRequests,
			requestLoggingSettings.Addresses == null ? null : ParseAddresses(requestLoggingSettings.Addresses).ToHashSet(),
			requestLoggingSettings.DeviceNames?.ToHashSet(),
			requestLoggingSettings.EnvironmentIds?.ToHashSet(),
			requestLoggingSettings.Paths?.Select(RequestMatcherPath.Parse).ToArray()
		);

		// Skips addresses that don't parse and logs a warning for each one. ToHashSet runs this
		// iterator at once, so the warnings appear during Create. If every entry is invalid, the
		// set is empty rather than null, and no address can match.
		IEnumerable<IPAddress> ParseAddresses(IEnumerable<string> settingsAddresses)
		{
			foreach (var address in settingsAddresses)
			{
				if (IPAddress.TryParse(address, out var ip))
					yield return ip;

				else
					logger.LogWarning("Invalid IP address {address}. It will be ignored", address);
			}
		}
	}

	public bool IsMatch(HttpContext context)
	{
		// The trailing '/' is trimmed so that "/api/x/" and "/api/x" compare alike against the
		// parsed paths.
		return IsDebugLogEnabled() && IsAddressMatch() && IsPathMatch(((string)context.Request.Path).TrimEnd('/'))
			&& IsHeaderMatch("CyveTor-Env-DeviceSystemName", _deviceNames)
			&& IsHeaderMatch("CyveTor-Env-EnvironmentId", _environmentIds);

		bool IsDebugLogEnabled()
		{
			// The callback is read on every request, so a debug level changed at run time takes
			// effect. Otherwise LogAllDebugRequests admits only requests that carry an
			// X-Request-ID header.
			return _debugLogEnabled() || _logAllDebugRequests && context.Request.Headers.ContainsKey("X-Request-ID");
		}

		bool IsAddressMatch()
		{
			return _addresses == null || context.Connection.RemoteIpAddress != null && _addresses.Contains(context.Connection.RemoteIpAddress);
		}

		bool IsPathMatch(string requestPath)
		{
			return _paths == null || _paths.Any(it => it.Matches(requestPath));
		}

		bool IsHeaderMatch(string headerName, IReadOnlySet<string>? allowedValues)
		{
			// A missing header fails a filter that is set. ToString joins several header values
			// with commas, so they match only an entry with that exact joined text.
			return allowedValues == null || context.Request.Headers.TryGetValue(headerName, out var value) && allowedValues.Contains(value.ToString());
		}
	}
}
