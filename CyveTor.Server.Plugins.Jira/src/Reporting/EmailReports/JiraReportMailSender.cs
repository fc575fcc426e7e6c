/*
 * Sends the pending Jira sync reports by mail to the addresses in the Jira email settings and then
 * marks those reports as sent. SendMailAsync gathers the new reports and flattens their items.
 * From those same items it builds the mail model and an optional Excel attachment. It then renders
 * the MJML view to HTML and sends one message to all recipients. Only after a send that does not
 * throw does it stamp each report with the send time and save it. The temp file is deleted whether
 * the send succeeds or fails.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DataExport.File;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Shared.TimeProviders;
using CyveTor.Server.Plugins.Jira.Settings;
using Oblatix.CyveTor.Server;
using CyveTor.Server.Plugins.Jira.Reporting.Database;
using MailAddress = System.Net.Mail.MailAddress;

namespace CyveTor.Server.Plugins.Jira.Reporting.EmailReports;

public class JiraReportMailSender
{
    private readonly SyncReportService _syncReportService;
    private readonly TranslationCache _translationCache;
    private readonly IMailSender _mailSender;
    private readonly RazorViewToStringRenderer _razorViewToStringRenderer;
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<JiraReportMailSender> _logger;
    private readonly JiraSyncReportDatabase _syncReportDatabase;
    private readonly JiraReportFileGenerator _jiraReportFileGenerator;

    public JiraReportMailSender(
        SyncReportService syncReportService,
        TranslationCache translationCache,
        IMailSender mailSender,
        RazorViewToStringRenderer razorViewToStringRenderer,
        GlobalAppSettings appSettings,
        ILogger<JiraReportMailSender> logger,
        JiraSyncReportDatabase syncReportDatabase,
        JiraReportFileGenerator jiraReportFileGenerator
    )
    {
        _syncReportService = syncReportService;
        _translationCache = translationCache;
        _mailSender = mailSender;
        _razorViewToStringRenderer = razorViewToStringRenderer;
        _appSettings = appSettings;
        _logger = logger;
        _syncReportDatabase = syncReportDatabase;
        _jiraReportFileGenerator = jiraReportFileGenerator;
    }

    public async Task SendMailAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = _appSettings.GetSnapshot();
        var emailSettings = snapshot.GetJiraEmailSettings();
        // With no recipients the method returns before reading any reports, so none are marked
        // sent.
        if (emailSettings == null || emailSettings.Emails.IsNullOrEmpty())
        {
            return;
        }

        var newSyncReports = await _syncReportService.GetNewSyncReports(cancellationToken);
        var translation = await _translationCache.GetTranslationAsync(
            withInvoiceTranslation: false,
            cancellationToken
        );
        // An address string that MailAddress cannot parse throws here, before any file is created
        // or any mail is sent.
        var mailAddresses = emailSettings.Emails.Select(x => new MailAddress(x)).ToArray();
        var from = snapshot.GetEmailSettings().MailAddress.Address;
        // A null result counts as no reports, and the items of all reports are merged into one
        // array, e.g. reports with 3 and 2 items give 5 items.
        var reportItems =
            newSyncReports == null
                ? Array.Empty<JiraSyncReportItem>()
                : newSyncReports.SelectMany(x => x.SyncReportItems).ToArray();

        // Even with zero items a mail is still sent, carrying the no-issues text and no
        // attachment.
        var emailViewModel = EmailReportMailTemplateViewModelExtensions.Create(
            reportItems,
            translation
        );

        var fileName = await _jiraReportFileGenerator.CreateTempReportFile(
            reportItems,
            translation,
            cancellationToken
        );
        // Recipients see the fixed name JiraSyncReport plus the file's extension, e.g.
        // JiraSyncReport.xlsx, rather than the GUID file name.
        var attachment = fileName == null
            ? null
            : new Attachment
            {
                FileName = fileName,
                ContentType = "application/octet-stream",
                Name = "JiraSyncReport" + Path.GetExtension(fileName),
            };

        var message = new Mail(MailAttachmentHelper.GetTemplateImages());
        if (attachment != null)
        {
            message.Attachments.Add(attachment);
        }

        // The view is MJML, as the server's other mail views: it is made HTML as they are.
        var contentHtml = new MjmlToHtmlRenderer(_razorViewToStringRenderer).RenderMjmlToHtml(
            emailViewModel,
            "PluginSyncReportMailMjml"
        );

        message.To.AddRange(mailAddresses);
        message.From = new MailAddress(from);
        message.Subject = emailViewModel.Subject;
        message.HtmlContent = contentHtml;

        try
        {
            await _mailSender.SendAsync(message, false, cancellationToken);

            // One timestamp is taken after the send and shared by all reports of this run.
            var utcNow = Clock.DateTimeUtcNow();
            if (newSyncReports != null)
            {
                foreach (var newSyncReport in newSyncReports)
                {
                    // Records are immutable, so a copy with SentUtcTime set is what gets saved.
                    var updatedSyncReport = newSyncReport with { SentUtcTime = utcNow };
                    await _syncReportDatabase.SaveAsync(updatedSyncReport, cancellationToken);
                }
            }
        }
        catch (MailSendException e)
        {
            // A MailSendException from a partial send is only logged, so no report is marked sent;
            // any other exception propagates after the finally block.
            _logger.LogError(
                e,
                $"Only some Jira email reports sent{e.SuccessfullySentTo}/{mailAddresses.Length}."
            );
        }
        finally
        {
            // The GUID-named temp file is removed whether the send succeeded, failed with a logged
            // error or threw.
            if (fileName != null)
            {
                File.Delete(fileName);
            }
        }
    }
}
