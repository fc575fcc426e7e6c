/*
 * Autofac module that registers the report analytics services with the container.
 */
using Autofac;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Productivity;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;
using Oblatix.CyveTor.Server.Timesheets;
using Oblatix.CyveTor.Shared.CyveTorGrammar;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

public class ReportsAnalyticsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // InstancePerLifetimeScope gives one instance per lifetime scope, while SingleInstance
        // registrations are shared by every resolve from the container.
        builder.RegisterType<AnalyticsService>().InstancePerLifetimeScope();

        builder.RegisterType<CategoriesReportService>().InstancePerLifetimeScope();
        builder.RegisterType<TimeSheetActivityReader>().SingleInstance();
        builder.RegisterType<TimesheetReportGenerator>().InstancePerLifetimeScope();
        builder.RegisterType<ExportTimesheetService>().InstancePerLifetimeScope();
        builder.RegisterType<MTGrammarWrapper>().SingleInstance();
        // A single instance does not freeze the dates, since each Create call reads a new settings
        // snapshot.
        builder.RegisterType<RangeServiceProvider>().SingleInstance();
        builder.RegisterType<UsersParsingService>().InstancePerLifetimeScope();
        builder.RegisterType<TopGroupsReportService>().InstancePerLifetimeScope();
        builder.RegisterType<UsageControllerService>().SingleInstance();
        // As a single instance, the rectangle it caches is shared across all requests.
        builder.RegisterType<TransparentImage>().SingleInstance();
        builder.RegisterType<ProductivityAndCategoriesActivityModelReader>().InstancePerLifetimeScope();
    }
}
