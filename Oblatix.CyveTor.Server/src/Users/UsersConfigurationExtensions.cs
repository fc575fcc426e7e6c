/*
 * Registers user-related services with Autofac: the Windows user finder, visible-user checker and
 * user service as single shared instances, and the request user helper once per lifetime scope.
 */
using Autofac;
using Oblatix.CyveTor.Server.Users.Filtering;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Users;

public static class UsersConfigurationExtensions
{
    public static ContainerBuilder RegisterUsers(this ContainerBuilder builder, IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        builder.RegisterType<RequestUserHelper>().InstancePerLifetimeScope();
        builder.RegisterType<VisibleUsersChecker>().SingleInstance();
        builder.RegisterType<UserService>().As<IUserService>().AsSelf().SingleInstance();
        return builder;
    }
}
