using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Mailing.Smtp;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling.MsSql;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling.PostgreSql;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Ioc.Autofac;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Oblatix.CyveTor.Shared.TimeProviders;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Oblatix.CyveTor.Server.Setup
{
    /// <summary>
    /// Custom service provider factory for CyveTor.
    /// </summary>
    public class DatabaseServiceProviderFactory
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly ServerStartupArguments _startupArguments;
        private readonly FileLoggerWriter _fileLoggerWriter;

        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseServiceProviderFactory"/> class..
        /// </summary>
        /// <param name="appSettings">Global application settings.</param>
        /// <param name="startupArguments">Server startup aguments.</param>
        /// <param name="fileLoggerWriter">File logger writter.</param>
        public DatabaseServiceProviderFactory(
            GlobalAppSettings appSettings,
            ServerStartupArguments startupArguments,
            FileLoggerWriter fileLoggerWriter)
        {
            _appSettings = appSettings;
            _startupArguments = startupArguments;
            _fileLoggerWriter = fileLoggerWriter;
        }

        
        /// <summary>
        /// Creates an instance of <see cref="IDisposableServiceProvider"/>.
        /// </summary>
        /// /// <param name="databaseSettings">Database settings separate from the application ones. If given the settings are overridden by these database settings.</param>
        /// <returns>A new instance of <see cref="IDisposableServiceProvider"/>.</returns>
        public IDisposableServiceProvider Create(DynamicSettings? databaseSettings = null)
        {
            // Register Autofac ContainerBuilder
            var containerBuilder = new ContainerBuilder();
            IContainer? container = null;

            var settings = _appSettings.GetSnapshot().GetDynamicSettings();
            if (databaseSettings != null)
            {
                settings = settings
                    .Delete("database")
                    .Delete("reporting.database")
                    .Merge(databaseSettings);
            }

            // Merge provided settings with the existing ones
            var mergedAppSettings = new GlobalAppSettings();
            mergedAppSettings.AddReadOnlySource(new MemorySettingsSource(settings));

            // Configure Autofac
            AutofacConfiguratorFactory.Create(mergedAppSettings, _startupArguments).ConfigureBuilder(containerBuilder, () => container!);

            // Register other Microsoft DI dependencies
            var services = new ServiceCollection();
            services.AddClockTimeProvider();
            services.AddLogging(loggingBuilder => loggingBuilder.AddFileLogger(_fileLoggerWriter));

            var databaseProvider = mergedAppSettings.GetSnapshot().Get<string>("database.provider");

            if (string.Equals(databaseProvider, "MsSql", StringComparison.OrdinalIgnoreCase))
            {
                services.AddSingleton<ISetupDatabaseProvider, MsSqlSetupDatabaseProvider>();
            }
            else if (string.Equals(databaseProvider, "PostgreSql", StringComparison.OrdinalIgnoreCase))
            {
                services.AddSingleton<ISetupDatabaseProvider, PostgreSqlSetupDatabaseProvider>();
            }

            services.AddSingleton<DatabaseSetupService>();

            // Register specific types for MS DI
            containerBuilder.RegisterType<UserService>()
                .AsSelf()
                .As<IUserService>()
                .SingleInstance();

            containerBuilder.RegisterType<SmtpMailSender>()
                .AsSelf()
                .As<IMailSender>()
                .SingleInstance();

            containerBuilder.RegisterType<NullRazorViewEngine>()
               .AsSelf()
               .As<IRazorViewEngine>()

               .SingleInstance();

            containerBuilder.RegisterType<NullTempDataProvider>()
               .AsSelf()
               .As<ITempDataProvider>()
               .SingleInstance();

            containerBuilder.RegisterType<RazorViewToStringRenderer>()
                .SingleInstance();

            containerBuilder.RegisterType<SetupScreenshotStorageProvider>()
                .AsSelf()
                .As<IScreenshotStorageProvider>()
                .SingleInstance();

            container = containerBuilder.Build()!;

            // Populate Autofac context with Microsoft's DI dependencies: merged into the built
            // container, as the server's Startup does (populated before the build, Autofac can't
            // add the registrations that its sources make later).
            var servicesBuilder = new ContainerBuilder();
            servicesBuilder.Populate(services);
            servicesBuilder.UpdateContainer(container);
            container.Resolve<PluginLoadService>().LoadPlugins(new[] { "Storage" });

            // Select database storage ONLY after plugins are loaded - otherwise it won't be selected correctly
            var storageUpdateBuilder = new ContainerBuilder();
            StorageConfigurationService.Configure(storageUpdateBuilder, settings, "SQLite");
            storageUpdateBuilder.UpdateContainer(container);

            return new AutofacDisposableServiceProvider(container);
        }
    }

    /// <summary>
    /// Extensions for <see cref="DatabaseServiceProviderFactory"/>.
    /// </summary>
    public static class DatabaseServiceProviderFactoryExtensions
    {
        /// <summary>
        /// Creates an instance of <see cref="IDisposableServiceProvider"/>.
        /// </summary>
        /// <param name="serviceProviderFactory">Database factory.</param>
        /// <param name="databaseProvider">Database provider.</param>
        /// <returns>A new instance of <see cref="IDisposableServiceProvider"/>.</returns>
        public static IDisposableServiceProvider Create(this DatabaseServiceProviderFactory serviceProviderFactory, string databaseProvider)
        {
            return serviceProviderFactory.Create(DynamicSettings.Empty.Update("database.provider", databaseProvider));
        }
    }
}
