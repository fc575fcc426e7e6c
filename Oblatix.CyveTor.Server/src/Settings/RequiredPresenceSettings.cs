/*
 * Groups the legacy required presence values into one record: whether the rule applies, plus the
 * daily start and end times.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Settings;

public record RequiredPresenceSettings(
    bool Enabled,
    TimeOnlySeconds StartTimeOfDay,
    TimeOnlySeconds EndTimeOfDay)
{
}
