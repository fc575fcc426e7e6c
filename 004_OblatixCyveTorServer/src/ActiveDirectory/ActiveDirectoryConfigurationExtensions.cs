using Autofac;

namespace Oblatix.CyveTor.Server.ActiveDirectory;

public static class ActiveDirectoryConfigurationExtensions
{
	/// <summary>
	/// Registers the directory service only on Windows, so elsewhere nothing resolves
	/// IActiveDirectoryApi.
	/// </summary>
	public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
	{
		// Windows only: AD needed only when Windows user/groups are needed
		if (OperatingSystem.IsWindows())
		{
			builder.RegisterType<WindowsActiveDirectoryApi>().As<IActiveDirectoryApi>().SingleInstance();
		}

		return builder;
	}
}
