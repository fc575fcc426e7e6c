/*
 * Record grouping per-environment visibility entries with an optional target user id.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;

public record SaveEnvironmentDisplaySettingsModel(
    SaveDeviceOrderViewModel[] SaveDeviceOrderViewModel,
    int? UserId);
