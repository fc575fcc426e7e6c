namespace Oblatix.CyveTor.Server.Setup;

/// <summary>
/// The setup wizard's page addresses. The prefix defaults to "/" (from the site root); the pages
/// pass "" for an address relative to the wizard's base address.
/// </summary>
public static class Urls
{
    public static string Index(string prefix = "/") => prefix;
    public static string Exit(string prefix = "/") => prefix + "exit";
    public static string Authentication(string prefix = "/") => prefix + "authentication";
    public static string AddAdministrator(string prefix = "/") => prefix + "addAdmin";
    public static string ConnectionStrings(string prefix = "/") => prefix + "connectionStrings";
    public static string DatabaseProviders(string prefix = "/") => prefix + "databaseProviders";
    public static string DatabaseAdministratorCredentials(string prefix = "/") => prefix + "databaseAdminCredentials";
    public static string DatabaseSettings(string prefix = "/", bool newDatabase = false) => prefix + "databaseSettings?newDb=" + (newDatabase ? "true" : "false");
    public static string Https(string prefix = "/") => prefix + "https";
    public static string Language(string prefix = "/") => prefix + "language";
    public static string License(string prefix = "/") => prefix + "license";
    public static string PortNumber(string prefix = "/") => prefix + "portNumber";

    /// <summary>
    /// The error page showing the message, with a link back to returnUrl (given already escaped or
    /// as a plain path).
    /// </summary>
    public static string Error(string message, string returnUrl, string prefix = "/") =>
        prefix + "error?message=" + Uri.EscapeDataString(message ?? string.Empty) + "&returnUrl=" + returnUrl;
}
