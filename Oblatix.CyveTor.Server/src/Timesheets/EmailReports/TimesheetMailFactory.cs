/*
 * Builds the outgoing mail for one timesheet report run. It loads the translation and a snapshot
 * of the global settings, then picks the body text by whether a report attachment exists. It adds
 * every recipient and the sender, and renders the body into HTML through an MJML template. The
 * subject combines the report name with the formatted date range.
 */
using System.Globalization;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public class TimesheetMailFactory(
    TranslationCache translationCache,
    Shared.AppSettings.GlobalAppSettings globalAppSettings,
    MjmlToHtmlRenderer mjmlToHtmlRenderer)
{
    public async Task<Mail> Create(
        string[] recipients,
        string name,
        TimesheetDateRangeType dateRangeType,
        Attachment? attachment,
        Interval<DateOnly> interval,
        DateTimeSeconds utcNow,
        CancellationToken cancellationToken)
    {
        var mail = new Mail(MailAttachmentHelper.GetTemplateImages());
        var translation = await translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        // A single snapshot supplies the time zone, date format, hour format and sender, so all of
        // them come from the same settings state.
        var globalAppSettingsSnapshot = globalAppSettings.GetSnapshot();
        var timeZoneInfo = globalAppSettingsSnapshot.GetTimeZoneInfoOrLocal();
        var dateFormat = globalAppSettingsSnapshot.GetDisplayDateFormat();
        var hourFormat = globalAppSettingsSnapshot.GetDisplayHourFormat();

        string mailContent;
        // A null attachment means there is no report. The body then names the covered interval:
        // its start and end dates in the display date format, joined by " - ".
        if (attachment == null)
        {
            mailContent = translation.Mapper["timesheet.noReportMailContent"]
                .Replace("{dateRange}", $"{interval.Start.ToString(dateFormat, CultureInfo.InvariantCulture)} - {interval.End.ToString(dateFormat, CultureInfo.InvariantCulture)}");
        }
        else
        {
            mail.Attachments.Add(attachment);
            // The {date} and {time} placeholders show utcNow converted into the configured time
            // zone. The hour format setting chooses between a 12-hour and a 24-hour clock pattern.
            mailContent = translation.Mapper["timesheet.reportMailContent"]
                .Replace("{date}", TimeZoneInfo.ConvertTimeFromUtc(utcNow, timeZoneInfo).ToDateOnly().ToString(dateFormat, CultureInfo.InvariantCulture))
                .Replace("{time}", TimeOnly.FromTimeSpan(TimeZoneInfo.ConvertTimeFromUtc(utcNow, timeZoneInfo).TimeOfDay).ToString(hourFormat == Shared.Display.DisplayHourFormat.Hours12 ? "hh:mm" : "HH:mm"));
        }

        foreach (var recipient in recipients)
        {
            // A malformed recipient string makes the MailAddress constructor throw, so no mail is
            // returned.
            mail.To.Add(new System.Net.Mail.MailAddress(recipient));
        }

        mail.From = globalAppSettingsSnapshot.GetFromMailAddress();
        mail.Subject = $"{name} ({DateRangeHelper.Format(dateRangeType.ToMailingDateRangeType(), interval, translation)}) - CyveTor";
        mail.HtmlContent = mjmlToHtmlRenderer.RenderMjmlToHtml(
            new TimesheetReportMailTemplateViewModel(translation.Mapper.GetValueOrDefault("timesheet.defaultSubject") ?? "Timesheet report", mailContent),
            "TimesheetReportMailMjml");

        return mail;
    }
}
