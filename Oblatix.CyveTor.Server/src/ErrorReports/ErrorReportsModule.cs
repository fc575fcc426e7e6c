/*
 * Registers ErrorReportService as the single shared IErrorReportService instance for the
 * container.
 */
using Autofac;
using Autofac.Builder;
using Oblatix.CyveTor.Server.ErrorReports;

namespace Oblatix.CyveTor.Server.ErrorReports;

public class ErrorReportsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ErrorReportService>().As<IErrorReportService>().SingleInstance();
    }
}
