/*
 * Holds one row of a Jira sync report. Each row records the Jira and CyveTor users, the issue and
 * date, the duration before and after, any error text and when the sync ran.
 */
using System.Net.Mail;
using CyveTor.Server.Plugins.Jira.DataAccess.Models;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Server.Views;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DataExport.File;
using Oblatix.CyveTor.Server.Mailing;
using CyveTor.Server.Plugins.Jira;
using CyveTor.Server.Plugins.Jira.Reporting.Database;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Shared.TimeProviders;
using CyveTor.Server.Plugins.Jira.Settings;
using Oblatix.CyveTor.Server;

namespace CyveTor.Server.Plugins.Jira.Reporting.EmailReports;

/// <summary>
/// A non-null Exception marks the item as failed and is counted as an error in the mail, while a
/// null IssueKey or duration becomes an empty cell in the report file.
/// </summary>
public record JiraSyncReportItem(
    JiraUser JiraUser,
    CyveTorUser CyveTorUser,
    string? IssueKey,
    DateOnly Date,
    TimeSpanMinutes? OldDuration,
    TimeSpanMinutes? NewDuration,
    string? Exception,
    DateTime SyncUtcTime
);
