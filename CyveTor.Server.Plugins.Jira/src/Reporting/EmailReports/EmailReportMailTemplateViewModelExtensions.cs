/*
 * Builds the view model for the Jira sync report mail from the report items. It chooses between a
 * summary with tag and error counts and a bare no-issues message. Every label is looked up in the
 * translation by key and falls back to fixed English text when the translation is null or the
 * lookup yields null.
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

public static class EmailReportMailTemplateViewModelExtensions
{
    /// <summary>
    /// The two forms exclude each other: the summary leaves NoIssuesLabel null, and the no-issues
    /// form leaves every count and count label null.
    /// </summary>
    public static PluginEmailSyncReportMailModel Create(
        JiraSyncReportItem[] reportItems,
        Translation translation
    )
    {
        // An empty array skips the summary and takes the no-issues form below.
        if (!reportItems.IsNullOrEmpty())
        {
            // NoOfTags counts every item and NoOfErrors only those with non-null Exception text,
            // e.g. 5 items of which 2 carry an error give 5 and 2.
            return new PluginEmailSyncReportMailModel(
                Subject: translation?.Mapper.GetValueOrDefault("jira.mailReportSubject")
                    ?? "CyveTor Jira sync report",
                NoIssuesLabel: null,
                NoOfTagsLabel: translation?.Mapper.GetValueOrDefault("jira.syncNumberOfTags")
                    ?? "Number of tags",
                NoOfTags: reportItems.Length,
                NoOfErrorsLabel: translation?.Mapper.GetValueOrDefault("jira.noOfErrors")
                    ?? "Number of errors",
                NoOfErrors: reportItems.Count(x => x.Exception != null),
                SeeAttachmentForDetailsLabel: translation?.Mapper.GetValueOrDefault("jira.seeAttachment")
                    ?? "See attachment for details."
            );
        }

        // The subject is the same in both forms, so the mail always has one whether or not
        // anything was synced.
        return new PluginEmailSyncReportMailModel(
            Subject: translation?.Mapper.GetValueOrDefault("jira.mailReportSubject")
                ?? "CyveTor Jira sync report",
            NoIssuesLabel: translation?.Mapper.GetValueOrDefault("jira.noIssuesSynced")
                ?? "No issues were synced.",
            NoOfTagsLabel: null,
            NoOfTags: null,
            NoOfErrorsLabel: null,
            NoOfErrors: null,
            SeeAttachmentForDetailsLabel: null
        );
    }
}
