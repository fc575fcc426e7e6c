/*
 * Holds one email report configuration and expands it into delivery addresses and the keys under
 * which each report's state is tracked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.Settings;

public record EmailReportSettings(
    string Id,
    string RecipientType,
    int? TeamId,
    int? UserId,
    bool IsDailySelected,
    bool IsWeeklySelected,
    bool IsMonthlySelected,
    bool IsYearlySelected,
    string[] Recipients,
    int[] RecipientIds,
    TimeSpan TimeOfDay,
    string MailReportType,
    int OvertimeThreshold,
    DateTimeSeconds? UpdatedUtcTime = null)
{
    /// <summary>
    /// Lazily yields addresses resolved from RecipientIds first, skipping any id missing from the
    /// lookup, then every literal entry in Recipients; duplicates across both sources are kept.
    /// </summary>
    public IEnumerable<string> GetRecipients(IReadOnlyDictionary<int, string> userEmailsById)
    {
        if (RecipientIds != null)
        {
            foreach (var recipientId in RecipientIds)
            {
                if (userEmailsById.TryGetValue(recipientId, out var email))
                {
                    yield return email;
                }
            }
        }
        
        foreach (var recipient in Recipients)
        {
            yield return recipient;
        }
    }
    
    public IEnumerable<EmailReportStateKey> GetStateKeys()
    {
        // Non-personal reports share a single key with a null recipient, while personal reports
        // get one key per recipient id, or none when RecipientIds is null.
        if (RecipientType != EmailReportRecipientTypeFormatter.PersonalEmailReportRecipientType)
        {
            return [new EmailReportStateKey(Id, null)];
        }

        return RecipientIds?.Select(recipientId => new EmailReportStateKey(Id, recipientId)) ?? [];
    }
}
