/*
 * Defines a value record pairing a numeric user id with a username. Sync report items carry it,
 * and the report file generator reads only its Username for the user column.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Views;
using CyveTor.Server.Plugins.Jira.Reporting.EmailReports;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DataExport.File;
using Oblatix.CyveTor.Server.Mailing;
using CyveTor.Server.Plugins.Jira;
using CyveTor.Server.Plugins.Jira.Reporting.Database;
using System.Net.Mail;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Shared.TimeProviders;
using CyveTor.Server.Plugins.Jira.Settings;
using Oblatix.CyveTor.Server;

namespace CyveTor.Server.Plugins.Jira.Reporting.EmailReports;

/// <summary>
/// As a positional record it compares by value, so two instances with the same id and name are
/// equal.
/// </summary>
public record CyveTorUser(int UserId, string Username);
