/*
 * Registers the leave-of-absence services with Autofac. The three document databases are single
 * instances that are also exposed as IDocumentDatabase, so one instance of each, with its state,
 * serves every scope. The request-facing services are created once per lifetime scope.
 */
using Autofac;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public class LeaveOfAbsenceModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LeaveDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<LeaveService>().InstancePerLifetimeScope();
        builder.RegisterType<LeaveTypeDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<LeaveControllerService>().InstancePerLifetimeScope();
        builder.RegisterType<LeaveRequestsControllerService>().InstancePerLifetimeScope();
        builder.RegisterType<LeaveNotificationFactory>().SingleInstance();
        builder.RegisterType<LeaveNotificationSender>().InstancePerLifetimeScope();
            
        builder.RegisterType<AnnualLeaveDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<AnnualLeaveReader>().InstancePerLifetimeScope();
        // A single Subject acts as both observer and observable, so the LeaveSaved values that
        // LeaveDatabase pushes reach every subscriber that resolves IObservable<LeaveSaved>.
        builder.RegisterInstance(new System.Reactive.Subjects.Subject<LeaveSaved>())
            .As<IObservable<LeaveSaved>>()
            .As<IObserver<LeaveSaved>>();
        // The same pairing is used for saves of annual leave days.
        builder.RegisterInstance(new System.Reactive.Subjects.Subject<AnnualLeaveDaysSaved>())
            .As<IObservable<AnnualLeaveDaysSaved>>()
            .As<IObserver<AnnualLeaveDaysSaved>>();
    }
}
