/*
 * Lists the addresses at which the web host can be reached. When the configured host name is "+"
 * or "*", it collects the machine name, each DNS-eligible IPv4 unicast address of every network
 * interface and the helper's absolute root URL. Otherwise it returns the single configured URL.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

[Route("ui-api/analytics/nodata")]
public class NoDataController : Controller
{
    private readonly WebHostConfiguration _configuration;
    private readonly UrlHelper _urlHelper;

    public NoDataController(WebHostConfiguration configuration, UrlHelper urlHelper)
    {
        _configuration = configuration;
        _urlHelper = urlHelper;
    }

    [Authorize]
    [HttpGet]
    [Route("")]
    public string[] Get()
    {
        if (_configuration.HostName.IsAnyOf("+", "*"))
        {
            var result = new List<string?>
                         {
                             GetUrl(Environment.MachineName)
                         };

            result.AddRange(
                NetworkInterface.GetAllNetworkInterfaces()
                                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                                .Where(adr => adr.Address.AddressFamily == AddressFamily.InterNetwork && IsDnsEligible(adr))
                                .Select(adr => GetUrl(adr.Address.ToString())));

            result.Add(_urlHelper.GetAbsoluteUrl("/"));

            // Trailing slashes are trimmed first, so the same address built here and by the URL
            // helper collapses into one entry in Distinct.
            return result.Select(x => x?.TrimEnd('/')).Distinct().ToArray()!;
        }

        return new[] { _configuration.Url };
    }

    private static bool IsDnsEligible(UnicastIPAddressInformation unicastIpAddressInformation)
    {
        // UnicastIPAddressInformation.IsDnsEligible is only supported on Windows, so other
        // platforms accept every address.
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }
        return unicastIpAddressInformation.IsDnsEligible;
    }

    private string GetUrl(string url)
    {
        return $"{_configuration.Protocol}://{url.ToLowerInvariant()}{GetPortString(_configuration.PortNumber)}/{_configuration.VirtualDir}";
    }

    internal static string GetPortString(int port)
    {
        // Port 80 is left out of the URL: 80 gives "", 8080 gives ":8080".
        return port != 80 ? $":{port}" : string.Empty;
    }
}
