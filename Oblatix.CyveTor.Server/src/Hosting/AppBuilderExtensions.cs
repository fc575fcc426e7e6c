/*
 * Adds two pipeline helpers for the ASP.NET Core app. UseWhen sends requests through extra
 * middleware when a predicate holds. UseReverseProxy turns configured proxy addresses and networks
 * into forwarded-headers options, using TryParseNetwork to read "address/prefix" text, which logs
 * bad input instead of throwing.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Helpers;
using IPNetwork = Microsoft.AspNetCore.HttpOverrides.IPNetwork;

namespace Oblatix.CyveTor.Server.Hosting
{
    public static class AppBuilderExtensions
    {
        public static IApplicationBuilder UseWhen(this IApplicationBuilder app, Func<HttpContext, bool> condition,
            Action<IApplicationBuilder> configuration)
        {
            if (app == null)
                throw new ArgumentNullException(nameof(app));
            if (condition == null)
                throw new ArgumentNullException(nameof(condition));
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            // The branch is configured on a separate builder up front, but its pipeline is only
            // built once the outer pipeline supplies next.
            var builder = app.New();
            configuration(builder);

            return app.Use(next =>
            {
                // Ending the branch with next means a matching request goes on into the rest of
                // the main pipeline after the branch middleware, instead of stopping there.
                builder.Run(next);
                var branch = builder.Build();
                return context => condition(context) ? branch(context) : next(context);
            });
        }

        public static IApplicationBuilder
            UseReverseProxy(this IApplicationBuilder app, string[] knownProxies, string[] knownNetworks)
        {
            // All forwarded headers are processed. RequireHeaderSymmetry set to false allows the
            // headers to carry differing numbers of values.
            var fordwardHeadersOptions = new ForwardedHeadersOptions
            {
                ForwardedHeaders = ForwardedHeaders.All,
                RequireHeaderSymmetry = false
            };

            if (knownProxies != null && knownProxies.Any())
            {
                foreach (var proxy in knownProxies)
                {
                    // A "*" entry clears the list, including the framework's default loopback
                    // entry and any entries added before it. It also ends the loop, so later
                    // entries are ignored.
                    if (proxy == "*")
                    {
                        fordwardHeadersOptions.KnownProxies.Clear();
                        ApplicationLog.WriteInfo("Known proxies cleared.");
                        break;
                    }

                    // Unlike a network entry, an invalid proxy address is not caught here and
                    // throws FormatException out of the method.
                    var ipAddress = IPAddress.Parse(proxy);
                    fordwardHeadersOptions.KnownProxies.Add(ipAddress);
                    ApplicationLog.WriteInfo($"Known proxy '{ipAddress}' added.");
                }
            }

            if (knownNetworks != null && knownNetworks.Any())
            {
                foreach (var knownNetwork in knownNetworks)
                {
                    // The same "*" rule as for proxies applies to the network list.
                    if (knownNetwork == "*")
                    {
                        fordwardHeadersOptions.KnownNetworks.Clear();
                        ApplicationLog.WriteInfo("Known networks cleared.");
                        break;
                    }

                    var network = TryParseNetwork(knownNetwork);
                    if (network == null)
                    {
                        ApplicationLog.WriteError("Invalid network format: " + knownNetwork);
                        continue;
                    }

                    fordwardHeadersOptions.KnownNetworks.Add(network);
                    ApplicationLog.WriteInfo($"Known network '{network.Prefix}/{network.PrefixLength}' added.");
                }
            }

            return app.UseForwardedHeaders(fordwardHeadersOptions);
        }

        private static IPNetwork TryParseNetwork(string knownNetwork)
        {
            try
            {
                if (knownNetwork == null) return null;

                var parts = knownNetwork.SplitLast("/");
                return new IPNetwork(IPAddress.Parse(parts.Item1), Convert.ToInt32(parts.Item2));
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return null;
            }
        }
    }
}
