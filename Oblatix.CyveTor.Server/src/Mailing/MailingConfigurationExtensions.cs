/*
 * Registers the mailing services with an Autofac container builder and chooses how mail leaves the
 * server. Most builders, mail types and senders get one instance per lifetime scope.
 * ReportsEmailSenderScheduler, MailUrlBuilder, TimesheetMailFactory and MjmlToHtmlRenderer are
 * shared singletons. The IMailSender implementation is picked once, at registration, from the
 * settings snapshot passed in: SMTP when no mailing URL is set, the web sender otherwise. Changing
 * that setting therefore takes effect only when the container is built again.
 */
using Autofac;
using Oblatix.CyveTor.Server.Mailing.OvertimeViolationsMail;
using Oblatix.CyveTor.Server.Mailing.RequiredPresenceViolationsMail;
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Server.Mailing.Smtp;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Range;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Range;
using Oblatix.CyveTor.Server.Mailing.TestMail;
using Oblatix.CyveTor.Server.Mailing.UserAccountMail;
using Oblatix.CyveTor.Server.Mailing.Web;
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Mailing;

public static class MailingConfigurationExtensions
{
    public static ContainerBuilder RegisterMailing(this ContainerBuilder builder, IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        builder.RegisterType<ReportsEmailSender>().InstancePerLifetimeScope();
        // Because it is registered as a singleton, any per-scope service taken in its constructor
        // would be resolved once and then kept for the whole application lifetime.
        builder.RegisterType<ReportsEmailSenderScheduler>().SingleInstance();

        builder.RegisterType<ReportMail>().InstancePerLifetimeScope();

        builder.RegisterType<TestMail.TestMail>().InstancePerLifetimeScope();

        builder.RegisterType<UserAccountMail.UserAccountMail>().InstancePerLifetimeScope();

        builder.RegisterType<MailGenerator>().InstancePerLifetimeScope();

        //Overtime
        builder.RegisterType<OvertimeViolationsMailBuilder>().InstancePerLifetimeScope();

        //Required presence
        builder.RegisterType<RequiredPresenceViolationsMailBuilder>().InstancePerLifetimeScope();

        builder.RegisterType<PersonalDailyReportMailBuilder>().InstancePerLifetimeScope();

        builder.RegisterType<TeamDailyReportMailBuilder>().InstancePerLifetimeScope();

        builder.RegisterType<TeamRangeReportMailBuilder>().InstancePerLifetimeScope();

        builder.RegisterType<PersonalSummaryReportMailBuilder>().InstancePerLifetimeScope();

        builder.RegisterType<ReportMailBuilder>().InstancePerLifetimeScope();

        builder.RegisterType<MailUrlBuilder>().SingleInstance();

        builder.RegisterType<TimesheetReportEmailSender>().InstancePerLifetimeScope();
        // Unlike ReportsEmailSenderScheduler, this scheduler is per lifetime scope, so each scope
        // that resolves it gets its own instance.
        builder.RegisterType<TimesheetMailSenderScheduler>().InstancePerLifetimeScope();

        builder.RegisterType<TimesheetReportFileGenerator>().InstancePerLifetimeScope();

        builder.RegisterType<PersonalDailyMailReportReader>().InstancePerLifetimeScope();
        builder.RegisterType<TeamDailyMailReportReader>().InstancePerLifetimeScope();

        builder.RegisterType<TimesheetMailFactory>().SingleInstance();

        // One renderer is shared by all scopes, and it keeps the RazorViewToStringRenderer it was
        // constructed with.
        builder.RegisterType<MjmlToHtmlRenderer>().SingleInstance();

        //Server is not connected to Web - standard smtp mail sender 
        if (string.IsNullOrEmpty(appSettingsSnapshot.MailingUrl()))
        {
            // AsSelf keeps SmtpMailSender resolvable by its concrete type as well as through
            // IMailSender, and both resolve to the same single instance.
            builder.RegisterType<SmtpMailSender>().As<IMailSender>().SingleInstance().AsSelf();
            return builder;
        }

        //Server is connected to Web - web mail sender 
        builder.RegisterType<WebMailSender>().As<IMailSender>().SingleInstance();

        return builder;
    }
}
