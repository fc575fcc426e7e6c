namespace Oblatix.CyveTor.Shared;

public static class Paths
{
    /// <summary>
    /// The folder of the executable (where settings.json, Translations and the plugins lie).
    /// </summary>
    public static string ApplicationDir { get; } = Path.GetFullPath(AppContext.BaseDirectory);

    /// <summary>
    /// A relative path taken from the application folder; an absolute path as it is.
    /// </summary>
    public static string ResolveApplicationPath(string path) =>
        Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(ApplicationDir, path));
}
