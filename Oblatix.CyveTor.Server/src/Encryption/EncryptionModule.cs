/*
 * Registers PluginEncryption with Autofac as IE, as one instance shared by every resolve.
 */
using Autofac;
using System.Reflection;

namespace Oblatix.CyveTor.Server.Encryption;

[Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
internal class EncryptionModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<PluginEncryption>().As<IE>().SingleInstance();
    }
}
