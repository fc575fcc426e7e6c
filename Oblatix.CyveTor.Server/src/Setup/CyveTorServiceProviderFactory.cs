/*
 * Builds the Autofac container through the stock Autofac factory, adding one registration so that
 * the finished container can be resolved from itself.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Setup
{
    /// <summary>
    /// Custom service provider factory for CyveTor.
    /// </summary>
    public class CyveTorServiceProviderFactory : IServiceProviderFactory<ContainerBuilder>
    {
        private readonly AutofacServiceProviderFactory _autofacFactory = new AutofacServiceProviderFactory();

        /// <inheritdoc/>
        public ContainerBuilder CreateBuilder(IServiceCollection services)
        {
            return _autofacFactory.CreateBuilder(services);
        }

        /// <inheritdoc/>
        public IServiceProvider CreateServiceProvider(ContainerBuilder containerBuilder)
        {
            IContainer? container = null;

            // The lambda captures the variable, not its value, so resolving IContainer after Build
            // yields the built container; during Build it is still null.
            containerBuilder.Register((_) => container);
            container = containerBuilder.Build();

            return new AutofacServiceProvider(container);
        }
    }
}
