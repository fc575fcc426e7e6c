/*
 * One user's row for non-daily mails, with counts already turned into strings.
 */
namespace Oblatix.CyveTor.Server.Mailing.RequiredPresenceViolationsMail;

public record RequiredPresenceViolationsUserModel(
    string Username,
    string ArriveLate,
    string LeaveEarly,
    string Total
);
