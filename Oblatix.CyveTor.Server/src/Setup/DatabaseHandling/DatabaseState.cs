/*
 * Four states a database can be in for this server: up to date, not configured, needing an
 * upgrade, or incompatible.
 */
namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

public enum DatabaseState
{
	UpToDate,
	NotConfigured,
	UpgradeNeeded,
	IncompatibleVersion,
}
