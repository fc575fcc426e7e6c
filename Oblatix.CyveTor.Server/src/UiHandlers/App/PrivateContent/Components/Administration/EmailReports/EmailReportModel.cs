/*
 * Builds the UI model for an email report by copying its fields and computing a one-line
 * recipients summary. Free-text addresses take priority for the name shown. Failing those, the
 * first user id with a non-empty email in the lookup is used. The count of other recipients covers
 * addresses and user ids together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Mailing.EmailReport;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

public record EmailReportModel(
    string Id,
    EmailReportRecipientTypeModel? RecipientType,
    int? TeamId,
    int? UserId,
    bool IsDailySelected,
    bool IsWeeklySelected,
    bool IsMonthlySelected,
    bool IsAnnualSelected,
    string[] Recipients,
    int[] RecipientIds,
    string RecipientsDisplay,
    string StartTime,
    EmailReportTypeModel EmailReportType,
    int OvertimeThreshold
)
{
    /// <summary>
    /// Returns null for a null report, so callers can pass a missing lookup result straight
    /// through.
    /// </summary>
    public static EmailReportModel? FromEmailReport(
        EmailReport? emailReportWithState,
        Dictionary<int, string> userEmailsById,
        string recipientsDisplayTranslation)
    {
        if (emailReportWithState == null)
            return null;

        // Unresolved user ids still count; for example, 2 addresses and 3 ids give 5.
        var recipientCount
            = emailReportWithState.Recipients.Length + (emailReportWithState.RecipientIds?.Length ?? 0);
        // Scans ids in order and returns the first non-empty email; returns null when there are no
        // ids or none resolve.
        static string? resolveUserEmail(EmailReport reportWithState, Dictionary<int, string> userEmailsById)
        {
            if (reportWithState.RecipientIds == null || reportWithState.RecipientIds.Length == 0)
                return null;

            foreach (var userId in reportWithState.RecipientIds)
            {
                if (userEmailsById.TryGetValue(userId, out var email) && !string.IsNullOrEmpty(email))
                    return email;
            }

            return null;
        }

        // FirstOrDefault gives null on an empty array, which falls through to the user lookup; an
        // empty-string first address does not fall through and yields an empty display.
        var recipient = emailReportWithState.Recipients.FirstOrDefault() ??
                        resolveUserEmail(emailReportWithState, userEmailsById);
        // With recipient "a@x", a count of 3 and template "{recipient} +{noOfOtherRecipients}",
        // the result is "a@x +2"; a count of 1 shows just "a@x".
        var recipientsDisplay
            = string.IsNullOrEmpty(recipient)
                ? string.Empty
                : recipientCount == 1
                    ? recipient
                    : recipientsDisplayTranslation
                        .Replace("{recipient}", recipient, StringComparison.Ordinal)
                        .Replace("{noOfOtherRecipients}", (recipientCount - 1).ToString(), StringComparison.Ordinal);

        return new EmailReportModel(
            emailReportWithState.Id,
            emailReportWithState.RecipientType.ToResponseEnum(),
            emailReportWithState.TeamId,
            emailReportWithState.UserId,
            emailReportWithState.IsDailySelected,
            emailReportWithState.IsWeeklySelected,
            emailReportWithState.IsMonthlySelected,
            emailReportWithState.IsAnnualSelected,
            emailReportWithState.Recipients,
            emailReportWithState.RecipientIds,
            recipientsDisplay,
            emailReportWithState.StartTime.ToString(),
            emailReportWithState.EmailReportType.ToResponseEnum(),
            emailReportWithState.OvertimeThreshold
        );
    }
}
