using System.Reactive.Subjects;
using Autofac;
using CyveTor.Tests.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Xunit;

namespace CyveTor.Tests.Users;

/// <summary>
/// A PostgreSQL database of its own with the user, team and role stores and the authorisation
/// classes registered as the server's modules register them.
/// </summary>
public sealed class UsersTestDatabase : IAsyncLifetime
{
    private readonly PostgreSqlTestDatabase _database = new();

    public IContainer Container { get; private set; } = null!;

    public IUserDatabase Users => Container.Resolve<IUserDatabase>();

    public TeamDatabase Teams => Container.Resolve<TeamDatabase>();

    public ServerRoleDatabase Roles => Container.Resolve<ServerRoleDatabase>();

    public async Task InitializeAsync()
    {
        await _database.InitializeAsync();
        Container = await _database.StartAsync(registerStorage: builder =>
        {
            builder.RegisterModule<UsersModule>();
            builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(ILogger<>));
            builder.RegisterInstance(new Subject<ServerRoleMembersUpdated>())
                .As<IObservable<ServerRoleMembersUpdated>>()
                .As<IObserver<ServerRoleMembersUpdated>>();
            builder.RegisterType<ServerRoleDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
            builder.RegisterType<AuthorizerCache>().SingleInstance();
            builder.RegisterType<AuthorizationReader>().SingleInstance();
            builder.RegisterType<UserContextFactory>().SingleInstance();
            builder.RegisterType<PasswordHasher>().SingleInstance();
            builder.RegisterType<TokenGenerator>().SingleInstance();
        });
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
