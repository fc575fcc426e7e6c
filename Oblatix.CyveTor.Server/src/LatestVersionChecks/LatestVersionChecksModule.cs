/*
 * Registers LatestVersionChecker with Autofac as a single instance, so every consumer resolved
 * from the container shares one object.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.LatestVersionChecks
{
    public class LatestVersionChecksModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<LatestVersionChecker>().SingleInstance();
        }
    }
}
