/*
 * Builds URLs for the current request and host settings, and returns a request body as a stream
 * whose length can be read. GetPossibleUrls returns the single configured URL unless the host name
 * is a wildcard. In that case it gathers the request's own absolute URL, a URL for the machine
 * name and one for each IPv4 unicast address of the network interfaces. Those last two kinds use
 * the configured protocol, port and virtual directory through the local GetUrl and PortSuffix.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Web
{
	public static class HttpRequestExtensions
	{
        public static string GetAbsoluteUrl(this HttpRequest request, string path)
        {
            return UrlHelper.GetAbsoluteUrl(request.Scheme, request.Host.ToString(), request.PathBase, path);
        }

        public static string[] GetPossibleUrls(this HttpRequest request, WebHostConfiguration configuration, string path)
        {
            string host = configuration.HostName;

            // "+" and "*" stand for every local address, so every name a client might use is
            // listed instead of one URL.
            if (host.IsAnyOf("+", "*"))
            {
                List<string> list = new List<string>
                {
                    request.GetAbsoluteUrl(path),
                    GetUrl(Environment.MachineName) + path,
                };

                list.AddRange(NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                    .Where(adr => adr.Address.AddressFamily == AddressFamily.InterNetwork && IsDnsEligible(adr))
                    .Select(adr => GetUrl(adr.Address.ToString()))
                    .Select(y => y + path));

                return list
                    .Select(x => x.TrimEnd('/'))
                    .Distinct()
                    .ToArray();
            }

            return new string[]
            {
                configuration.Url,
            };

            string GetUrl(string url) =>
                $"{configuration.Protocol}://{url.ToLowerInvariant()}{PortSuffix(configuration.PortNumber)}/{configuration.VirtualDir}";
        }

        public static Stream? TryGetSeekableBodyStreamWithLength(this HttpRequest request)
        {
            // A missing or zero Content-Length leaves nothing to buffer, so the raw body is
            // returned unchanged.
            if (request.ContentLength?.ToString() is null or "0")
                return request.Body;

            // A seekable body is returned as is when no length was declared or its length already
            // equals the declared one.
            if (request.Body.CanSeek
                && (request.ContentLength == null || request.Body.Length == request.ContentLength.Value))
            {

                return request.Body;
            }

            // Otherwise the body is wrapped together with the declared length, which is known to
            // be present here.
            return new FileBufferingReadLengthStream(request.Body, request.ContentLength.Value, 1048576);
        }

        static bool IsDnsEligible(UnicastIPAddressInformation unicastIpAddressInformation)
        {
            // The adapter's DNS eligibility is consulted only on Windows; elsewhere every address
            // passes.
            return !OperatingSystem.IsWindows() || unicastIpAddressInformation.IsDnsEligible;
        }

        /// <summary>
        /// Port 80 gets no suffix, so 80 yields "" and 8080 yields ":8080".
        /// </summary>
        internal static string PortSuffix(int port) => port == 80 ? string.Empty : $":{port}";
    }
}
