/*
 * Pairs one report's settings with its EmailReportStateKey.
 */
using Oblatix.CyveTor.Server.Mailing.Settings;

namespace Oblatix.CyveTor.Server.Mailing;

public record EmailReportToSend(EmailReportSettings Settings, EmailReportStateKey StateKey);
