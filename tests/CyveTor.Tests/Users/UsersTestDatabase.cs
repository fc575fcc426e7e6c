using Autofac;
using Autofac.Extensions.DependencyInjection;
using Autofac.Features.ResolveAnything;
using CyveTor.Tests.Mailing;
using CyveTor.Tests.Storage;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.PasswordPolicy;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Screenshots;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Shared.Storage.PostgreSql.Timelines;
using Shared.Storage.PostgreSql.Timelines.ChangeLogs;
using Xunit;

namespace CyveTor.Tests.Users;

/// <summary>
/// A PostgreSQL database of its own, with the modules of the shared library and the server and the
/// user services registered as the server registers them.
/// </summary>
public sealed class UsersTestDatabase : IAsyncLifetime
{
    /// <summary>The test classes over this database run one after another.</summary>
    public const string Collection = "Users database";

    private readonly PostgreSqlTestDatabase _database = new();
    private readonly Action<ContainerBuilder>? _register;

    /// <param name="register">What else the test registers, as the server's modules would.</param>
    public UsersTestDatabase(Action<ContainerBuilder>? register = null) => _register = register;

    public IContainer Container { get; private set; } = null!;

    public IUserDatabase Users => Container.Resolve<IUserDatabase>();

    public TeamDatabase Teams => Container.Resolve<TeamDatabase>();

    public ServerRoleDatabase Roles => Container.Resolve<ServerRoleDatabase>();

    public IUserService UserService => Container.Resolve<IUserService>();

    public RecordingMailSender Mails => Container.Resolve<RecordingMailSender>();

    public async Task InitializeAsync()
    {
        await _database.InitializeAsync();
        Container = await _database.StartAsync(registerStorage: builder =>
        {
            // As the server's container configurator does: every module of the server, then the
            // user services (RegisterUsers) and what the web module and the host add.
            builder.RegisterAssemblyModules(typeof(SecurityModule).Assembly);
            builder.RegisterType<UserService>().As<IUserService>().AsSelf().SingleInstance();
            builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
            builder.RegisterType<AutofacLifetimeScopeTaskRunner>().As<IScopedTaskRunner>().SingleInstance();
            builder.RegisterType<PasswordValidator>().SingleInstance();
            builder.RegisterInstance(TimeProvider.System);
            builder.Register(c => new AutofacServiceProvider(c.Resolve<ILifetimeScope>())).As<IServiceProvider>();
            // The mail views (the server's Startup adds MVC) and the mail sender that
            // RegisterMailing gives the server, here keeping the mails.
            builder.RegisterMailRendering();
            builder.RegisterType<RecordingMailSender>().As<IMailSender>().AsSelf().SingleInstance();
            _register?.Invoke(builder);
            builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource());
            // The timeline store that the storage plugin gives the timeline service.
            new PostgreSqlTimelineDatabaseServiceProvider().RegisterServices(builder);
            new PostgreSqlChangeLogIndexDatabaseServiceProvider().RegisterServices(builder);
        });
        // As the database initialisation does at a server start for every document store.
        foreach (var store in Container.Resolve<IEnumerable<IDocumentDatabase>>())
            store.Configure();
        // And as the start chooses the screenshot storage (deleting a user deletes his screenshots).
        await Container.Resolve<ScreenshotStorageConfigurationService>().StartAsync(CancellationToken.None);
    }

    /// <summary>
    /// Makes the user the current one, as UserMiddleware does for a request, until disposed. Call it
    /// in the test method itself: the scope flows into what the method calls after it.
    /// </summary>
    public IDisposable SignIn(ServerUser user)
    {
        var userContext = Container.Resolve<UserContextFactory>().CreateAsync(user).GetAwaiter().GetResult();
        return Container.Resolve<IUserContextScopeFactory>().Create(userContext);
    }

    /// <summary>
    /// A user holding the server's Administrator role.
    /// </summary>
    public async Task<ServerUser> AddAdministratorAsync(string email = "boss@example.com")
    {
        var admin = await AddCyveTorUserAsync(email);
        await Roles.AddMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId), default, admin.UserId);
        return admin;
    }

    public Task DisposeAsync() => _database.DisposeAsync();

    /// <summary>
    /// A CyveTor user with a password, stored as UserService stores an activated one.
    /// </summary>
    public async Task<ServerUser> AddCyveTorUserAsync(string email, string password = "Secret-Pass1", string token = "token-1")
    {
        var hasher = Container.Resolve<PasswordHasher>();
        var user = ServerUser.CreateNew("CyveTor", email.ToLowerInvariant(), email, "User " + email, null, null, null, null, EncryptionHelper.Encrypt("lock-" + email), 1)
            .Unlock(hasher.HashPassword(password), EncryptionHelper.Encrypt(token)!, EncryptionHelper.Encrypt("cookie-" + email)!);
        return await Users.SaveAsync(user);
    }
}
