/// <summary>
/// Holds the message templates used when license files fail to load or save and for the unknown
/// application name. Each field starts empty and is a writable static, so until set, formatting
/// them yields empty text.
/// </summary>
internal static class MessageStrings
{
    public static string LicenseFileLoadFailed = string.Empty;
    public static string LicenseFileLoadFailedMessage = string.Empty;
    public static string TrialExpiredMessageUnformatted = string.Empty;
    public static string FullUnableToRunMessageUnformatted = string.Empty;
    public static string ApplicationUnknownName = string.Empty;
    public static string LicenseFileSaveFailed = string.Empty;
    public static string LicenseFileSaveFailedMessage = string.Empty;
}
