/*
 * Registers the Kubernetes API client and the Kubernetes-based database lock provider as single
 * instances, but only when the process runs inside a Kubernetes cluster. It logs when it does so;
 * outside a cluster it registers nothing.
 */
using Autofac;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Locking;
using Oblatix.CyveTor.Shared.Logging;
using k8s;

namespace Oblatix.CyveTor.Server.Database.Locking
{
    public class DatabaseLockingModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            if (KubernetesClientConfiguration.IsInCluster())
            {
                builder.RegisterType<KubernetesApi>().As<IKubernetesApi>().SingleInstance();
                builder.RegisterType<KubernetesDatabaseLockProvider>().As<IDatabaseLockProvider>().SingleInstance();
                ApplicationLog.WriteInfo("Kubernetes database lock provider enabled.");
            }
        }
    }
}
