namespace Oblatix.CyveTor.Shared.IOServices;

/// <summary>
/// Where the program runs: in Kubernetes (KUBERNETES_SERVICE_HOST is set), in another container
/// (/.dockerenv exists or DOTNET_RUNNING_IN_CONTAINER is true), or directly on the operating system.
/// </summary>
public static class HostEnvironment
{
    public static HostEnvironmentType Type { get; } = Detect();

    private static HostEnvironmentType Detect()
    {
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST")))
            return HostEnvironmentType.Kubernetes;
        if (File.Exists("/.dockerenv") ||
            string.Equals(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true", StringComparison.OrdinalIgnoreCase))
            return HostEnvironmentType.Container;
        if (OperatingSystem.IsWindows())
            return HostEnvironmentType.Windows;
        if (OperatingSystem.IsMacOS())
            return HostEnvironmentType.MacOS;
        return HostEnvironmentType.Linux;
    }
}

public enum HostEnvironmentType
{
    Windows,
    Linux,
    MacOS,
    Container,
    Kubernetes,
}
