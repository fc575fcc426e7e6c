using System.Reactive.Subjects;
using Autofac;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users.Caching;

namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// The user and team databases, the user cache, and one subject each that carries UserSaved and
/// TeamSaved from the databases to their observers.
/// </summary>
public class UsersModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterInstance(new Subject<UserSaved>())
            .As<IObservable<UserSaved>>()
            .As<IObserver<UserSaved>>();
        builder.RegisterInstance(new Subject<TeamSaved>())
            .As<IObservable<TeamSaved>>()
            .As<IObserver<TeamSaved>>();

        builder.RegisterType<UserDatabase>()
            .As<IUserDatabase>()
            .As<IDocumentDatabase>()
            .SingleInstance();
        builder.RegisterType<TeamDatabase>()
            .AsSelf()
            .As<IDocumentDatabase>()
            .SingleInstance();
        builder.RegisterType<UserCache>()
            .SingleInstance();
    }
}
