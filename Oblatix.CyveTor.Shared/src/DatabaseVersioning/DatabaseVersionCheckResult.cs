namespace Oblatix.CyveTor.Shared.DatabaseVersioning;

public enum DatabaseVersionState
{
    /// <summary>
    /// No version stored: the schema is still to be created.
    /// </summary>
    NotCreated,
    UpToDate,
    UpgradeNeeded,
    /// <summary>
    /// The database has a newer schema than this server knows.
    /// </summary>
    IncompatibleVersion
}

public sealed record DatabaseVersionCheckResult(DatabaseVersionState State, Version? CurrentVersion, Version LatestVersion);
