using CyveTor.Tests.Reporting;
using CyveTor.Tests.Timelines;

namespace CyveTor.Tests.Storage;

// The storage tests that run over PostgreSQL, run over the SQLite storage part (the default
// database): each class takes its tests from the PostgreSQL one and changes only the provider.

public sealed class SequenceTestsOverSqlite : SequenceTests
{
    protected override string Provider => PostgreSqlTestDatabase.Sqlite;
}

public sealed class DocumentDatabaseTestsOverSqlite : DocumentDatabaseTests
{
    protected override string Provider => PostgreSqlTestDatabase.Sqlite;
}

public sealed class DocumentDatabaseWithCachingTestsOverSqlite : DocumentDatabaseWithCachingTests
{
    protected override string Provider => PostgreSqlTestDatabase.Sqlite;
}

public sealed class DatabaseInitializationTestsOverSqlite : DatabaseInitializationTests
{
    protected override string Provider => PostgreSqlTestDatabase.Sqlite;
}

public sealed class InitDbStartupTestsOverSqlite : InitDbStartupTests
{
    protected override string Provider => PostgreSqlTestDatabase.Sqlite;
}

public sealed class DatabaseSettingsSourceTestsOverSqlite : DatabaseSettingsSourceTests
{
    protected override string Provider => PostgreSqlTestDatabase.Sqlite;
}

public sealed class ActivityReportDatabaseTestsOverSqlite : ActivityReportDatabaseTests
{
    protected override string Provider => PostgreSqlTestDatabase.Sqlite;
}

public sealed class TimelineStoreTestsOverSqlite : TimelineStoreTests
{
    protected override string Provider => PostgreSqlTestDatabase.Sqlite;
}

public sealed class TaggingStoreTestsOverSqlite : TaggingStoreTests
{
    protected override string Provider => PostgreSqlTestDatabase.Sqlite;
}

public sealed class LegacyActivityUpdatesTestsOverSqlite : LegacyActivityUpdatesTests
{
    protected override string Provider => PostgreSqlTestDatabase.Sqlite;
}
