using System.Reactive.Subjects;
using Autofac;
using Oblatix.CyveTor.Shared.Categories;
using Oblatix.CyveTor.Shared.DataExport.Exporter;
using Oblatix.CyveTor.Shared.DataExport.File;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.Diagnostics;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.FirstLastActiveTime;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.GroupReportByHours;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.GroupReportByTime;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroups;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroupUsers;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.UntaggedTime;
using Oblatix.CyveTor.Shared.Timesheets;

namespace Oblatix.CyveTor.Shared.Reporting;

/// <summary>
/// Registers the reporting, data export and productivity assignment services. The activity report
/// database itself comes from the storage plugin ("ActivityReport" database service provider).
/// </summary>
public class ReportingModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        var reportDeleted = new Subject<ReportDeleted>();
        builder.RegisterInstance(reportDeleted).As<IObserver<ReportDeleted>>().As<IObservable<ReportDeleted>>().ExternallyOwned();
        builder.RegisterType<SqlActivityReportCache>().SingleInstance();

        builder.RegisterType<CommonReportingQueries>().SingleInstance();
        builder.RegisterType<ReportService>().SingleInstance();
        builder.RegisterType<ReportActivityReader>().As<IActivityReader>().SingleInstance();

        builder.RegisterType<TopGroupsReports>().SingleInstance();
        builder.RegisterType<AdminTopGroupReport>().SingleInstance();
        builder.RegisterType<TopGroupUsersReports>().SingleInstance();
        builder.RegisterType<GroupReportByHoursReports>().SingleInstance();
        builder.RegisterType<GroupReportByTimeReports>().SingleInstance();
        builder.RegisterType<LastActiveTimeReport>().SingleInstance();
        builder.RegisterType<FirstLastActiveTimeReport>().SingleInstance();
        builder.RegisterType<UntaggedTimeReports>().SingleInstance();
        builder.RegisterType<TagReports>().SingleInstance();

        builder.RegisterType<ReportingDiagnostics>().SingleInstance();
        builder.RegisterType<ReportUpdateController>().SingleInstance();
        builder.RegisterType<DiagnosticsReportGenerator>().SingleInstance();

        builder.RegisterType<FileDataExportService>().SingleInstance();
        builder.RegisterType<TempFileHandler>().UsingConstructor(Type.EmptyTypes).SingleInstance();
        builder.RegisterType<ActivityExporterService>().SingleInstance();

        builder.RegisterType<ProductivityAssignmentDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<ProductivityAssignmentsReader>().SingleInstance();
        builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();

        builder.RegisterType<TimesheetDatabase>().As<ITimesheetDatabase>().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<InvoiceDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<InvoicingClientDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<CategoryDatabase>().AsSelf().As<ICategoryDatabase>().As<IDocumentDatabase>().SingleInstance();
    }
}
