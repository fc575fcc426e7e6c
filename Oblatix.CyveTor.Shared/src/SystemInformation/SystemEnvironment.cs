using System.Dynamic;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.SystemInformation;

/// <summary>
/// What a device reported about itself (sent by the clients as "CyveTor-Env-*" headers): values
/// by camel-case key, matched without regard to case, with the well-known keys as properties.
/// </summary>
public class SystemEnvironment : Dictionary<string, string?>
{
    public const string EnvironmentIdKey = "environmentId";
    public const string DeviceNameKey = "deviceName";
    public const string DeviceSystemNameKey = "deviceSystemName";
    public const string DeviceAddressKey = "deviceAddress";
    public const string OperatingSystemKey = "operatingSystem";
    public const string ApplicationNameKey = "applicationName";
    public const string ApplicationVersionKey = "applicationVersion";
    public const string UserNameKey = "userName";

    /// <summary>
    /// The key under which the older clients sent the environment id.
    /// </summary>
    public const string LegacyEnvironmentIdKey = "databaseId";

    public SystemEnvironment()
        : base(StringComparer.OrdinalIgnoreCase)
    {
    }

    public string? EnvironmentId
    {
        get => GetString(EnvironmentIdKey);
        set => this[EnvironmentIdKey] = value;
    }

    public string? DeviceName
    {
        get => GetString(DeviceNameKey);
        set => this[DeviceNameKey] = value;
    }

    public string? DeviceSystemName
    {
        get => GetString(DeviceSystemNameKey);
        set => this[DeviceSystemNameKey] = value;
    }

    public string? DeviceAddress
    {
        get => GetString(DeviceAddressKey);
        set => this[DeviceAddressKey] = value;
    }

    public string? OperatingSystem
    {
        get => GetString(OperatingSystemKey);
        set => this[OperatingSystemKey] = value;
    }

    /// <summary>The operating system's name, as the web views show it.</summary>
    public string? OperatingSystemName => OperatingSystem;

    public string? ApplicationVersion
    {
        get => GetString(ApplicationVersionKey);
        set => this[ApplicationVersionKey] = value;
    }

    public string? GetString(string key) => TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// The environment of this server: its environment id and device name from the settings, and
    /// what the system tells about itself.
    /// </summary>
    public static SystemEnvironment CreateCurrent(SystemInfo systemInfo, EnvironmentSettings environmentSettings) =>
        new()
        {
            EnvironmentId = environmentSettings.EnvironmentId,
            DeviceName = environmentSettings.DeviceName,
            DeviceSystemName = systemInfo.DeviceSystemName,
            OperatingSystem = systemInfo.OperatingSystem,
            [ApplicationNameKey] = systemInfo.ApplicationName,
            [ApplicationVersionKey] = systemInfo.ApplicationVersionString,
            [UserNameKey] = systemInfo.CurrentUser,
        };

    /// <summary>
    /// The environment an older client sent as a JSON object; its "databaseId" is the environment
    /// id. Null stays null.
    /// </summary>
    public static SystemEnvironment? CreateFromLegacy(ExpandoObject? legacyEnvironment)
    {
        if (legacyEnvironment is null)
            return null;

        var environment = new SystemEnvironment();
        foreach (var (key, value) in legacyEnvironment)
            environment[key] = value?.ToString();
        if (environment.EnvironmentId is null && environment.GetString(LegacyEnvironmentIdKey) is { } legacyId)
            environment.EnvironmentId = legacyId;
        return environment;
    }
}
