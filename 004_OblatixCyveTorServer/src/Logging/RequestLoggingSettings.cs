/*
 * Holds the request-logging filters read from settings. A null array means that filter is not set,
 * and Default sets none of them.
 */
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Logging;

public record RequestLoggingSettings(bool LogAllDebugRequests, string[]? Addresses, string[]? DeviceNames, string[]? EnvironmentIds, string[]? Paths)
{
	public static RequestLoggingSettings Default { get; } = new(false, null, null, null, null);

	/// <summary>
	/// Compares the arrays by their contents through NullableSequenceEqual, because the record's
	/// generated equality would compare array references.
	/// </summary>
	public bool AreEqualTo(RequestLoggingSettings other)
	{
		if (ReferenceEquals(this, other))
			return true;

		return LogAllDebugRequests == other.LogAllDebugRequests
			&& EnumerableHelper.NullableSequenceEqual<string>(Addresses, other.Addresses)
			&& EnumerableHelper.NullableSequenceEqual<string>(DeviceNames, other.DeviceNames)
			&& EnumerableHelper.NullableSequenceEqual<string>(EnvironmentIds, other.EnvironmentIds)
			&& EnumerableHelper.NullableSequenceEqual<string>(Paths, other.Paths);
	}
}
