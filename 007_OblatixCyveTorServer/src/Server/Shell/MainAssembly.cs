using System.Reflection;

namespace Server.Shell;

/// <summary>
/// The server's own assembly (CyveTorServer); its folder is the application folder.
/// </summary>
public static class MainAssembly
{
    public static Assembly Current { get; } = typeof(MainAssembly).Assembly;
}
