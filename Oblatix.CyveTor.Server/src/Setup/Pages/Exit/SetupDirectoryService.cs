namespace Oblatix.CyveTor.Server.Setup.Pages.Exit;

public static class SetupDirectoryService
{
    public static string CombinePathWithCurrentDirectory(string path)
    {
        // Resolves against the process working directory. An absolute path is returned unchanged.
        return Path.Combine(Directory.GetCurrentDirectory(), path);
    }
}
