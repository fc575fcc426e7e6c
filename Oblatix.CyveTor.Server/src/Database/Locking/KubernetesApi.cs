/*
 * Wraps a Kubernetes client that lists pods across all namespaces, optionally narrowed to a single
 * pod name. The client is configured from the in-cluster service settings when running in a
 * cluster, and from the local kubeconfig file otherwise.
 */
using k8s;
using k8s.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Database.Locking
{
    public class KubernetesApi : IKubernetesApi
    {
        /// <summary>
        /// The client is built on first use rather than at construction, so creating this class
        /// never reads cluster configuration.
        /// </summary>
        private readonly Lazy<IKubernetes> _lazyKubernetes = new(Create);
        private IKubernetes Kubernetes => _lazyKubernetes.Value;

        public async Task<V1PodList> ListPodsAsync(string name, CancellationToken cancellationToken = default)
        {
            // A null name sends no field selector, which lists every pod in every namespace.
            // Otherwise only pods whose metadata name equals the given name are returned.
            var fieldSelector = name == null ? null : $"metadata.name={name}";
            var response = await Kubernetes.CoreV1.ListPodForAllNamespacesWithHttpMessagesAsync(fieldSelector: fieldSelector, cancellationToken: cancellationToken).ConfigureAwait(false);
            return response.Body;
        }

        private static IKubernetes Create()
        {
            var config = KubernetesClientConfiguration.IsInCluster()
                ? KubernetesClientConfiguration.InClusterConfig()
                : KubernetesClientConfiguration.BuildConfigFromConfigFile();

            return new Kubernetes(config);
        }
    }
}
