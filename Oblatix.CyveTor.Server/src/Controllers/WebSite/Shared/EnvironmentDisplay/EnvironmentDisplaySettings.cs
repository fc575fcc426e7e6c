/*
 * Holds the per-environment display items together with the display settings for other users, in
 * the shape read and written through the environment display settings key.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.EnvironmentDisplay;

public class EnvironmentDisplaySettings(
    EnvironmentDisplayItem[] environments,
    EnvironmentDisplaySettingsForOtherUsers[] otherUsers)
{
    public EnvironmentDisplayItem[] Environments { get; } = environments;
    public EnvironmentDisplaySettingsForOtherUsers[] OtherUsers { get; } = otherUsers;
}
