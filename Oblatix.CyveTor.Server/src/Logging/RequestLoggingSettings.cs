/*
 * Settings that choose which requests are logged. AreEqualTo compares the arrays by content,
 * whereas the record's generated equality compares array references.
 */
namespace Oblatix.CyveTor.Server.Logging;

using Shared.Helpers;

public record RequestLoggingSettings(
    bool LogAllDebugRequests,
    string[]? Addresses,
    string[]? DeviceNames,
    string[]? EnvironmentIds,
    string[]? Paths)
{
    /// <summary>
    /// Fallback when the settings key is absent: debug-all is off and there are no filter lists.
    /// </summary>
    public static RequestLoggingSettings Default { get; } = new(false, null, null, null, null);

    public bool AreEqualTo(RequestLoggingSettings other)
    {
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return
        LogAllDebugRequests == other.LogAllDebugRequests &&
        Addresses.NullableSequenceEqual(other.Addresses) &&
        DeviceNames.NullableSequenceEqual(other.DeviceNames) &&
        EnvironmentIds.NullableSequenceEqual(other.EnvironmentIds) &&
        Paths.NullableSequenceEqual(other.Paths);
    }
}
