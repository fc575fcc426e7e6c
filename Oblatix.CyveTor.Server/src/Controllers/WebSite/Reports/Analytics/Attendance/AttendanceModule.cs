using Autofac;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;

/// <summary>
/// Autofac module to register attendances service
/// </summary>
public class AttendanceModule : Module
{
    /// <inheritdoc />
    protected override void Load(ContainerBuilder builder)
    {
        // One shared instance serves every request, so the service must hold no per-request state.
        builder.RegisterType<AttendanceService>().SingleInstance();
    }
}
