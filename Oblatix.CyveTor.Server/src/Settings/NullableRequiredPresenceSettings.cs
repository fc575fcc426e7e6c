/*
 * Immutable presence settings: the enabled flag is required, while either time may be null.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Settings
{
    public record NullableRequiredPresenceSettings(bool Enabled, TimeOnlySeconds? StartTimeOfDay, TimeOnlySeconds? EndTimeOfDay);
}
