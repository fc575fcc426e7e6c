/*
 * Immutable record pairing a username with two text values, ArriveLate and LeaveEarly.
 */
namespace Oblatix.CyveTor.Server.Mailing.RequiredPresenceViolationsMail;

public record DailyRequiredPresenceViolationsUserModel(
    string Username,
    string ArriveLate,
    string LeaveEarly);
