using System.Reflection;
using System.Runtime.InteropServices;

namespace Oblatix.CyveTor.Shared.SystemInformation;

/// <summary>
/// What the running program and its machine are: name and version of the application, operating
/// system, runtime.
/// </summary>
public sealed class SystemInfo
{
    public const string DefaultApplicationName = "CyveTor Server";

    private static readonly Lazy<SystemInfo> CurrentInfo = new(() => new SystemInfo(MainAssembly.Current));

    private SystemInfo(Assembly mainAssembly)
    {
        var version = mainAssembly.GetName().Version ?? new Version(1, 0, 0, 0);
        ApplicationName = DefaultApplicationName;
        ApplicationVersion = version;
        ApplicationVersionString = version.ToString(3);
        ApplicationStartTime = DateTime.UtcNow;
        CommandLineArguments = Environment.GetCommandLineArgs().Skip(1).ToArray();
        ConfigurationArguments = [];
        CurrentUser = Environment.UserName;
        DeviceSystemName = Environment.MachineName;
        OperatingSystem = RuntimeInformation.OSDescription;
        Platform = RuntimeInformation.OSArchitecture.ToString();
        RuntimeIdentifier = RuntimeInformation.RuntimeIdentifier;
        TargetRuntimeIdentifier = mainAssembly.GetCustomAttribute<System.Runtime.Versioning.TargetFrameworkAttribute>()?.FrameworkName ?? RuntimeInformation.FrameworkDescription;
        InstalledDotNetVersions = [Environment.Version.ToString()];
    }

    public SystemInfo(DateTime applicationStartTime, string[] commandLineArguments, string[] configurationArguments,
        string operatingSystem, string platform, string runtimeIdentifier, string targetRuntimeIdentifier,
        string deviceSystemName, string currentUser, string[] installedDotNetVersions,
        string applicationName, Version applicationVersion)
    {
        ApplicationStartTime = applicationStartTime;
        CommandLineArguments = commandLineArguments;
        ConfigurationArguments = configurationArguments;
        OperatingSystem = operatingSystem;
        Platform = platform;
        RuntimeIdentifier = runtimeIdentifier;
        TargetRuntimeIdentifier = targetRuntimeIdentifier;
        DeviceSystemName = deviceSystemName;
        CurrentUser = currentUser;
        InstalledDotNetVersions = installedDotNetVersions;
        ApplicationName = applicationName;
        ApplicationVersion = applicationVersion;
        ApplicationVersionString = applicationVersion.ToString(3);
    }

    public static SystemInfo Current => CurrentInfo.Value;

    public string ApplicationName { get; }

    public Version ApplicationVersion { get; }

    /// <summary>
    /// "major.minor.build".
    /// </summary>
    public string ApplicationVersionString { get; }

    public DateTime ApplicationStartTime { get; }

    public string[] CommandLineArguments { get; }

    public string[] ConfigurationArguments { get; }

    public string CurrentUser { get; }

    /// <summary>
    /// The machine's own name.
    /// </summary>
    public string DeviceSystemName { get; }

    public string OperatingSystem { get; }

    public string Platform { get; }

    public bool IsWindows() => System.OperatingSystem.IsWindows();

    public string RuntimeIdentifier { get; }

    public string TargetRuntimeIdentifier { get; }

    /// <summary>
    /// The versions of the .NET runtime (the running one).
    /// </summary>
    public string[] InstalledDotNetVersions { get; }
}
