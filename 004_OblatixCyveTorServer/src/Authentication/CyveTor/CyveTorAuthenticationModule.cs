/*
 * Autofac module that registers CookieValidator and AuthenticationRequestHandler as single
 * instances, so one of each is shared across the container.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor
{
    public class CyveTorAuthenticationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<CookieValidator>().SingleInstance();
            builder.RegisterType<AuthenticationRequestHandler>().SingleInstance();
        }
    }
}
