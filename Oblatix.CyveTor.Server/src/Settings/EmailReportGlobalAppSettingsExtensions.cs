/*
 * Cleans up email reports stored in global app settings after teams or users go away, then
 * rewrites the report list and its matching send states. Each public method passes one callback
 * per report to the shared private pass. When the callback returns null, the report is dropped.
 * When it returns a new instance, that instance replaces the report. When it returns the same
 * instance, the report is kept untouched.
 */
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.TimeProviders;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Settings;

public static class EmailReportGlobalAppSettingsExtensions
{
  public static void CollectTeamEmailReportGarbage(this IGlobalAppSettingsUpdater updater, IReadOnlySet<int> teamIdsToKeep, ILogger logger, TimeProvider timeProvider)
  {
    CollectEmailReportGarbage(updater, report =>
    {
      if (report.TeamId.HasValue)
      {
        // Team reports survive only when their team id is in the keep set; reports without a team
        // id pass through unchanged.
        return teamIdsToKeep.Contains(report.TeamId.Value) ? report : null;
      }

      return report;
    }, logger);
  }
  
  public static void CollectUserEmailReportGarbage(this IGlobalAppSettingsUpdater updater, int deleteForUserId, ILogger logger, TimeProvider timeProvider)
  {
    CollectEmailReportGarbage(updater, report =>
    {
      if (report.UserId == deleteForUserId)
      {
        return null;
      }

      // A report whose RecipientIds is null also takes this branch, so it stays unchanged.
      if (report.RecipientIds?.Contains(deleteForUserId) != true)
      {
        return report;
      }

      // This loops over other users that share the same report that we delete and remove the deleted user from the sharing.
      var updated = report with
      {
        RecipientIds = report.RecipientIds?.Where(id => id != deleteForUserId).ToArray()
      };

      return updated;
    }, logger);
  }

  private static void CollectEmailReportGarbage(this IGlobalAppSettingsUpdater updater, Func<EmailReportSettings, EmailReportSettings?> reportToKeep, ILogger logger)
  {
    var anythingDeleted = false;

    // ToArray runs this lazy Select right away, so anythingDeleted is already set when it is
    // checked below.
    var emailReports = updater.GetEmailReportingReports().Select(report =>
    {
      var updated = reportToKeep(report);
      if (updated == null)
      {
        anythingDeleted = true;
        logger.LogInformation("Deleting email report '{EmailReport}' because it is not associated with any team or user", report);
      }
      else if (!ReferenceEquals(updated, report))
      {
        anythingDeleted = true;
      }

      return updated;
    }).WhereNotNull().ToArray();

    // Reports and states are written only when at least one report was deleted or replaced by an
    // edited one.
    if (!anythingDeleted)
    {
      return;
    }

    // States are keyed by report id and are read and written with the same time zone. Only states
    // of surviving reports are kept, so states of dropped reports disappear. A report that has no
    // state stays without one.
    var emailReportStateById = updater.GetEmailReportingStateReports(updater.GetTimeZoneInfoOrLocal()).ToDictionary(rs => rs.Id);

    // This part removes states for removed reports.
    var emailReportStatesToKeep = emailReports.Select(r => emailReportStateById.GetValueOrDefault(r.Id)).WhereNotNull()
      .ToArray();
    updater.SetEmailReportingReports(emailReports.ToArray());
    updater.SetEmailReportingStateReports(emailReportStatesToKeep, updater.GetTimeZoneInfoOrLocal());
  }
}
