/*
 * Registers the security services with Autofac, each as one shared instance, so every consumer of
 * a type gets the same object.
 */
using Autofac;
using Oblatix.CyveTor.Server.Security.SecurityTypes;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Ioc.Autofac;

namespace Oblatix.CyveTor.Server.Security;

public class SecurityModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<UserContextFactory>()
            .SingleInstance();

        // One UserContextAccessor object serves all four interfaces, so a context set through
        // IUserContextScopeFactory is what the user, token and settings-scope accessors read.
        builder.RegisterType<UserContextAccessor>()
            .As<IUserContextScopeFactory>()
            .As<IUserAccessor>()
            .As<IAuthorizationTokenAccessor>()
            .As<Shared.AppSettings.ISettingsScopesAccessor>()
            .SingleInstance();

        builder.RegisterType<AuthorizationReader>().AsSelf()
            .SingleInstance();

        // AuthorizerCache is also exposed as ICacheThingsAsync, and both resolve to the same
        // instance.
        builder.RegisterType<AuthorizerCache>()
            .AsSelf()
            .As<ICacheThingsAsync>()
            .SingleInstance();

        builder.RegisterType<ServerRoles.ServerRoleDatabase>().AsSelf().As<IDocumentDatabase>()
            .SingleInstance();

        // Carries ServerRoleMembersUpdated from the role database to AuthorizerCache.
        builder.RegisterInstance(new System.Reactive.Subjects.Subject<ServerRoles.ServerRoleMembersUpdated>())
            .As<IObservable<ServerRoles.ServerRoleMembersUpdated>>()
            .As<IObserver<ServerRoles.ServerRoleMembersUpdated>>();

        builder.RegisterType<ServerRoles.ServerRolesGarbageCollector>()
            .SingleInstance();

        builder.RegisterType<ResourceService>()
            .SingleInstance();

        // Scans this assembly for IResourceNameProvider implementations, each a singleton; the
        // factory below maps ResourceType to provider, the shape of lookup ResourceService takes.
        builder.RegisterServiceProviders<IResourceNameProvider>(
            r =>
            {
                r.SingleInstance();
            },
            typeof(SecurityModule).Assembly);

        builder.RegisterServiceProviderFactory<ResourceType, IResourceNameProvider>()
            .SingleInstance();

        builder.RegisterType<SecurityServiceFactory>()
            .SingleInstance();

        builder.RegisterType<PasswordHasher>()
            .SingleInstance();

        builder.RegisterType<TokenGenerator>()
            .SingleInstance();

        // WindowsSecurity is registered only on Windows; elsewhere SecurityServiceFactory throws
        // when asked for Windows authentication.
        if (OperatingSystem.IsWindows())
        {
            builder.RegisterType<WindowsSecurity>()
                .SingleInstance();
        }

        builder.RegisterType<CyveTorSecurity>()
            .SingleInstance();
    }
}
