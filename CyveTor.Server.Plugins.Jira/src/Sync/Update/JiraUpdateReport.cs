/*
 * Records one update attempt, any exception it raised, and its UTC time.
 */
using CyveTor.Server.Plugins.Jira.DataAccess.Models;

namespace CyveTor.Server.Plugins.Jira.Sync.Update;

public record JiraUpdateReport(JiraUpdate Update, Exception Exception, DateTime SyncUtcTime);
