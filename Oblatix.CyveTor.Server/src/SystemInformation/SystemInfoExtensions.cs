namespace Oblatix.CyveTor.Server.SystemInformation;

using Shared.SystemInformation;

/// <summary>
/// Extensions for Application information.
/// </summary>
public static class SystemInfoExtensions
{
    /// <summary>
    /// Add an application version to the information.
    /// </summary>
    /// <param name="systemInfo">System information.</param>
    /// <param name="version">Application version.</param>
    /// <returns>A new System information.</returns>
    public static SystemInfo WithVersion(this SystemInfo systemInfo, System.Version version)
    {
        // The result is a new instance in which every field is copied and only the version is
        // replaced; a field added to SystemInfo must be added here too.
        return new SystemInfo(systemInfo.ApplicationStartTime, systemInfo.CommandLineArguments, systemInfo.ConfigurationArguments,
            systemInfo.OperatingSystem, systemInfo.Platform, systemInfo.RuntimeIdentifier, systemInfo.TargetRuntimeIdentifier,
            systemInfo.DeviceSystemName, systemInfo.CurrentUser, systemInfo.InstalledDotNetVersions,
            systemInfo.ApplicationName, version);
    }
}
