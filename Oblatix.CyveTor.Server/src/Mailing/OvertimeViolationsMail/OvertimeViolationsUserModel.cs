/*
 * Holds one flagged user's name and the expected, actual and difference times, each already
 * formatted as a string.
 */
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.OvertimeViolationsMail;

public record OvertimeViolationsUserModel(
    string Username,
    string ExpectedWorkTime,
    string ActualWorkTime,
    string Difference
);
