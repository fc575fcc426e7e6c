/*
 * Record naming one environment by id and whether it is shown.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;

public record SaveDeviceOrderViewModel(string EnvironmentId, bool IsVisible);
