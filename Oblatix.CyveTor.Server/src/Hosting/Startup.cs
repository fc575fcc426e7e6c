/*
 * Sets up the ASP.NET Core host on top of an Autofac container that already exists.
 * ConfigureServices reads settings and startup arguments from the static Container, so Container
 * must be assigned, and ApplicationParts filled, before the host calls it. The framework
 * registrations are then added to that same container, and a provider over it is returned. It also
 * stores the SPA root path that Configure later passes to SPA file serving. Configure builds the
 * middleware pipeline in order: logging, proxy handling and compression come first, the error
 * status page wraps everything after it, and the SPA handler is last and catches whatever nothing
 * earlier handled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.FeatureManagement;
using Oblatix.CyveTor.Server.AppInsights;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.CyveTor;
using Oblatix.CyveTor.Server.Authentication.Windows;
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.ClientEvents;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.Controllers;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Server.Logging;
using Oblatix.CyveTor.Server.PathBaseHandling;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Profiling;
using Oblatix.CyveTor.Server.SpaFileServing;
using Oblatix.CyveTor.Server.Ui;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases.Timelines;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Ioc.Autofac;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.TimeProviders;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SpaServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Server.Hosting;

public class Startup
{
    private readonly IConfiguration _configuration;
    private readonly IWebHostEnvironment _webHostEnvironment;
    /// <summary>
    /// This is set in ConfigureServices and read in Configure's UseSpa, so it depends on
    /// ConfigureServices running first.
    /// </summary>
    private string _spaRootPath = null!;

    public static IContainer Container { get; set; } = null!;
    public static List<Assembly> ApplicationParts { get; } = new();

    public Startup(IConfiguration configuration, IWebHostEnvironment webHostEnvironment)
    {
        _configuration = configuration;
        _webHostEnvironment = webHostEnvironment;
    }

    public IServiceProvider ConfigureServices(IServiceCollection services)
    {
        services.AddClockTimeProvider();
        services.AddAppInsights(_configuration);
        services.AddFeatureManagement(_configuration.GetSection("FeatureManagement"));

        var mvcService = services.AddControllersWithViews()
            .AddNewtonsoftJson(
                options =>
                {
                    // Null properties are left out of responses, and date-like strings in requests
                    // stay strings instead of being parsed as dates.
                    options.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
                    options.SerializerSettings.DateParseHandling = DateParseHandling.None;
                    // This assigns a new array, replacing the converter list instead of adding to
                    // it.
                    options.SerializerSettings.Converters = new JsonConverter[]
                    {
                        new EntityValuesConverter(),
                        new Shared.Time.Json.DateOnlyNewtonsoftJsonConverter(),
                        new Shared.Time.Json.TimeOnlyNewtonsoftJsonConverter(),
                    };
                })
            .AddMvcOptions(
                options =>
                {
                    // The vendor media types are added to both formatters so that bodies sent or
                    // requested with those content types go through Newtonsoft JSON. First relies
                    // on AddNewtonsoftJson above having registered both formatters.
                    var jsonInputFormatter = options.InputFormatters.OfType<NewtonsoftJsonInputFormatter>().First();
                    jsonInputFormatter.SupportedMediaTypes.Add("application/vnd.cyvetor.v2+json");
                    jsonInputFormatter.SupportedMediaTypes.Add("application/vnd.cyvetor.v3+json");

                    var jsonOutputFormatter = options.OutputFormatters.OfType<NewtonsoftJsonOutputFormatter>().First();
                    jsonOutputFormatter.SupportedMediaTypes.Add("application/vnd.cyvetor.v2+json");
                    jsonOutputFormatter.SupportedMediaTypes.Add("application/vnd.cyvetor.v3+json");

                    // These are global filters, so both run for every controller action.
                    options.Filters.Add(new ActionProfilerFilter());
                    options.Filters.Add(new ControllerAuthorizationFilter());
                });

        services.AddSignalR();

        // Only assemblies already in ApplicationParts at this point become MVC application parts.
        ApplicationParts.Each(a => mvcService.AddApplicationPart(a));

        services.Configure<RazorViewEngineOptions>(
            options =>
            {
                // Clearing the default locations means a view named "Index" is looked for only at
                // /Views/Index.cshtml.
                options.ViewLocationFormats.Clear();
                options.ViewLocationFormats.Add("/Views/{0}.cshtml");
            });

        services.AddResponseCompression(
            o =>
            {
                o.EnableForHttps = true;
                // The vendor JSON types are not in the default compressible list, so they are
                // added to get compressed too.
                o.MimeTypes = ResponseCompressionDefaults.MimeTypes.Append("application/vnd.cyvetor.v2+json").Append("application/vnd.cyvetor.v3+json");
            });

        services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();

        _spaRootPath = Path.Combine(Paths.ApplicationDir, "ClientApp", "dist");
        // The web app's built files are not part of the repository; without them the folder is
        // still made, so the server starts and serves the APIs.
        Directory.CreateDirectory(_spaRootPath);

        services.AddSpaStaticFiles(
            configuration =>
            {
                configuration.RootPath = _spaRootPath;
                ApplicationLog.WriteInfo("SPA root path set: " + configuration.RootPath);
            });

        // Settings are read from the pre-built container because the host's own service provider
        // does not exist yet.
        var settings = Container.Resolve<IGlobalAppSettingsSnapshot>();
        var authType = settings.AuthenticationType();
        // Any value other than "CyveTor", including null, falls back to Windows authentication.
        switch (authType)
        {
            case "CyveTor":
                services.AddCyveTorAuthentication(Container);
                break;
            default:
                services.AddWindowsAuthentication();
                break;
        }

        // In test mode the Test-User header signs a request in, so the default policy also tries
        // that scheme first.
        if (Container.Resolve<ServerStartupArguments>().TestMode)
        {
            services.AddAuthentication().AddScheme<AuthenticationSchemeOptions, TestUserAuthenticationHandler>(TestUserAuthenticationHandler.SchemeName, null);
            // PostConfigure runs after every Configure call, so it wraps the final default policy.
            // The test scheme comes first, and Combine keeps the existing requirements and
            // schemes.
            services.PostConfigure<AuthorizationOptions>(options =>
                options.DefaultPolicy = new AuthorizationPolicyBuilder(TestUserAuthenticationHandler.SchemeName).Combine(options.DefaultPolicy).Build());
        }

        // The framework's registrations are copied into a fresh builder and applied to the
        // existing Container. Services resolved before and after startup therefore come from one
        // container.
        var containerBuilder = new ContainerBuilder();
        containerBuilder.Populate(services);
        containerBuilder.UpdateContainer(Container);

        return new AutofacServiceProvider(Container);
    }

    public void Configure(
        IApplicationBuilder app,
        IWebHostEnvironment env,
        GlobalAppSettings globalAppSettings,
        IHttpContextAccessor httpContextAccessor)
    {
        // The logging middlewares come first so they see every request, including those that a
        // later branch ends.
        app.ConfigureAppInsights();
        app.UseMiddleware<RequestLoggingMiddleware>();
        app.UseMiddleware<RequestExceptionLoggingMiddleware>();

        var settingsSnapshot = globalAppSettings.GetSnapshot();
        // Path base handling runs before anything else reads the request path.
        app.UsePathBaseHandling(settingsSnapshot);
        app.UseReverseProxy(
            settingsSnapshot.Get<string[]>("web.reverseProxy.addresses"),
            settingsSnapshot.Get<string[]>("web.reverseProxy.networks"));
        app.UseMiddleware<RequestProfilerMiddleware>();
        // Compression is registered before the error status page and everything after it, so the
        // responses they write can be compressed.
        app.UseResponseCompression();

        // Because it wraps every later middleware, this sees the final status set by
        // authorization, the exception middleware and the endpoints.
        app.UseMiddleware<Server.ErrorStatusCodePage.ErrorStatusCodePageMiddleware>();

        app.UseMiddleware<ServerStartingMiddleware>();

        // The developer exception page is used only in development and skips JavaScript requests.
        if (env.IsDevelopment())
        {
            app.UseWhen(
                context => !context.Request.IsJavascriptRequest(),
                branch =>
                {
                    branch.UseDeveloperExceptionPage();
                });
        }

        app.UseStaticFiles(
            new StaticFileOptions
            {
                OnPrepareResponse = context =>
                {
                    var responseHeaders = context.Context.Response.GetTypedHeaders();
                    // Every static file is served with a one-year max-age.
                    responseHeaders.CacheControl = new Microsoft.Net.Http.Headers.CacheControlHeaderValue
                    {
                        MaxAge = TimeSpan.FromDays(365)
                    };
                }
            });

        // In development the built SPA files are not served from disk; requests go to the
        // development server proxy below.
        if (!env.IsDevelopment())
        {
            app.UseSpaStaticFiles();
        }

        // Decompression comes before the token endpoint and MVC, both of which read request
        // bodies.
        app.UseMiddleware<RequestDecompressionMiddleware>();

        // The setting is read once from the snapshot while the pipeline is built, so the token
        // branch is fixed for the life of the pipeline.
        if (settingsSnapshot.CyveTorAuthenticationEnabled())
        {
            // The token endpoint at /api/token is handled only for API requests and only when
            // CyveTor authentication is enabled.
            app.UseWhen(
                context => context.Request.IsApiRequest(),
                branch =>
                {
                    branch.UseMiddleware<Server.Authentication.CyveTor.Ropcg.RopcgMiddleware>(
                        Options.Create(new Authentication.CyveTor.Ropcg.RopcgOptions { TokenPath = "/api/token" }));
                    branch.UseMiddleware<Server.Authentication.CyveTor.Ropcg.RopcgResponseMiddleware>();
                });
        }

        app.UseMiddleware<ApiHomeMiddleware>();

        // Routing has to come before authentication and authorization so that authorization can
        // see the chosen endpoint's metadata; the middlewares below then run between endpoint
        // selection and execution.
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseUi();

        app.UseMiddleware<Server.Users.UserMiddleware>();
        app.UseMiddleware<Server.RequestThrottling.RequestThrottlingMiddleware>();
        app.UseMiddleware<Server.ServerVersioning.MinServerVersionCheckMiddleware>();
        app.UseMiddleware<ContentFormatSelectorMiddleware>();
        app.UseMiddleware<Server.ServerVersioning.AddServerVersionMiddleware>();
        app.UseMiddleware<AddClientSettingsEtagMiddleware>();
        // Sitting after throttling and the version checks, this catches exceptions only from the
        // middlewares after it and from controller actions.
        app.UseMiddleware<Server.ExceptionHandling.ActionExceptionHandlingMiddleware>();
        app.UseMiddleware<Server.Users.SetUserArchivedErrorMiddleware>();
        app.UseMiddleware<Server.CacheHandling.CacheControlMiddleware>();
        app.UseMiddleware<Client.ClientContextMiddleware>();
        app.UseMiddleware<Server.ResponseHeaders.ResponseHeadersMiddleware>();

        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
        });

        // Requests under /plugins are handled in this branch and never reach client events or the
        // SPA.
        app.Map("/plugins", pluginsApp =>
        {
            pluginsApp.UsePluginStaticFiles();
        });

        app.UseClientEvents();

        // UseSpa is the terminal fallback. Any request still unhandled is proxied to the local
        // development server in development, or served by the SPA file configuration otherwise.
        app.UseSpa(spa =>
        {
            if (env.IsDevelopment())
            {
                spa.UseProxyToSpaDevelopmentServer("http://localhost:4200");
            }
            else
            {
                spa.Options.ConfigureSpaFileServing(httpContextAccessor, _spaRootPath);
            }
        });
    }
}
