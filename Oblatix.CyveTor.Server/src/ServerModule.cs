/*
 * Autofac module that registers the server's report readers, UI and controller services, helpers
 * and a settings snapshot. Most types are shared single instances, and a few get one instance per
 * lifetime scope. Each type is registered as itself, except the timeline view properties registry,
 * which is exposed only through two interfaces.
 */
using Autofac;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Settings.General;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.PasswordPolicy;
using Oblatix.CyveTor.Server.Reporting.Activities;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.ActiveUsers;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Search.UiRequests;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server;

public class ServerModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // App settings
        builder.Register(c =>
            c.Resolve<GlobalAppSettings>().GetSnapshot()
        ).SingleInstance();

        builder.RegisterType<ErrorHelper>().SingleInstance();
        
        // A single instance is shared by every resolve in the container, so any state it keeps is
        // seen by all of its callers.
        builder.RegisterType<ActivityTimeTimelineReader>().SingleInstance();
        builder.RegisterType<ActiveUserReader>().SingleInstance();
        builder.RegisterType<DayWorkSummaryParametersReader>().SingleInstance();
        builder.RegisterType<DayWorkSummaryReader>().SingleInstance();
        builder.RegisterType<GroupDayWorkSummaryReport>().SingleInstance();
        builder.RegisterType<WorkSettingsParametersReader>().SingleInstance();
        builder.RegisterType<SearchService>().SingleInstance();
        builder.RegisterType<TagEditorService>().SingleInstance();
        builder.RegisterType<TagEditorLongUpdateTaskRunner>().SingleInstance();
        builder.RegisterType<TransferAutoTagsToTagsForRangeService>().SingleInstance();
        builder.RegisterType<CategoriesService>().SingleInstance();
        builder.RegisterType<RazorViewToStringRenderer>().SingleInstance();
        // These types get one instance per lifetime scope. A single instance that depended on one
        // of them would keep the first instance it received for the whole container lifetime.
        builder.RegisterType<TimelineFilterFactory>().InstancePerLifetimeScope();
        builder.RegisterType<TimelinesViewHelper>().InstancePerLifetimeScope();
        builder.RegisterType<GeneralSettingsControllerService>().InstancePerLifetimeScope();
        builder.RegisterType<PasswordValidator>().SingleInstance();
        // Both interfaces resolve to one shared registry object. The concrete type is not
        // registered as itself, so it cannot be resolved by its class.
        builder.RegisterType<TimelineViewPropertiesRegistry>()
            .As<ITimelineViewPropertiesReader, ITimelineViewPropertiesRegistry>().SingleInstance();
        builder.RegisterType<TimelinesControllerService>().SingleInstance();
        builder.RegisterType<AccountControllerService>().InstancePerLifetimeScope();
        builder.RegisterType<AutoTagActivityReader>().SingleInstance();
        builder.RegisterType<AutoTagDependedTimelineActivityReader>().SingleInstance();
        // Plain and caching readers are registered side by side as separate concrete types, so
        // each one is resolved by its own type.
        builder.RegisterType<LocalActivityReader>().SingleInstance();
        builder.RegisterType<LocalActivityReaderWithCaching>().SingleInstance();
        builder.RegisterType<ExternalSourceActivityReader>().SingleInstance();
        builder.RegisterType<ExternalSourceActivityReaderWithCaching>().SingleInstance();
        builder.RegisterType<PersonalReportSettingsReader>().SingleInstance();
        builder.RegisterType<PersonalWorkplaceReportReader>().SingleInstance();
        builder.RegisterType<PersonalDayWorkSummaryReportReader>().SingleInstance();
        builder.RegisterType<PersonalProductivityAndCategoriesReportReader>().SingleInstance();

        builder.RegisterType<TeamDayWorkSummaryReportReader>().SingleInstance();
        builder.RegisterType<TeamWorkplaceReportReader>().SingleInstance();
        builder.RegisterType<TeamProductivityAndCategoriesReportReader>().SingleInstance();
    }

    /// <summary>
    /// All registration happens in Load; construction does nothing.
    /// </summary>
    public ServerModule()
    {
    }
}
