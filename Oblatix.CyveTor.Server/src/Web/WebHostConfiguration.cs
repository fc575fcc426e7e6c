/*
 * Holds the web host's protocol, host name, port and virtual directory, read from app settings
 * with defaults, and derives the public base URL from them.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Web
{
	public class WebHostConfiguration
	{
		public string Protocol { get; private set; }
		public string HostName { get; private set; }
		public int PortNumber { get; private set; }
		public string VirtualDir { get; private set; }

		public string Url
		{
			get
			{
				string hostName = (HostName == "+" || HostName == "*") ? Environment.MachineName.ToLowerInvariant() : HostName;
				string port = (PortNumber == 80) ? string.Empty : ":" + PortNumber;
				return $"{Protocol}://{hostName}{port}/{VirtualDir}".TrimEnd('/');
			}
		}

		/// <summary>
		/// Each missing setting falls back to its default: http, "+", DefaultPortNumber, or an
		/// empty virtual dir.
		/// </summary>
		public WebHostConfiguration(IGlobalAppSettingsSnapshot appSettingsSnapshot)
			: this(
				appSettingsSnapshot.Get<string>("web.host.protocol") ?? "http",
				appSettingsSnapshot.Get<string>("web.host.hostName") ?? "+",
				appSettingsSnapshot.Get<int?>("web.host.portNumber") ?? DefaultAppSettings.DefaultPortNumber,
				appSettingsSnapshot.Get<string>("web.host.virtualDir") ?? "")
		{ }

		public WebHostConfiguration(string protocol = "http", string hostName = "+", int portNumber = DefaultAppSettings.DefaultPortNumber, string virtualDir = "")
		{
			// The check ignores case, but the protocol is stored as given.
			if (!protocol.IsAnyOf(StringComparer.OrdinalIgnoreCase, "http", "https"))
			{
				throw new ArgumentException($"Invalid protocol: '{protocol}'. Only http or https are allowed.", nameof(protocol));
			}

			Protocol = protocol;
			HostName = hostName;
			PortNumber = portNumber;
			// Trailing slashes are trimmed so URL building never produces a double slash.
			VirtualDir = virtualDir.TrimEnd('/');
		}
	}
}
