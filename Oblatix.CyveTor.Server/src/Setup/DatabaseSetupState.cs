namespace Oblatix.CyveTor.Server.Setup
{
    /// <summary>
    /// Model for database connection setup.
    /// </summary>
    public class DatabaseSetupState
    {
        /// <summary>
        /// Gets or sets database provider.
        /// </summary>
        public string? DatabaseProvider { get; set; }

        /// <summary>
        /// Gets or sets server name.
        /// </summary>
        public string? ServerName { get; set; }

        /// <summary>
        /// Gets or sets admin username.
        /// </summary>
        public string? AdminUsername { get; set; }

        /// <summary>
        /// Gets or sets admin password.
        /// </summary>
        public string? AdminPassword { get; set; }

        /// <summary>
        /// Gets or sets database owner.
        /// </summary>
        public string? OwnerUsername { get; set; }

        /// <summary>
        /// Gets or sets database owner password.
        /// </summary>
        public string? OwnerPassword { get; set; }

        /// <summary>
        /// Gets or sets core database name.
        /// </summary>
        public string? CoreDatabaseName { get; set; }

        /// <summary>
        /// Gets or sets reports database name.
        /// </summary>
        public string? ReportsDatabaseName { get; set; }

        /// <summary>
        /// Resets all the setup data.
        /// </summary>
        public void Clear()
        {
            // Every property returns to null, including both passwords, so the instance can be
            // reused as if freshly created.
            DatabaseProvider = null;
            ServerName = null;

            // Credentials for the server administrator.
            AdminUsername = null;
            AdminPassword = null;

            // Credentials for the database owner. They are kept separate from the admin
            // credentials and are cleared along with them.
            OwnerUsername = null;
            OwnerPassword = null;

            // Any property added to this class must also be reset here.
            CoreDatabaseName = null;
            ReportsDatabaseName = null;
        }
    }
}
