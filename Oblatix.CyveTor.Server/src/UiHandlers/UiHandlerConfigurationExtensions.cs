/*
 * Registers the UI handler helpers with an Autofac container builder. The two source data readers
 * and the email report model factory are single shared instances. The user picker provider is
 * registered as itself with Autofac's default lifetime, which gives a new instance per resolve.
 */
using Autofac;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Controls.UserPickerDropdown;

namespace Oblatix.CyveTor.Server.UiHandlers;

public static class UiHandlerConfigurationExtensions
{
    public static ContainerBuilder RegisterUiHandlers(this ContainerBuilder builder)
    {
        builder.RegisterType<CategoriesRequestSourceDataReader>().SingleInstance();
        builder.RegisterType<ProductivityRequestSourceDataReader>().SingleInstance();

        builder.RegisterType<UserPickerUsersAndTeamsProvider>().AsSelf();

        builder.RegisterType<EmailReportModelFactory>().SingleInstance();
        
        return builder;
    }
}
