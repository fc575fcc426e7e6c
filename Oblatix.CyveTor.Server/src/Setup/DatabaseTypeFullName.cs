namespace Oblatix.CyveTor.Server.Setup
{
    /// <summary>
    /// Database type full names.
    /// </summary>
    public static class DatabaseTypeFullName
    {
        /// <summary>
        /// Database type for CyveTor core database.
        /// </summary>
        public static string CyveTorCore = "CyveTorCore";

        /// <summary>
        /// Database type for CyveTor reports database.
        /// </summary>
        public static string CyveTorReports = "CyveTorReports";
    }
}
