/*
 * Web host with a URL. Initialize takes a startup type, extra controller assemblies and a file
 * logger writer. Start reports its result as a bool, and Stop takes a reason.
 */
using System.Reflection;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Server.Web;

public interface IWebHost
{
	string Url { get; }
	void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class;
	bool Start();
	void Stop(string reason);
}
