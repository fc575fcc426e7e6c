/*
 * Outcomes of creating the databases: success, an existing core or reports database, or a failed
 * owner login.
 */
namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

public enum CreateDatabaseResult
{
	Success,
	CoreDatabaseExists,
	ReportsDatabaseExists,
	OwnerLoginFailed,
}
