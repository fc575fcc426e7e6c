/*
 * Sends summary report mails, one per requested period. The sender address is read once from a
 * settings snapshot, so every period in a call uses the same address. For each period the builder
 * produces a template view model, which the generator renders into a mail for the recipients
 * before it is sent.
 */
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

public class ReportMail
{
    private readonly IMailSender _mailSender;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly MailGenerator _mailGenerator;
    private readonly ReportMailBuilder _reportMailBuilder;

    public ReportMail(IMailSender mailSender, GlobalAppSettings globalAppSettings, MailGenerator mailGenerator, ReportMailBuilder reportMailBuilder)
    {
        _mailSender = mailSender;
        _globalAppSettings = globalAppSettings;
        _mailGenerator = mailGenerator;
        _reportMailBuilder = reportMailBuilder;
    }

    public async Task SendAsync(DateOnly currentDate, EmailReportSettings emailReportSettings, bool forceCurrentPeriod, string recipients, CancellationToken cancellationToken, params MailReportPeriod[] mailReportPeriods)
    {
        var fromEmail = _globalAppSettings.GetSnapshot().GetFromMailAddress();

        // Periods are processed one after another and each send is awaited. An exception in one
        // period stops the remaining ones.
        foreach (MailReportPeriod mailReportPeriod in mailReportPeriods)
        {
            var mailTemplateViewModel = await _reportMailBuilder.BuildAsync(currentDate, emailReportSettings, null, mailReportPeriod, forceCurrentPeriod, cancellationToken);

            // A null view model means nothing is sent for this period, and the loop moves on to
            // the next one.
            if (mailTemplateViewModel != null)
            {
                // Recipients arrive as one newline-separated string, so "a@x\nb@x" becomes two
                // addresses.
                Mail mail = _mailGenerator.GenerateMailMessages(fromEmail, recipients.Split("\n"), mailTemplateViewModel);
                await _mailSender.SendAsync(mail, true, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
