/*
 * Registers the Windows directory lookup as the single shared IActiveDirectoryApi on Windows only;
 * elsewhere nothing is registered.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.ActiveDirectory;

public static class ActiveDirectoryConfigurationExtensions
{
	public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
	{
		if (OperatingSystem.IsWindows())
		{
			builder.RegisterType<WindowsActiveDirectoryApi>().As<IActiveDirectoryApi>().SingleInstance();
		}

		return builder;
	}
}
