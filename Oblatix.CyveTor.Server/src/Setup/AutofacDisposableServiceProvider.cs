using Autofac;
using Autofac.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Setup
{
    /// <summary>
    /// Disposable service provider implementation backed by an Autofac container.
    /// </summary>
    public class AutofacDisposableServiceProvider : IDisposableServiceProvider
    {
        private readonly AutofacServiceProvider _serviceProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="AutofacDisposableServiceProvider"/> class.
        /// </summary>
        /// <param name="container">The Autofac container.</param>
        public AutofacDisposableServiceProvider(IContainer container)
        {
            // The container passed in becomes owned by this wrapper.
            _serviceProvider = new AutofacServiceProvider(container);
        }

        /// <inheritdoc/>
        public object GetService(Type serviceType)
        {
            return _serviceProvider.GetService(serviceType);
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Disposing the wrapper also disposes that container and the instances it tracks, so
            // nothing resolved from this provider should be used afterwards.
            _serviceProvider.Dispose();
        }
    }
}
