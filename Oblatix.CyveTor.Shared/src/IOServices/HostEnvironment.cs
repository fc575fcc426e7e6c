namespace Oblatix.CyveTor.Shared.IOServices;

public enum HostEnvironmentType
{
    Console,
    WindowsService,
    Container,
    Kubernetes,
}

/// <summary>
/// Where the program runs: in Kubernetes, in a container, as a Windows service or in a console.
/// </summary>
public static class HostEnvironment
{
    public static HostEnvironmentType Type { get; } = Detect();

    private static HostEnvironmentType Detect()
    {
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST")))
            return HostEnvironmentType.Kubernetes;
        if (string.Equals(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true", StringComparison.OrdinalIgnoreCase))
            return HostEnvironmentType.Container;
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
            return HostEnvironmentType.WindowsService;
        return HostEnvironmentType.Console;
    }
}
