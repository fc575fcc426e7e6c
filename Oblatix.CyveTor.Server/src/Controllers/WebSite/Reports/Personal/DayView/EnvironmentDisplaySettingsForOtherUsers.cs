/*
 * Immutable record pairing environment display items with an optional user id they belong to.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.EnvironmentDisplay;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;

public record EnvironmentDisplaySettingsForOtherUsers(
    EnvironmentDisplayItem[] SaveDeviceOrderViewModel,
    int? UserId);
