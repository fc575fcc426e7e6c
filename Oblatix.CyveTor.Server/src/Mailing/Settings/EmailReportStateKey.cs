/*
 * Identifies tracked report state by settings Id plus, for personal reports, the recipient id.
 */
namespace Oblatix.CyveTor.Server.Mailing.Settings;

public record EmailReportStateKey(string Id, int? PersonalReportRecipientId);
