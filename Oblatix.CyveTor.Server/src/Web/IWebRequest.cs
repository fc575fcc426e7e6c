/*
 * Read-only view of a web request's URL, client address, accepted content types, host name and
 * path base; ApiVersion is the only member that can be set.
 */
using System.Net.Mime;

namespace Oblatix.CyveTor.Server.Web;

public interface IWebRequest
{
	Uri? Url { get; }
	string? ClientAddress { get; }
	ContentType[]? AcceptTypes { get; }
	int ApiVersion { get; set; }
	string? UserHostName { get; }
	string PathBase { get; }
}
